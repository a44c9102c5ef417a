/*
 * ReportStore turns report query rows from the database into statistic and ranking objects for the
 * application layer. Most public methods call one IDatabase list method with their arguments, then
 * map each returned row, in the same order, through the matching CreateFrom factory. The activity
 * and share rankings work differently: the query yields only ids, and each full Activity is then
 * loaded through the ActivityStore. The only state is the two collaborators set in the
 * constructor, so calls are independent and need no set order.
 */
using System;
using System.Collections.Generic;
using Pulse.Data;

namespace Pulse
{
	public class ReportStore
	{
		/// <summary>
		/// Source of every report row; assigned once in the constructor and never replaced.
		/// </summary>
		private IDatabase _database;
		/// <summary>
		/// Used only by getActivitiesFromMessageQueryRows, to expand ranked ids into full
		/// activities.
		/// </summary>
		private ActivityStore _activityStore;

		/// <summary>
		/// Neither argument is checked, so a null database fails on the first report call and a
		/// null activityStore fails only on the activity and share rankings.
		/// </summary>
		public ReportStore(IDatabase database, ActivityStore activityStore)
		{
			_database = database;
			_activityStore = activityStore;
		}

		/// <summary>
		/// Rank comes from list position alone, starting at 1, so the third row the database
		/// returns gets rank 3 even if its votes equal the second's. No rows gives an empty list.
		/// </summary>
		public List<Expertise> GetExpertsByTag(String tag)
		{
			List<Expertise> experts = new List<Expertise>();

			int rank = 1;
			List<ExpertRow> rows = _database.ListExpertsByTag(tag);
			foreach (ExpertRow row in rows)
			{
				// The cast throws InvalidCastException if Account.CreateFrom returns an Account
				// that is not a UserAccount.
				experts.Add(new Expertise(rank, row.Votes, row.Answers, (UserAccount) Account.CreateFrom(row.User)));
				rank++;
			}

			return experts;
		}

