using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;

namespace Pulse.Crypto
{
    public class CertificateGenerator
    {
        public CertificateGenerator()
        {
        }

        /// <summary>
        /// Builds a revocation list signed with the root certificate's private key, so the
        /// certificate passed in must carry an exportable RSA private key.
        /// </summary>
        public byte[] GenerateCrl(X509Certificate2 netRootCert)
        {
            // convert the .Net Certificate to a Bouncy Castle.
            var bouncyCertificate = DotNetUtilities.FromX509Certificate(netRootCert);

            // create a generator
            var generator = new Org.BouncyCastle.X509.X509V2CrlGenerator();

            // set the issuer name details
            generator.SetIssuerDN(bouncyCertificate.IssuerDN);

            // set the expiration dates
            generator.SetThisUpdate(DateTime.Now);
            // The list stays current for 100 years from the local time of generation.
            generator.SetNextUpdate(DateTime.Now.AddYears(100));

            // set the algorithm and key
            generator.SetSignatureAlgorithm("SHA256WithRSAEncryption");

            // add the authority key extension
            generator.AddExtension(
                X509Extensions.AuthorityKeyIdentifier,
                false,
                new AuthorityKeyIdentifierStructure(bouncyCertificate));

            // add the crl number extension
            generator.AddExtension(
                X509Extensions.CrlNumber,
                false,
                new CrlNumber(BigInteger.One));

            // finally the signing key for the certificate itself
            var crl = generator.Generate(DotNetUtilities.GetKeyPair(netRootCert.PrivateKey).Private);

            // and write the data out as a byte array
            return crl.GetEncoded();
        }

        /// <summary>
        /// Creates a self-signed root certificate with a fresh key pair and binds that private key
        /// to the returned certificate.
        /// </summary>
        public X509Certificate2 GenerateX509RootCertificate(string password, string dn, string subjectAlternativeName)
        {
            // SecureRandom derives from System.Random, so it can be held by that base type and
            // still give cryptographic randomness.
            Random random = new SecureRandom();

            // create a generator
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();

            var keypair = generateKeyPair();

            // set the serial number of the certificate to a unique value
            var serialNumber = new BigInteger(32, random);
            // The 32-bit random serial is not checked against earlier certificates, so a repeat is
            // possible but unlikely.
            generator.SetSerialNumber(serialNumber);

            // set all the time stamps
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-15));
            // Not-before is set 15 minutes in the past to tolerate clock differences between
            // machines; validity runs 100 years.
            generator.SetNotAfter(DateTime.UtcNow.AddYears(100));

            // set the distinguished name
            generator.SetSubjectDN(new X509Name(dn));
            // Subject and issuer are the same name, which makes the certificate self-signed.
            generator.SetIssuerDN(new X509Name(dn));

            // set the public key
            generator.SetPublicKey(keypair.Public);

            // set the signature algorithm
            generator.SetSignatureAlgorithm("SHA256WithRSAEncryption");

