/*
 * Holds one system entry with its feed, its own id, an account, name, description, creation time,
 * signing requirement and disabled state.
 */
using System;

namespace Pulse.Data {

    public class SystemRow {

        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public Guid AccountId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool RequireSigning { get; set; }

        /// <summary>
        /// The three leading Guids, feedId, id and accountId, are positional and share a type, so
        /// passing them out of order compiles; disabled defaults to false when omitted.
        /// </summary>
        public SystemRow(Guid feedId, Guid id, Guid accountId, string name, string description, DateTime createdUtc, bool requireSigning, bool disabled = false) {
            FeedId = feedId;
            Id = id;
            AccountId = accountId;
            Name = name;
            Description = description;
            Disabled = disabled;
            CreatedUtc = createdUtc;
            RequireSigning = requireSigning;
        }
    }
}
