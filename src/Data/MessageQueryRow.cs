/*
 * Extends the base message row with what a query adds per delivery: the destination feed and
 * filter, like and comment totals, hyperlink and file metadata, current-account flags, attached
 * lists, activity assignments and a read-later flag. The constructor passes the thirteen core
 * values, including PostedUtc and Sequence, to the MessageRow constructor that chains to the
 * shorter one, then sets the rest here.
 */
using System;
using System.Collections.Generic;

namespace Pulse.Data {

    public class MessageQueryRow : MessageRow, IDeliveryRow {
        /// <summary>
        /// Arguments are positional, with many adjacent Guid, Guid? and string parameters, so a
        /// swapped pair of the same type compiles and silently lands in the wrong property.
        /// </summary>
        public MessageQueryRow(Guid destinationFeedId, Guid destinationFeedFilterId, string destinationFeedFilterName, Guid id, string title, string text, string html, Guid? hyperlinkThumbnailId, Guid? hyperLinkId, Guid? fileId, Guid? imageId,
                                Guid? videoId, string fileName, string fileContentType, Guid createdBy, string sourceId, DateTime postedUtc, long sequence, int totalLikes, int totalComments, string hyperlinkUrl, string hyperlinkTitle, string hyperlinkDescription,
                                bool likedByCurrentAccount, bool followedByCurrentAccount, object createdByAccount, List<ListRow> lists, List<ActivityAssignmentRow> activityAssignments, bool readLater) : 
                                    base(id, title, text, html, hyperlinkThumbnailId, hyperLinkId, fileId, imageId, videoId, createdBy, sourceId, postedUtc, sequence) {
            DestinationFeedId = destinationFeedId;
            TotalLikes = totalLikes;
            TotalComments = totalComments;
            HyperlinkUrl = hyperlinkUrl;
            HyperlinkTitle = hyperlinkTitle;
            HyperlinkDescription = hyperlinkDescription;
            CreatedByAccount = createdByAccount;
            FileName = fileName;
            FileContentType = fileContentType;
            DestinationFeedFilterId = destinationFeedFilterId;
            DestinationFeedFilterName = destinationFeedFilterName;
            LikedByCurrentAccount = likedByCurrentAccount;
            FollowedByCurrentAccount = followedByCurrentAccount;
            Lists = lists;
            ActivityAssignments = activityAssignments;
            ReadLater = readLater;
        }

        public Guid DestinationFeedId { get; set; }
        public bool ReadLater { get; set; }
        public Guid DestinationFeedFilterId { get; set; }
        public string DestinationFeedFilterName { get; set; }
        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public string HyperlinkUrl { get; set; }
        public string HyperlinkTitle { get; set; }
        public string HyperlinkDescription { get; set; }
        public string FileContentType { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Typed as object, so any account representation can be stored and readers must cast it.
        /// </summary>
        public object CreatedByAccount { get; set; }
        public bool LikedByCurrentAccount { get; set; }
        public bool FollowedByCurrentAccount { get; set; }
        /// <summary>
        /// Lists and ActivityAssignments are set only by the constructor; the other properties stay
        /// publicly settable.
        /// </summary>
        public List<ListRow> Lists { get; private set; }
        public List<ActivityAssignmentRow> ActivityAssignments { get; private set; }
    }
}
