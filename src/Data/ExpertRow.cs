/*
 * Holds a user row with the vote and answer counts that rank expertise.
 */
namespace Pulse.Data
{
	public class ExpertRow
	{
		public UserRow User { get; set; }
		public int Votes { get; set; }
		public int Answers { get; set; }

		public ExpertRow(UserRow user, int votes, int answers)
		{
			User = user;
			Votes = votes;
			Answers = answers;
		}
	}
}
