/*
 * Serves as the abstract base for domain security provider settings that can create a matching
 * DomainSecurityProvider. The public CreateDomainSecurityProvider delegates to the protected
 * OnCreateDomainSecurityProvider that each subclass supplies, and subclasses also implement
 * Decrypt and GetSecureCopy, which take a string-to-string function.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Pulse
{
    /// <summary>
    /// The data contract serializer calls the KnownTypes method named here to learn which
    /// subclasses it may deserialize.
    /// </summary>
    [KnownType("KnownTypes")]
    public abstract class DomainSecurityProviderDescription
    {
        /// <summary>
        /// Type.GetType returns null for an assembly that cannot be found, so null entries are
        /// removed from the array.
        /// </summary>
        private static Type[] KnownTypes()
        {
            return new Type[]
            {
                Type.GetType("Pulse.SharePoint.SharePointDomainSecurityProviderDescription, Pulse.SharePoint"),
                Type.GetType("Pulse.MSCrm.MSCrmDomainSecurityProviderDescription, Pulse.MSCrm")
            }.Where(t => t != null).ToArray();
        }
        public abstract void Decrypt(Func<string, string> hash);

        public abstract DomainSecurityProviderDescription GetSecureCopy(Func<string, string> hash);

        public DomainSecurityProvider CreateDomainSecurityProvider()
        {
            return this.OnCreateDomainSecurityProvider();
        }

        protected abstract DomainSecurityProvider OnCreateDomainSecurityProvider();

        /// <summary>
        /// SupportsDomainSecuritySync has a private setter, so this argument fixes it for the
        /// object's lifetime.
        /// </summary>
        protected DomainSecurityProviderDescription(bool supportsDomainSecuritySync)
        {
            this.SupportsDomainSecuritySync = supportsDomainSecuritySync;
        }

        public Guid Id { get; set; }

        /// <summary>
        /// Required.Always makes Json.NET fail deserialization when name is missing or null.
        /// </summary>
        [JsonProperty("name", Required = Required.Always)]
        [Description("A name for this domain security provider.")]
        public string Name { get; set; }

        public bool SupportsDomainSecuritySync { get; private set; }
    }
}
