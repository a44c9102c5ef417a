/*
 * Holds one page's feed, identity, name, description, creation time and access settings.
 */
using System;

namespace Pulse.Data {

    public class PageRow {

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public string Description { get; set; }
        public bool IsBrowsable { get; set; }
        public int ExternalAccessLevel { get; set; }
        public DateTime CreatedUtc { get; set; }
        public Guid FeedId { get; set; }

        /// <summary>
        /// Optional arguments default to browsable, access level 0 and no email address; feedId
        /// comes before id and both are Guid, so swapping them still compiles.
        /// </summary>
        public PageRow(Guid feedId, Guid id, string name, string description, DateTime createdUtc, bool isBrowsable = true, int externalAccessLevel = 0, string emailAddress = null) {
            FeedId = feedId;
            Id = id;
            Name = name;
            Description = description;
            IsBrowsable = isBrowsable;
            ExternalAccessLevel = externalAccessLevel;
            EmailAddress = emailAddress;
            CreatedUtc = createdUtc;
        }
    }
}
