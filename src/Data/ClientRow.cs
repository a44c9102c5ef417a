/*
 * Describes a registered client by id, name, key and URL. IsApp is false unless the caller passes
 * true as the last constructor argument.
 */
using System;

namespace Pulse.Data
{
    public class ClientRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ClientKey { get; set; }
        public string Url { get; set; }
        public bool IsApp { get; set; }

        public ClientRow(Guid id, string name, string clientKey, string url, bool isApp = false)
        {
            Id = id;
            Name = name;
            ClientKey = clientKey;
            Url = url;
            IsApp = isApp;
        }
    }
}
