using System;

namespace Pulse.Data
{
    /// <summary>
    /// A post destination.
    /// </summary>
    public interface IDeliveryRow
    {
        /// <summary>
        /// Gets or sets the post destination id.
        /// </summary>
        /// <value>The id.</value>
        Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the destination feed id.
        /// </summary>
        /// <value>The destination feed id.</value>
        Guid DestinationFeedId { get; set; }
        
        /// <summary>
        /// Gets or sets the destination feed filter id.
        /// </summary>
        /// <value>The destination feed filter id.</value>
        Guid DestinationFeedFilterId { get; set; }

        /// <summary>
        /// Gets or sets the name of the destination feed filter.
        /// </summary>
        /// <value>The name of the destination feed filter.</value>
        string DestinationFeedFilterName { get; set; }
    }
}
