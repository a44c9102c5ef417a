/*
 * Fixed identifiers of built-in clients, held as static readonly Guids so code can compare a
 * client's Id against them without a lookup.
 */
using System;

namespace Pulse
{
    /// <summary>
    /// Provides access to well-known client data.
    /// </summary>
    public static class Clients
    {
        public static readonly Guid Android = new Guid("{2AD95EEC-8AF6-4BAF-835F-DBDC6E626EB7}");

        public static readonly Guid SharePoint = new Guid("{07D2F1AC-50C5-4505-9E18-8B570DB216A3}");

        public static readonly Guid Crm = new Guid("{1A8A41E2-9B39-4FF8-AA8B-A730926008E6}");

        public static readonly Guid VideoTranscoder = new Guid("{A69EB6CA-8253-4E2C-977A-28021E4F29B3}");
    }
}
