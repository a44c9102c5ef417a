// Stand-in for Amazon S3 and CloudFront: neither can be had here. The S3 client keeps uploaded
// parts and objects in a local folder (AwsStandIn.Folder), and CloudFront URLs are signed as a
// canned policy with the RSA key they are given. Only the calls AmazonCdn.cs makes are present.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Amazon
{
	public static class AwsStandIn
	{
		/// <summary>The folder that holds the buckets, one folder each.</summary>
		public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "pulse-s3");
	}
}

namespace Amazon.S3.Model
{
	public class InitiateMultipartUploadRequest
	{
		public string BucketName { get; set; }
		public string ContentType { get; set; }
		public string Key { get; set; }
		public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

		public InitiateMultipartUploadRequest WithBucketName(string value) { BucketName = value; return this; }
		public InitiateMultipartUploadRequest WithContentType(string value) { ContentType = value; return this; }
		public InitiateMultipartUploadRequest WithKey(string value) { Key = value; return this; }
		public void AddHeader(string name, string value) { Headers[name] = value; }
	}

	public class InitiateMultipartUploadResponse
	{
		public string UploadId { get; set; }
	}

	public class UploadPartRequest
	{
		public string BucketName { get; set; }
		public string Key { get; set; }
		public string UploadId { get; set; }
		public int PartNumber { get; set; }
		public Stream InputStream { get; set; }

		public UploadPartRequest WithBucketName(string value) { BucketName = value; return this; }
		public UploadPartRequest WithKey(string value) { Key = value; return this; }
		public UploadPartRequest WithUploadId(string value) { UploadId = value; return this; }
		public UploadPartRequest WithPartNumber(int value) { PartNumber = value; return this; }
		/// <summary>
		/// UploadPart in this stub ignores the size and copies the whole input stream into the
		/// part, whereas the real SDK request sends only that many bytes from the stream.
		/// </summary>
		public UploadPartRequest WithPartSize(long value) { return this; }
		public UploadPartRequest WithInputStream(Stream value) { InputStream = value; return this; }
	}

	public class UploadPartResponse
	{
		public int PartNumber { get; set; }
		public string ETag { get; set; }
	}

	public class CompleteMultipartUploadRequest
	{
		public string BucketName { get; set; }
		public string Key { get; set; }
		public string UploadId { get; set; }
		public List<UploadPartResponse> PartETags { get; set; }

		public CompleteMultipartUploadRequest WithBucketName(string value) { BucketName = value; return this; }
		public CompleteMultipartUploadRequest WithKey(string value) { Key = value; return this; }
		public CompleteMultipartUploadRequest WithUploadId(string value) { UploadId = value; return this; }
		public CompleteMultipartUploadRequest WithPartETags(IEnumerable<UploadPartResponse> value) { PartETags = value.ToList(); return this; }
	}

	public class AbortMultipartUploadRequest
	{
		public string BucketName { get; set; }
		public string Key { get; set; }
		public string UploadId { get; set; }

		public AbortMultipartUploadRequest WithBucketName(string value) { BucketName = value; return this; }
		public AbortMultipartUploadRequest WithKey(string value) { Key = value; return this; }
		public AbortMultipartUploadRequest WithUploadId(string value) { UploadId = value; return this; }
	}
}

namespace Amazon.S3
{
	using Amazon.S3.Model;

	public class AmazonS3Exception : Exception
	{
		public AmazonS3Exception(string message) : base(message) { }
	}

	public class AmazonS3Client
	{
		/// <summary>
		/// This stub ignores the keys, signs nothing and works on the local folder; the real client
		/// signs every request with them.
		/// </summary>
		public AmazonS3Client(string accessKey, string secretKey) { }

		private static string uploadFolder(string bucket, string uploadId) { return Path.Combine(AwsStandIn.Folder, bucket, ".uploads", uploadId); }

		public InitiateMultipartUploadResponse InitiateMultipartUpload(InitiateMultipartUploadRequest request)
		{
			var uploadId = Guid.NewGuid().ToString("N");
			var folder = Directory.CreateDirectory(uploadFolder(request.BucketName, uploadId)).FullName;
			File.WriteAllLines(Path.Combine(folder, "headers"), new[] { "content-type: " + request.ContentType }.Concat(request.Headers.Select(h => h.Key + ": " + h.Value)));
			return new InitiateMultipartUploadResponse { UploadId = uploadId };
		}

