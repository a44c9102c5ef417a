/*
 * Pairs a domain security provider id with its settings, kept as a single string.
 */
using System;

namespace Pulse.Data
{
    public class DomainSecurityProviderRow
	{
        public DomainSecurityProviderRow()
        {
        }

        public DomainSecurityProviderRow(Guid id, string settings)
        {
            Id = id;
            Settings = settings;
        }

        public Guid Id { get; set; }

        public string Settings { get; set; }
    }
}
