/*
 * Stores a certificate's encoded bytes with its thumbprint string and an optional owning account
 * id.
 */
using System;
namespace Pulse.Data
{
    public class X509CertificateRow
	{
        public X509CertificateRow()
        {
        }

        /// <summary>
        /// The thumbprint and bytes are stored as passed, with no check that the thumbprint belongs
        /// to those bytes.
        /// </summary>
        public X509CertificateRow(Guid id, string x509Thumbprint, byte[] x509Certificate, Guid? accountId)
        {
            this.Id = id;
            this.X509Thumbprint = x509Thumbprint;
            this.X509Certificate = x509Certificate;
            this.AccountId = accountId;
        }

        public Guid Id { get; set; }

        public string X509Thumbprint { get; set; }

        public byte[] X509Certificate { get; set; }

        public Guid? AccountId { get; set; }
    }
}