            // we add a few standard extensions for a X509.V3 certificate
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            // The key can sign certificates and revocation lists, which GenerateX509Certificate
            // and GenerateCrl rely on.
            generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.CrlSign | KeyUsage.KeyCertSign | KeyUsage.DigitalSignature));
            // The extended key usage limits the certificate to server authentication.
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));

            // add the subject alternative name extension
            addSubjectAlternativeName(generator, subjectAlternativeName);

            // we first do a self signed certificate
            var workaroundCert = generator.Generate(keypair.Private);

            // we then add the authority key identifier to this certificate
            generator.AddExtension(
                X509Extensions.AuthorityKeyIdentifier,
                false,
                new AuthorityKeyIdentifierStructure(workaroundCert));

            // we then do the real version when we have signed it with the authority key
            var cert = generator.Generate(keypair.Private);

            // finally the pfx
            var rootCertificate = new X509Certificate2(cert.GetEncoded(), password,X509KeyStorageFlags.Exportable);

            //privatekey
            RsaPrivateCrtKeyParameters privateKey = (RsaPrivateCrtKeyParameters)keypair.Private;

            // Root keys use a fixed machine-wide container name, so each root import overwrites
            // the root key stored there by the previous call.
            CspParameters csp = new CspParameters();
            csp.KeyContainerName = "PulseKeyContainer";
            csp.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(csp);

            RSAParameters rsaParams = new RSAParameters();

            // The CSP needs fixed-width fields: 128 bytes for each prime-sized value and 256 bytes
            // for D, which matches the 2048-bit keys from generateKeyPair. A key of any other size
            // breaks this padding.
            rsaParams.Modulus = privateKey.Modulus.ToByteArrayUnsigned();
            rsaParams.P = ensureLength(privateKey.P.ToByteArrayUnsigned(), 128);
            rsaParams.Q = ensureLength(privateKey.Q.ToByteArrayUnsigned(), 128);
            rsaParams.DP = ensureLength(privateKey.DP.ToByteArrayUnsigned(), 128);
            rsaParams.DQ = ensureLength(privateKey.DQ.ToByteArrayUnsigned(), 128);
            rsaParams.InverseQ = ensureLength(privateKey.QInv.ToByteArrayUnsigned(), 128);
            // D can have leading zero bytes. For example, a 255-byte value is left-padded to 256
            // bytes.
            rsaParams.D = ensureLength(privateKey.Exponent.ToByteArrayUnsigned(), 256);
            // The public exponent is kept at its minimal length, for example 65537 becomes the 3
            // bytes 01 00 01.
            rsaParams.Exponent = trimLeadingZeros(privateKey.PublicExponent.ToByteArrayUnsigned());


            rsaCryptoServiceProvider.ImportParameters(rsaParams);
            rootCertificate.PrivateKey = rsaCryptoServiceProvider;

            return rootCertificate;
        }

        //ensures byte array is of the specified length, appending zeros to the front of the array if needed
        private byte[] ensureLength(byte[] bytes, int length)
        {
            if (bytes.Length == length)
                return bytes;

            byte[] ret = new byte[length];
            bytes.CopyTo(ret, ret.Length - bytes.Length);

            return ret;
        }

        /// <summary>
        /// Drops only leading zero bytes and keeps later ones, so 00 01 00 becomes 01 00. All-zero
        /// or empty input returns an empty array.
        /// </summary>
        private byte[] trimLeadingZeros(byte[] bytes)
        {
            bool haveValue = false;

            List<byte> ret = new List<byte>();

            foreach (var b in bytes)
            {
                if (!haveValue && b == 0)
                    continue;

                haveValue = true;

                ret.Add(b);
            }

            return ret.ToArray();
        }

        public static void ReadCert()
        {
            X509CertificateParser f = new X509CertificateParser();
            f.ReadCertificate(System.IO.File.ReadAllBytes("C:\\test2.cer"));
            Console.WriteLine("test");
        }

        /// <summary>
        /// Creates a 10-day child certificate with a new key pair, signed by the root's private
        /// key. The root must carry an exportable RSA private key.
        /// </summary>
        public X509Certificate2 GenerateX509Certificate(string password, string dn, string subjectAlternativeName, X509Certificate2 rootCertificate)
        {
            Random random = new SecureRandom();

            // create a generator
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();

            X509Certificate2 netRootCert = rootCertificate;

            // convert the .Net Certificate to a Bouncy Castle.
            Org.BouncyCastle.X509.X509Certificate bouncyRoot = DotNetUtilities.FromX509Certificate(netRootCert);

            var keypair = generateKeyPair();

            // set the serial number of the certificate to a unique value
            var serialNumber = new BigInteger(32, random);
            generator.SetSerialNumber(serialNumber);

            // configure the root certificate as the issuer for the child certificate
            generator.SetIssuerDN(bouncyRoot.IssuerDN);

            // set all the time stamps
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-15));
            // The validity window runs from 15 minutes ago to 10 days from now.
            generator.SetNotAfter(DateTime.UtcNow.AddDays(10));

            // set the distinguished name
            generator.SetSubjectDN(new X509Name(dn));

            // set the public key
            generator.SetPublicKey(keypair.Public);

            // set the signature algorithm
            generator.SetSignatureAlgorithm("SHA256WithRSAEncryption");

            // add the authority key extension
            generator.AddExtension(
                X509Extensions.AuthorityKeyIdentifier,
                false,
                new AuthorityKeyIdentifierStructure(bouncyRoot));

            // add the subject key extension    
            generator.AddExtension(
                X509Extensions.SubjectKeyIdentifier,
                false,
                new SubjectKeyIdentifierStructure(keypair.Public));

            // add the subject alternative name extension
            addSubjectAlternativeName(generator, subjectAlternativeName);

            // finally the signing key for the certificate itself
            var cert = generator.Generate(DotNetUtilities.GetKeyPair(rootCertificate.PrivateKey).Private);
            // The encoded certificate holds no private key, so the key is attached below in the
            // same way as for the root.
            var certificate = new X509Certificate2(cert.GetEncoded(), password, X509KeyStorageFlags.Exportable);

            //privatekey
            RsaPrivateCrtKeyParameters privateKey = (RsaPrivateCrtKeyParameters)keypair.Private;

            CspParameters csp = new CspParameters();
            csp.KeyContainerName = "PulseKeyContainer-" + Guid.NewGuid().ToString("N");
            csp.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(csp);

            RSAParameters rsaParams = new RSAParameters();

            // The same 2048-bit fixed-width layout as in GenerateX509RootCertificate applies here.
            rsaParams.Modulus = privateKey.Modulus.ToByteArrayUnsigned();
            rsaParams.P = ensureLength(privateKey.P.ToByteArrayUnsigned(), 128);
            rsaParams.Q = ensureLength(privateKey.Q.ToByteArrayUnsigned(), 128);
            rsaParams.DP = ensureLength(privateKey.DP.ToByteArrayUnsigned(), 128);
            rsaParams.DQ = ensureLength(privateKey.DQ.ToByteArrayUnsigned(), 128);
            rsaParams.InverseQ = ensureLength(privateKey.QInv.ToByteArrayUnsigned(), 128);
            rsaParams.D = ensureLength(privateKey.Exponent.ToByteArrayUnsigned(), 256);
            rsaParams.Exponent = trimLeadingZeros(privateKey.PublicExponent.ToByteArrayUnsigned());


            rsaCryptoServiceProvider.ImportParameters(rsaParams);
            certificate.PrivateKey = rsaCryptoServiceProvider;

            return certificate;
        }

        // The name is an e-mail address, so it goes in as an RFC 822 name.
        private static void addSubjectAlternativeName(X509V3CertificateGenerator generator, string subjectAlternativeName)
        {
            if (!string.IsNullOrEmpty(subjectAlternativeName))
                generator.AddExtension(
                    X509Extensions.SubjectAlternativeName,
                    false,
                    new GeneralNames(new GeneralName(GeneralName.Rfc822Name, subjectAlternativeName)));
        }

        // Generator for Public-Private key pair
        private AsymmetricCipherKeyPair generateKeyPair()
        {
            //To generate keys use the RsaKeyPairGenerator class
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();

            //To initialize the RsaKeyPairGenerator, here we are generating key of 2048 bit strength.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));

            //Generates Key Pair
            AsymmetricCipherKeyPair cipher = generator.GenerateKeyPair();

            return cipher;
        }
    }
}
