/*
 * Describes an ADFS 2.0 federation provider by its issuer endpoint, issuer name, certificate
 * thumbprint and the claim that identifies the user, all four required JSON properties.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using Pulse.Data;

namespace Pulse
{
    [DisplayName("ADFS 2.0")]
    public class FederatedAuthenticationProviderDescription : AuthenticationProviderDescription
    {
        /// <summary>
        /// Passes false to the base constructor, like the script-based providers; redirect
        /// providers pass true.
        /// </summary>
        public FederatedAuthenticationProviderDescription() 
            :base(false)
        {

        }

        /// <summary>
        /// A missing or null issuerUrl key fails deserialization.
        /// </summary>
        [JsonProperty("issuerUrl", Required = Required.Always)]
        [Description("The URL to your ADFS 2.0 issuer endpoint. (Typically something like https://adfs.domain.com/adfs/ls)")]
        [DisplayName("Issuer URL")]
        public string IssuerUrl { get; set; }

        /// <summary>
        /// The JSON key is issuerCertUrl even though the property is IssuerName; stored documents
        /// must use the key.
        /// </summary>
        [JsonProperty("issuerCertUrl", Required = Required.Always)]
        [Description("The name of your ADFS 2.0 issuer certificate. (Typically something like http://adfs.domain.com/adfs/services/trust)")]
        [DisplayName("Issuer Name")]
        public string IssuerName { get; set; }

        [Description("The thumbprint of the issuer's certificiate.")]
        [JsonProperty("issuerCertThumbprint", Required = Required.Always)]
        [DisplayName("Issuer Certificate Thumbprint")]
        public string IssuerCertThumbprint { get; set; }

        [JsonProperty("pulseAuthenticationClaim", Required = Required.Always)]
        [DisplayName("Pulse Authentication Claim")]
        [Description("The WS-Federation claim Pulse will use to determine the identity of the user.")]
        public string PulseAuthenticationClaim { get; set; }

        /// <summary>
        /// Copies Id, Name and the four issuer settings unchanged; the hash function is not used.
        /// </summary>
        public override AuthenticationProviderDescription GetSecureCopy(Func<string, string> hash)
        {
            return new FederatedAuthenticationProviderDescription()
            {
                Id = this.Id,
                Name = this.Name,
                IssuerUrl = this.IssuerUrl,
                IssuerName = this.IssuerName,
                IssuerCertThumbprint = this.IssuerCertThumbprint,
                PulseAuthenticationClaim = this.PulseAuthenticationClaim
            };
        }

        protected override Nordetra.Identity.Synchronization.IAccountProvider OnCreateAccountProvider()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No setting is transformed here.
        /// </summary>
        public override void Decrypt(Func<string, string> hash)
        {
            return;
        }
    }
}