		/// <summary>
		/// The period is passed through unchanged; any grouping by period happens in the database
		/// query, and this method only maps one statistic per row.
		/// </summary>
		public List<SystemActivityStatistic> GetSystemActivityByDate(DateTime startDate, DateTime endDate, ReportPeriod period)
		{
			List<SystemActivityStatistic> ret = new List<SystemActivityStatistic>();

			List<SystemActivityRow> rows = _database.ListSystemActivity(startDate, endDate, period);
			foreach (SystemActivityRow row in rows)
			{
				ret.Add(SystemActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		/// <summary>
		/// Same mapping as the system report, with rows limited to the given account id in the
		/// query.
		/// </summary>
		public List<AccountActivityStatistic> GetAccountActivityByDate(Guid accountId, DateTime startDate, DateTime endDate, ReportPeriod period)
		{
			List<AccountActivityStatistic> ret = new List<AccountActivityStatistic>();

			List<AccountActivityRow> rows = _database.ListAccountActivity(accountId, startDate, endDate, period);
			foreach (AccountActivityRow row in rows)
			{
				ret.Add(AccountActivityStatistic.CreateFrom(row));
			}

			return ret;			
		}

		/// <summary>
		/// Ordering and any row limit come from the database query; this method keeps that order.
		/// </summary>
		public List<AccountActivityStatistic> GetMostActiveAccounts(DateTime startDate, DateTime endDate)
		{
			List<AccountActivityStatistic> ret = new List<AccountActivityStatistic>();

			List<AccountActivityRow> rows = _database.ListMostActiveAccounts(startDate, endDate);
			foreach (AccountActivityRow row in rows)
			{
				ret.Add(AccountActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		public List<PageActivityStatistic> GetMostActivePages(DateTime startDate, DateTime endDate)
		{
			List<PageActivityStatistic> ret = new List<PageActivityStatistic>();

			List<PageActivityRow> rows = _database.ListMostActivePages(startDate, endDate);
			foreach (PageActivityRow row in rows)
			{
				ret.Add(PageActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		/// <summary>
		/// Takes no date range, unlike the other account rankings, and maps the rows the same way.
		/// </summary>
		public List<AccountActivityStatistic> GetMostFollowedAccounts()
		{
			List<AccountActivityStatistic> ret = new List<AccountActivityStatistic>();

			List<AccountActivityRow> rows = _database.ListMostFollowedAccounts();
			foreach (AccountActivityRow row in rows)
			{
				ret.Add(AccountActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		public List<AccountActivityStatistic> GetMostLikedAccounts(DateTime startDate, DateTime endDate)
		{
			List<AccountActivityStatistic> ret = new List<AccountActivityStatistic>();

			List<AccountActivityRow> rows = _database.ListMostLikedAccounts(startDate, endDate);
			foreach (AccountActivityRow row in rows)
			{
				ret.Add(AccountActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		public List<AccountActivityStatistic> GetMostCommentedAccounts(DateTime startDate, DateTime endDate)
		{
			List<AccountActivityStatistic> ret = new List<AccountActivityStatistic>();

			List<AccountActivityRow> rows = _database.ListMostCommentedAccounts(startDate, endDate);
			foreach (AccountActivityRow row in rows)
			{
				ret.Add(AccountActivityStatistic.CreateFrom(row));
			}

			return ret;
		}

		/// <summary>
		/// The ranking query supplies only row ids; the full activities are loaded afterwards in
		/// the helper.
		/// </summary>
		public List<Activity> GetMostLikedActivities(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostLikedActivities(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostCommentedActivities(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostCommentedActivities(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostLikedFileShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostLikedFileShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostCommentedFileShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostCommentedFileShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostLikedImageShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostLikedImageShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostCommentedImageShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostCommentedImageShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostLikedLinkShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostLikedLinkShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		public List<Activity> GetMostCommentedLinkShares(DateTime startDate, DateTime endDate)
		{
			List<MessageQueryRow> rows = _database.ListMostCommentedLinkShares(startDate, endDate);
			return getActivitiesFromMessageQueryRows(rows);
		}

		/// <summary>
		/// Makes one GetActivityFull call per row, so N ranked rows cost N further loads. The
		/// result keeps the ranking order, and each loaded value is added as returned.
		/// </summary>
		private List<Activity> getActivitiesFromMessageQueryRows(List<MessageQueryRow> rows)
		{
			List<Activity> ret = new List<Activity>();

			foreach (MessageQueryRow row in rows)
			{
				ret.Add(_activityStore.GetActivityFull(row.Id));
			}

			return ret;
		}

		/// <summary>
		/// Plain row-to-statistic mapping; which words count as trending is decided by the database
		/// query.
		/// </summary>
		public List<WordStatistic> GetTrendingWords(DateTime startDate, DateTime endDate)
		{
			List<WordStatistic> ret = new List<WordStatistic>();

			List<WordStatisticRow> rows = _database.ListTrendingWords(startDate, endDate);
			foreach (WordStatisticRow row in rows)
			{
				ret.Add(WordStatistic.CreateFrom(row));
			}

			return ret;
		}

		/// <summary>
		/// The period goes to the query as in the activity reports; one UserCountStatistic per
		/// returned row.
		/// </summary>
		public List<UserCountStatistic> GetUserCountByDate(DateTime startDate, DateTime endDate, ReportPeriod period)
		{
			List<UserCountStatistic> ret = new List<UserCountStatistic>();

			List<UserCountStatisticRow> rows = _database.ListUserCount(startDate, endDate, period);
			foreach (UserCountStatisticRow row in rows)
			{
				ret.Add(UserCountStatistic.CreateFrom(row));
			}

			return ret;
		}

		/// <summary>
		/// Takes no period, so any grouping of usage by date comes from the query itself.
		/// </summary>
		public List<StorageUsage> GetStorageUsageByDate(DateTime startDate, DateTime endDate)
		{
			List<StorageUsage> ret = new List<StorageUsage>();

			List<StorageUsageRow> rows = _database.ListStorageUsage(startDate, endDate);
			foreach (StorageUsageRow row in rows)
			{
				ret.Add(StorageUsage.CreateFrom(row));
			}

			return ret;
		}
	}
}
