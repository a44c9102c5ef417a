using System;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Provides information about a client.
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// The ID of the client.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The display name of the client.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A unique key used to identify the client.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The URL of the client.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Checks whether the client is an app.
        /// </summary>
        public bool IsApp { get; set; }

        /// <summary>
        /// Instantiates a new ClientInfo instance.
        /// </summary>
        public ClientInfo() { }

        /// <summary>
        /// Instantiates a new ClientInfo instance.
        /// </summary>
        public ClientInfo(Guid id, string name, string key, string url, bool isApp)
        {
            this.Id = id;
            this.Name = name;
            this.Key = key;
            this.Url = url;
            this.IsApp = isApp;
        }

        /// <summary>
        /// Copies a ClientRow, whose ClientKey becomes Key. Id has a private setter, so it is set
        /// only here or by the full constructor; the parameterless constructor leaves it
        /// Guid.Empty.
        /// </summary>
        internal static ClientInfo CreateFrom(ClientRow clientRow)
        {
            return new ClientInfo(
                clientRow.Id,
                clientRow.Name,
                clientRow.ClientKey,
                clientRow.Url,
                clientRow.IsApp
            );
        }
    }
}
