/*
 * Holds one notification for an owner account: its type, read state, the optional activity,
 * account, page or list it references, its creator, sequence, creation time and an optional client
 * id. The constructor copies every argument into a property.
 */
using System;

namespace Pulse.Data
{
    public class NotificationRow
    {
        public Guid Id { get; set; }
        public bool IsRead { get; set; }
        public Guid OwnerAccountId { get; set; }
        public NotificationType NotificationType { get; set; }
        public Guid? ReferencedActivityId { get; set; }
        public Guid? ReferencedAccountId { get; set; }
        public Guid? ReferencedListId { get; set; }
        public Guid CreatedByAccountId { get; set; }
        public Guid? ReferencedPageId { get; set; }
        public long Sequence { get; set; }
        public int TotalUnreaderCount { get; set; }
        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// Parameters take referencedPageId before referencedListId, the reverse of the property
        /// order, and all four references are Guid?, so positional callers must follow this
        /// signature exactly or values swap without a compile error.
        /// </summary>
        public NotificationRow(Guid id, bool isRead, Guid ownerAccountId, NotificationType notificationType, Guid? referencedActivityId, Guid? referencedAccountId, Guid? referencedPageId, Guid? referencedListId, long sequence, int totalUnreaderCount, DateTime createdUtc, Guid createdByAccountId, Guid? clientId)
        {
            Id = id;
            IsRead = isRead;
            OwnerAccountId = ownerAccountId;
            NotificationType = notificationType;
            ReferencedActivityId = referencedActivityId;
            ReferencedAccountId = referencedAccountId;
            ReferencedPageId = referencedPageId;
            ReferencedListId = referencedListId;
            Sequence = sequence;
            TotalUnreaderCount = totalUnreaderCount;
            CreatedUtc = createdUtc;
            CreatedByAccountId = createdByAccountId;
            ClientId = clientId;
        }

        /// <summary>
        /// Nullable, and set only through the last constructor argument.
        /// </summary>
        public Guid? ClientId { get; set; }
    }
}
