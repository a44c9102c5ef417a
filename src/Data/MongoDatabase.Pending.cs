using System;
using System.Collections.Generic;
using System.Diagnostics;
using Nordetra.Diagnostics;
using Nordetra.Scheduling.Diagnostics;
using Pulse.Diagnostics;

namespace Pulse.Data
{
	/// <summary>
	/// Members of IDatabase that the MongoDB back end does not hold yet.
	/// </summary>
	public partial class MongoDatabase : IDatabase
	{
		public bool CanViewMessageFileAttachment(System.Guid fileId, System.Guid accountId)
		{
			throw new NotImplementedException("MongoDatabase.CanViewMessageFileAttachment");
		}

		public void CreateActivity(ActivityRow row, string[] words, Guid[] feedFilters)
		{
			throw new NotImplementedException("MongoDatabase.CreateActivity");
		}

		public ActivityCommentRow GetActivityComment(System.Guid activityCommentId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityComment");
		}

		public System.Collections.Generic.List<ActivityCommentRow> GetActivityComments(System.Guid activityId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityComments");
		}

		public Guid? GetActivityIdBySourceId(string sourceId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdBySourceId");
		}

		public List<System.Guid> GetActivityIdsByVideoId(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdsByVideoId");
		}

		public System.Collections.Generic.List<System.Guid> GetActivityIdsByWords(System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityIdsByWords");
		}

		public ActivityLikeRow GetActivityLike(System.Guid activityLikeId)
		{
			throw new NotImplementedException("MongoDatabase.GetActivityLike");
		}

		public FileSummary GetFileSummary(Guid fileId)
		{
			throw new NotImplementedException("MongoDatabase.GetFileSummary");
		}

		public System.Collections.Generic.List<System.Guid> GetSubscribedActivityIdsByWords(Guid currentAccountId, System.Nullable<System.Guid> accountId, int pageSize, string[] words, System.Nullable<System.Guid> feedFilterId = default)
		{
			throw new NotImplementedException("MongoDatabase.GetSubscribedActivityIdsByWords");
		}

		public System.Guid[] ListDueTasks(System.DateTime date)
		{
			throw new NotImplementedException("MongoDatabase.ListDueTasks");
		}

		public TimelineQueryResults ListTimeline(DateTime startDate, DateTime endDate, System.Guid currentAccountId)
		{
			throw new NotImplementedException("MongoDatabase.ListTimeline");
		}

		public System.Collections.Generic.IDictionary<System.Guid, int> ListUnreadNotificationsByClient()
		{
			throw new NotImplementedException("MongoDatabase.ListUnreadNotificationsByClient");
		}

		public void UpdateFileProcessingStatus(Guid? fileId, Guid? fileVersionId, int processingStatus, string processingStatusText)
		{
			throw new NotImplementedException("MongoDatabase.UpdateFileProcessingStatus");
		}

	}
}
