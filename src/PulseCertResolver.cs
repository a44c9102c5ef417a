/*
 * Finds the certificate of a registered system from a certificate thumbprint, by way of the
 * account store.
 */
using System;
using Pulse.Data;
using System.Security.Cryptography.X509Certificates;

namespace Pulse
{
    public class PulseCertResolver : Client.Json.ICertResolver
    {
        AccountStore _store;

        public PulseCertResolver(AccountStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first: a nibble over 9 gets
        /// 0x37 added so 10 becomes 'A', others get 0x30 for '0' to '9', e.g. {0x3C} gives "3C".
        /// </summary>
        static string hexStr(byte[] p)
        {
            char[] c = new char[p.Length * 2];
            byte b;
            for (int y = 0, x = 0; x < p.Length; ++x, ++y)
            {
                b = ((byte)(p[x] >> 4));
                c[y] = (char)(b > 9 ? b + 0x37 : b + 0x30);
                b = ((byte)(p[x] & 0xF));
                c[++y] = (char)(b > 9 ? b + 0x37 : b + 0x30);
            }
            return new string(c);
        }

        /// <summary>
        /// Throws InvalidOperationException when no system matches; the cast to SystemAccount
        /// throws if the store returns another account type.
        /// </summary>
        public X509Certificate2 FindCert(byte[] thumbprint)
        {
            var system = (SystemAccount)_store.GetSystemByX509Thumbprint(hexStr(thumbprint));
            if (system == null)
                throw new InvalidOperationException("A system with this certificate was not found");

            return _store.GetSystemCertificate(system);
        }
    }
}
