/*
 * Defines the activity record serialized with protobuf-net, where each member's wire tag comes
 * from its ProtoMember number and not from its declaration order. Scalar values and nullable
 * references to other records such as feed filters, badges, files, media, pages, lists, accounts
 * and entities are set together by the long constructor, while ChildActivities lets a row hold
 * nested rows in memory only. Id carries tag 28 and ReferencedAccountId tag 32 although they sit
 * elsewhere in the list, and tags 1 to 32 are each used exactly once.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Pulse.Data
{
    [ProtoContract]
    public class ActivityRow
    {
        /// <summary>
        /// Tag 28, not 1: the wire number has to stay fixed even though Id is declared first,
        /// because a changed number would stop data already serialized from mapping back to this
        /// field.
        /// </summary>
        [ProtoMember(28)]
        public Guid Id;

        [ProtoMember(1)]
        public Guid CreatedBy;

        [ProtoMember(2)]
        public bool Deleted;

        [ProtoMember(3)]
        public DateTime PostedUtc;

        [ProtoMember(4)]
        public long Sequence;

        [ProtoMember(5)]
        public Guid? ReferencedActivityId;

        [ProtoMember(6)]
        public int ThreadSequence;

        [ProtoMember(7)]
        public string Text;

        [ProtoMember(8)]
        public string Html;

        [ProtoMember(9)]
        public string Title;

        /// <summary>
        /// Type and SubType are plain int codes, so the serialized value is the raw number.
        /// </summary>
        [ProtoMember(10)]
        public int Type;

        [ProtoMember(11)]
        public int? Vote;

        [ProtoMember(12)]
        public Guid? ReferencedFeedFilterId;

        [ProtoMember(13)]
        public int? SubType;

        [ProtoMember(14)]
        public Guid? ReferencedBadgeId;

        [ProtoMember(15)]
        public Guid? HyperlinkThumbnailId;

        [ProtoMember(16)]
        public Guid? HyperlinkId;

        [ProtoMember(17)]
        public Guid? FileId;

        [ProtoMember(18)]
        public Guid? ImageId;

        [ProtoMember(19)]
        public Guid? VideoId;

        [ProtoMember(20)]
        public DateTime? DueUtc;

        [ProtoMember(21)]
        public DateTime? CompletedUtc;

        [ProtoMember(22)]
        public Guid? CompletedBy;

        [ProtoMember(23)]
        public int? Importance;

        [ProtoMember(24)]
        public Guid? ToFeedFilterId;

        [ProtoMember(25)]
        public string Source;

        [ProtoMember(26)]
        public Guid? ReferencedPageId;

        [ProtoMember(27)]
        public Guid? ReferencedListId;

        /// <summary>
        /// The last four members are auto-properties instead of fields; protobuf-net serializes
        /// them the same way, and ReferencedAccountId keeps tag 32 while the next three take 29 to
        /// 31.
        /// </summary>
        [ProtoMember(32)]
        public Guid? ReferencedAccountId { get; set; }

        [ProtoMember(29)]
        public Guid? SubjectEntityId { get; set; }

        [ProtoMember(30)]
        public Guid? VerbId { get; set; }

        [ProtoMember(31)]
        public Guid? DirectObjectEntityId { get; set; }

        /// <summary>
        /// Has no ProtoMember attribute, so protobuf-net does not write it; the initializer gives
        /// each constructed row its own empty list, and the long constructor does not fill it.
        /// </summary>
        public List<ActivityRow> ChildActivities = new List<ActivityRow>();

        public ActivityRow()
        {
        }

        /// <summary>
        /// Parameter order differs from both the tag order and the field order, for example
        /// referencedAccountId comes thirteenth, so the body maps each argument by name;
        /// toFeedFitlerId sets ToFeedFilterId.
        /// </summary>
        public ActivityRow(Guid id, Guid createdBy, bool deleted, DateTime postedUtc, long sequence, Guid? referencedActivityId, int threadSequence,
                            string text, string html, string title, int type, int? vote, Guid? referencedAccountId, Guid? referencedPageId, Guid? referencedListId,
                            Guid? referencedFeedFilterId, int? subType, Guid? referencedBadgeId, Guid? hyperlinkThumbnailId, Guid? hyperlinkId, Guid? imageId,
                            Guid? fileId, Guid? videoId, DateTime? dueUtc, DateTime? completedUtc, Guid? completedBy, int? importance, 
                            Guid? toFeedFitlerId, string source, Guid? subjectEntityId, Guid? verbId, Guid? directObjectEntityId)
        {
            this.Id = id;
            this.CreatedBy = createdBy;
            this.Deleted = deleted;
            this.PostedUtc = postedUtc;
            this.Sequence = sequence;
            this.ReferencedActivityId = referencedActivityId;
            this.ThreadSequence = threadSequence;
            this.Text = text;
            this.Html = html;
            this.Title = title;
            this.Type = type;
            this.Vote = vote;
            this.ReferencedFeedFilterId = referencedFeedFilterId;
            this.SubType = subType;
            this.ReferencedBadgeId = referencedBadgeId;
            this.HyperlinkThumbnailId = hyperlinkThumbnailId;
            this.HyperlinkId = hyperlinkId;
            this.FileId = fileId;
            this.VideoId = videoId;
            this.DueUtc = dueUtc;
            this.CompletedUtc = completedUtc;
            this.CompletedBy = completedBy;
            this.Importance = importance;
            this.ToFeedFilterId = toFeedFitlerId;
            this.Source = source;
            this.ReferencedAccountId = referencedAccountId;
            this.ReferencedPageId = referencedPageId;
            this.ImageId = imageId;
            this.ReferencedListId = referencedListId;
            this.SubjectEntityId = subjectEntityId;
            this.VerbId = verbId;
            this.DirectObjectEntityId = directObjectEntityId;
        }
    }
}
