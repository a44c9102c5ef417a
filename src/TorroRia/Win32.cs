using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;


namespace TorroRia
{
	public class Win32
	{

		//http://msdn.microsoft.com/library/en-us/seccrypto/security/certcreateselfsigncertificate.asp
		[DllImport("crypt32.dll", SetLastError=true)]
		public static extern IntPtr CertCreateSelfSignCertificate
				/*__in_opt HCRYPTPROV*/  (
						IntPtr hProv,
				/*__in	 PCERT_NAME_BLOB*/ ref   CERT_NAME_BLOB pSubjectIssuerBlob, 
					/* __in   DWORD*/	   uint dwFlagsm,
				/*__in	 PCRYPT_KEY_PROV_INFO*/ref CRYPT_KEY_PROV_INFO pKeyProvInfo, 
				/*__in_opt   PCRYPT_ALGORITHM_IDENTIFIER */ IntPtr pSignatureAlgorithm, 
				/*__in_opt   PSYSTEMTIME*/IntPtr pStartTime, 
				/*__in_opt   PSYSTEMTIME*/ IntPtr pEndTime, 
				/*__in_opt   PCERT_EXTENSIONS*/ IntPtr other
				);

		//http://msdn.microsoft.com/library/en-us/seccrypto/security/certstrtoname.asp
		[DllImport("crypt32.dll", SetLastError=true)]
		public static extern bool CertStrToName
				(
				/*__in DWORD dwCertEncodingType*/ uint dwCertEncodingType,
				/* __in_z  LPCTSTR*/ string pszX500,
					/* __in DWORD dwStrType*/ uint dwStrType,
				/* __reserved void *pvReserved*/ IntPtr pvReserved,
							/* __out_bcount_opt(*pcbEncoded)  BYTE *pbEncoded,	*/
				[In, Out]	byte[] pbEncoded,
				/* __inout   DWORD *pcbEncoded*/ ref uint pcbEncoded,
				/* __out_opt LPCTSTR *ppszError*/ IntPtr other
				);

		//http://msdn.microsoft.com/library/en-us/seccrypto/security/certfreecertificatecontext.asp
		[DllImport("crypt32.dll", SetLastError=true)]
		public static extern bool CertFreeCertificateContext
			(	/*__in PCERT_CONTEXT*/ IntPtr hCertStore );
	}
}
