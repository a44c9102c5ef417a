/*
 * Describes one source attached to a feed filter, with its type, its configuration text and its
 * state text. SourceState is null unless it is passed, and the parameterless constructor leaves
 * every property at its default.
 */
using System;

namespace Pulse.Data
{
    public class FeedFilterSourceRow
    {
        public Guid Id { get; set; }
        public Guid FeedFilterId { get; set; }
        public string SourceType { get; set; }
        public string Configuration { get; set; }
        public string SourceState { get; set; }

        public FeedFilterSourceRow() { }
        public FeedFilterSourceRow(Guid id, Guid feedFilterId, string sourceType, string configuration, string state = null)
        {
            Id = id;
            FeedFilterId = feedFilterId;
            SourceType = sourceType;
            Configuration = configuration;
            SourceState = state;
        }
    }
}
