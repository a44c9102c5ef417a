using System.Security.Cryptography.X509Certificates;

namespace Pulse.Client.Json
{
    /// <summary>
    /// Finds the certificate of a system account by its thumbprint.
    /// </summary>
    public interface ICertResolver
    {
        X509Certificate2 FindCert(byte[] thumbprint);
    }
}
