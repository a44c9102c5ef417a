// Stand-in for the outside Nordetra.Social library: the activity type numbers the SQL back end stores.
namespace Nordetra.Social
{
	public class Activity
	{
		public static class ActivityType
		{
			public const int ActivityComment = 2;
			public const int ActivityLike = 3;
		}
	}
}