		public UploadPartResponse UploadPart(UploadPartRequest request)
		{
			var folder = uploadFolder(request.BucketName, request.UploadId);
			if (!Directory.Exists(folder)) throw new AmazonS3Exception("NoSuchUpload");
			var data = new MemoryStream();
			request.InputStream.CopyTo(data);
			File.WriteAllBytes(Path.Combine(folder, request.PartNumber + ".part"), data.ToArray());
			using (var md5 = MD5.Create())
				return new UploadPartResponse { PartNumber = request.PartNumber, ETag = BitConverter.ToString(md5.ComputeHash(data.ToArray())).Replace("-", "").ToLowerInvariant() };
		}

		public void CompleteMultipartUpload(CompleteMultipartUploadRequest request)
		{
			var folder = uploadFolder(request.BucketName, request.UploadId);
			if (!Directory.Exists(folder)) throw new AmazonS3Exception("NoSuchUpload");
			var target = Path.Combine(AwsStandIn.Folder, request.BucketName, request.Key);
			// This stub checks neither the ETags in the list nor the part sizes, whereas S3
			// refuses a part whose ETag does not match (InvalidPart) and any part but the last
			// that is under 5 MB (EntityTooSmall).
			using (var output = File.Create(target))
				foreach (var part in request.PartETags.OrderBy(p => p.PartNumber))
				{
					var bytes = File.ReadAllBytes(Path.Combine(folder, part.PartNumber + ".part"));
					output.Write(bytes, 0, bytes.Length);
				}
			File.Copy(Path.Combine(folder, "headers"), target + ".headers", true);
			Directory.Delete(folder, true);
		}

		public void AbortMultipartUpload(AbortMultipartUploadRequest request)
		{
			var folder = uploadFolder(request.BucketName, request.UploadId);
			// This stub passes over an unknown upload id in silence, whereas S3 answers it with a
			// NoSuchUpload error.
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
		}
	}
}

namespace Amazon.CloudFront
{
	public static class AwsSignedUrl
	{
		/// <summary>Signs a URL with a canned policy that lets it be fetched until the expiry given.</summary>
		public static string CreateCannedPrivateURL(string url, string expirationUnit, string expirationAmount, string privateKey, string keyPairId)
		{
			double amount = double.Parse(expirationAmount, System.Globalization.CultureInfo.InvariantCulture);
			TimeSpan span;
			switch ((expirationUnit ?? "").ToLowerInvariant().TrimEnd('s'))
			{
				case "second": span = TimeSpan.FromSeconds(amount); break;
				case "minute": span = TimeSpan.FromMinutes(amount); break;
				case "hour": span = TimeSpan.FromHours(amount); break;
				case "day": span = TimeSpan.FromDays(amount); break;
				default: throw new ArgumentException("Unknown expiration unit " + expirationUnit, "expirationUnit");
			}
			long expires = (long)(DateTime.UtcNow.Add(span) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
			string policy = "{\"Statement\":[{\"Resource\":\"" + url + "\",\"Condition\":{\"DateLessThan\":{\"AWS:EpochTime\":" + expires + "}}}]}";

			object pem;
			using (var reader = new StringReader(privateKey)) pem = new PemReader(reader).ReadObject();
			var key = pem is AsymmetricCipherKeyPair ? ((AsymmetricCipherKeyPair)pem).Private : (AsymmetricKeyParameter)pem;
			var signer = SignerUtilities.GetSigner("SHA1withRSA");
			signer.Init(true, key);
			var bytes = Encoding.UTF8.GetBytes(policy);
			signer.BlockUpdate(bytes, 0, bytes.Length);
			string signature = Convert.ToBase64String(signer.GenerateSignature()).Replace('+', '-').Replace('=', '_').Replace('/', '~');

			return url + (url.Contains("?") ? "&" : "?") + "Expires=" + expires + "&Signature=" + signature + "&Key-Pair-Id=" + keyPairId;
		}
	}
}
