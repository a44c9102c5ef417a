/*
 * Holds update, follower and following counts for accounts, lists and pages, with totals summed
 * from the stored counts on every read rather than kept as fields. TotalFollowers and
 * TotalFollowing are virtual, so each subclass adds its own list counts onto the base sum. The
 * parameterless constructors leave every count at zero for callers that fill the properties
 * through setters.
 */
namespace Pulse {
	public abstract class FollowerStats {
		public FollowerStats() {
		}

		public FollowerStats(long updates, int followerUsers) {
			Updates = updates;
			FollowerUsers = followerUsers;
		}

		public long Updates { get; set; }
		public int FollowerUsers { get; set; }

		/// <summary>
		/// The base total is FollowerUsers alone; AccountFollowerStats and PageFollowerStats add
		/// FollowerLists on top of it.
		/// </summary>
		public virtual int TotalFollowers {
			get { return FollowerUsers; }
		}
	}

	public abstract class FollowingFollowerStats : FollowerStats {
		public FollowingFollowerStats() {
		}

		public FollowingFollowerStats(long updates, int followerUsers, int followingUsers, int followingSystems,
		                              int followingPages, int followingPhrases)
			: base(updates, followerUsers) {
			FollowingUsers = followingUsers;
			FollowingSystems = followingSystems;
			FollowingPages = followingPages;
			FollowingPhrases = followingPhrases;
		}

		public int FollowingPages { get; set; }
		public int FollowingUsers { get; set; }
		public int FollowingSystems { get; set; }
		public int FollowingPhrases { get; set; }

		public virtual int TotalFollowing {
			// Plain int sum with no overflow check; for example 3 pages, 5 users, 1 system and 2
			// phrases give 11.
			get { return FollowingPages + FollowingUsers + FollowingSystems + FollowingPhrases; }
		}
	}

	public class AccountFollowerStats : FollowingFollowerStats {
		public AccountFollowerStats() {
		}

		public AccountFollowerStats(long updates, int followerUsers, int followerLists, int followingUsers,
		                            int followingSystems, int followingPages, int followingPhrases, int followingLists)
			: base(updates, followerUsers, followingUsers, followingSystems, followingPages, followingPhrases) {
			FollowerLists = followerLists;
			FollowingLists = followingLists;
		}

		public int FollowerLists { get; set; }
		public int FollowingLists { get; set; }

		public override int TotalFollowers {
			// Adds list followers to the user count, so 10 users and 2 lists give 12.
			get { return base.TotalFollowers + FollowerLists; }
		}

		public override int TotalFollowing {
			get { return base.TotalFollowing + FollowingLists; }
		}
	}

	/// <summary>
	/// Adds no counts of its own, so its totals are the inherited sums with no list terms.
	/// </summary>
	public class ListFollowerStats : FollowingFollowerStats {
		public ListFollowerStats() {
		}

		public ListFollowerStats(long updates, int followerUsers, int followingUsers, int followingSystems,
		                         int followingPages, int followingPhrases)
			: base(updates, followerUsers, followingUsers, followingSystems, followingPages, followingPhrases) {
		}
	}

	public class PageFollowerStats : FollowerStats {
		public PageFollowerStats() {
		}

		public PageFollowerStats(long updates, int followerUsers, int followerLists)
			: base(updates, followerUsers) {
			FollowerLists = followerLists;
		}

		public int FollowerLists { get; set; }

		public override int TotalFollowers {
			get { return base.TotalFollowers + FollowerLists; }
		}
	}
}
