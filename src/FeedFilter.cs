/*
 * Concrete feed filter, built directly or from a FeedFilterRow, with Id and FeedId fixed after
 * construction.
 */
using System;

namespace Pulse {
    public class FeedFilter : IFeedFilter {

        public FeedFilter(Guid feedId, Guid id, string name, string description, bool isPrimary) {
            FeedId = feedId;
            Id = id;
            Name = name;
            Description = description;
            IsPrimary = isPrimary;
        }

        public Guid Id { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsPrimary { get; set; }
        public bool InheritSecurity { get; set; }

        /// <summary>
        /// Copies five fields from the row; InheritSecurity is not among them and stays false.
        /// </summary>
        public static FeedFilter CreateFrom(Data.FeedFilterRow row) {
            return new FeedFilter(row.FeedId, row.Id, row.Name, row.Description, row.IsPrimary);
        }

        /// <summary>
        /// Explicit interface member, reached only through an IFeedFilter reference, that returns
        /// the same value as Id.
        /// </summary>
        Guid IFeedFilter.FeedFilterId { get { return Id; } }
        public Guid FeedId { get; private set; }
    }
}
