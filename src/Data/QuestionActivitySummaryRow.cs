/*
 * Holds a summary of one activity on a question, with its destination feed, author, counts and
 * lists.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Data
{
	public class QuestionActivitySummaryRow
	{
		public Guid Id { get; set; }
		public Guid QuestionId { get; set; }
		public string Text { get; set; }
		public DateTime PostedUtc { get; set; }
		public Guid CreatedBy { get; set; }
		public bool Deleted { get; set; }
		public dynamic CreatedByAccount { get; set; }
		public Guid DestinationFeedFilterId { get; set; }
		public Guid DestinationFeedId { get; set; }
		public string DestinationFeedFilterName { get; set; }
		public string Html { get; set; }
		public int TotalLikes { get; set; }
		public int TotalComments { get; set; }
		public int TotalAnswers { get; private set; }
		public long Sequence { get; set; }
		public List<ListRow> Lists { get; private set; }

		/// <summary>
		/// The destinationFeedName argument is stored as DestinationFeedFilterName. Deleted is not
		/// set here, so it starts false.
		/// </summary>
		public QuestionActivitySummaryRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedName, Guid id, Guid questionId, string text, string html, Guid createdBy, DateTime postedUtc, long sequence, int totalLikes, int totalComments, int totalAnswers, dynamic createdByAccount, List<ListRow> lists)
		{
			DestinationFeedId = destinationFeedId;
			DestinationFeedFilterId = destinationFeedFilterId;
			DestinationFeedFilterName = destinationFeedName;
			Id = id;
			QuestionId = questionId;
			Text = text;
			Html = html;
			PostedUtc = postedUtc;
			CreatedBy = createdBy;
			Sequence = sequence;
			TotalLikes = totalLikes;
			TotalComments = totalComments;
			TotalAnswers = totalAnswers;
			CreatedByAccount = createdByAccount;
			Lists = lists;
		}
	}
}
