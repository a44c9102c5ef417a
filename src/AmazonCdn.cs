/*
 * Uploads each file version in FileVersionRows to an S3 bucket through a multipart upload, reading
 * the file from the backend in 5 MB slices. Once the upload completes, it records the generated
 * object key and marks the version Ready. If a part upload or completion fails, it aborts the
 * upload, records CDN_Upload_Error and throws. Its settings come from JSON properties that must
 * all be present, and GetSignedUrlForPrivateContent turns a stored key into a signed CloudFront
 * link on the configured domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Amazon;
using Amazon.CloudFront;
using Amazon.S3;
using Amazon.S3.Model;
using Pulse;
using Pulse.Data;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters;


namespace Pulse
{
    public class AmazonCdn : CdnConfig
    {
        [JsonProperty("s3BucketName", Required = Required.Always)]
        public string S3BucketName { get; set; }

        [JsonProperty("awsSecretKey", Required = Required.Always)]
        public string AwsSecretKey { get; set; }

        [JsonProperty("awsAccessKey", Required = Required.Always)]
        public string AwsAccessKey { get; set; }

        [JsonProperty("cloudFrontDomainName", Required = Required.Always)]
        public string CloudFrontDomainName { get; set; }

        [JsonProperty("cloudFrontPrivateKey", Required = Required.Always)]
        public string CloudFrontPrivateKey { get; set; }

        [JsonProperty("cloudFrontKeyPairId", Required = Required.Always)]
        public string CloudFrontKeyPairId { get; set; }

        [JsonProperty("cloudFrontLinkExpirationUnit", Required = Required.Always)]
        public string CloudFrontLinkExpirationUnit { get; set; }

        [JsonProperty("cloudFrontLinkExpirationAmount", Required = Required.Always)]
        public string CloudFrontLinkExpirationAmount { get; set; }

        /// <summary>
        /// FileVersionRows must be assigned before calling. Each version gets its own multipart
        /// upload, and an exception ends the loop, so versions after a failed one are left
        /// untouched.
        /// </summary>
        public override void UploadFileToCdn()
        {
            AmazonS3Client s3Client = new AmazonS3Client(AwsAccessKey, AwsSecretKey);
            string FileObjectKey = string.Empty;

            foreach (var FileVersion in FileVersionRows)
            {
                List<UploadPartResponse> uploadResponses = new List<UploadPartResponse>();
                // Setup information required to initiate the Amazon S3 multipart upload
                FileObjectKey = (Guid.NewGuid().ToString() + Path.GetExtension(FileVersion.FileName)).ToLower();

                var FileVersionMetadata = new InitiateMultipartUploadRequest()
                                       .WithBucketName(S3BucketName)
                                       .WithContentType(FileVersion.ContentType)
                                       .WithKey(FileObjectKey);

                // Document uploads get a content-disposition header, so browsers download the
                // object under its original file name instead of displaying it.
                if (ForDocument)
                {
                    FileVersionMetadata.AddHeader("content-disposition", "attachment; filename=" + FileVersion.FileName);
                }

                // This call is outside the try, so if initiation fails no abort is sent and the
                // processing status is left unchanged.
                InitiateMultipartUploadResponse initiateResponse = s3Client.InitiateMultipartUpload(FileVersionMetadata);

                // Parts of 5 MB.
                long partSize = 5 * (long)Math.Pow(2, 20); 

                try
                {
                    long filePosition = 0;

                    // The first slice covers bytes 0 to partSize, and its Length is what the loop
                    // compares the running file position against.
                    var FileDataPart = Backend.Current.Feeds.GetFilePart(FileVersion.Id, filePosition, filePosition + partSize);
                    
                    // Part numbers start at 1 and rise by one per slice. If Length reported
                    // 12,582,912, parts 1 to 3 would go up at positions 0, 5,242,880 and
                    // 10,485,760, and the loop would stop once the position reached 15,728,640.
                    for (int i = 1; filePosition < FileDataPart.Length;i++ )
                    {
                        // Upload next part.
                        Stream FileMemoryStream = new MemoryStream(FileDataPart.Data);

                        var uploadRequest = new UploadPartRequest();
                        uploadRequest
                            .WithBucketName(S3BucketName)
                            .WithKey(FileObjectKey)
                            .WithUploadId(initiateResponse.UploadId)
                            .WithPartNumber(i)
                            .WithPartSize(partSize)
                            .WithInputStream(FileMemoryStream);

                        // Each response is kept because its ETag is needed to complete the upload.
                        uploadResponses.Add(s3Client.UploadPart(uploadRequest));

                        filePosition += partSize;

                        // The next slice is fetched only while the new position still lies inside
                        // Length, so no read is made past the end after the last part.
                        if (filePosition <= FileDataPart.Length-1)
                            FileDataPart = Backend.Current.Feeds.GetFilePart(FileVersion.Id, filePosition, filePosition + partSize);
                    }

                    // Step 3: complete.
                    var completeRequest = new CompleteMultipartUploadRequest()
                        .WithBucketName(S3BucketName)
                        .WithKey(FileObjectKey)
                        .WithUploadId(initiateResponse.UploadId)
                        .WithPartETags(uploadResponses);

                    // Completion comes before the backend updates, so the CDN info and Ready
                    // status are recorded only after S3 has assembled the object; Id must parse as
                    // a Guid at this point.
                    s3Client.CompleteMultipartUpload(completeRequest);
                    Backend.Current.Feeds.UpdateFileDataCdnInfo(FileVersion.Id, new Guid(Id), FileObjectKey);
                    Backend.Current.Feeds.UpdateFileProcessingStatus(null, FileVersion.Id, FileProcessingStatusType.Ready, null);
                }
                catch (Exception exception)
                {
                    // Aborting discards the parts already stored under this UploadId. The version
                    // is then flagged CDN_Upload_Error with the exception message, and a new
                    // exception is thrown that carries only the original message.
                    s3Client.AbortMultipartUpload(new AbortMultipartUploadRequest()
                        .WithBucketName(S3BucketName)
                        .WithKey(FileObjectKey)
                        .WithUploadId(initiateResponse.UploadId));
                    string ErrorMessages = String.Format("Exception occurred: {0}", exception.Message);
                    Backend.Current.Feeds.UpdateFileProcessingStatus(null, FileVersion.Id, FileProcessingStatusType.CDN_Upload_Error, exception.Message);
                    throw new Exception(ErrorMessages);
                }
            }
        }

        public override string GetSignedUrlForPrivateContent(string CdnContentKey)
        {
            return AwsSignedUrl.CreateCannedPrivateURL(
                    "https://" + CloudFrontDomainName + "/" + CdnContentKey.ToLower(),
                    this.CloudFrontLinkExpirationUnit,
                    this.CloudFrontLinkExpirationAmount,
                    this.CloudFrontPrivateKey,
                    this.CloudFrontKeyPairId
                );
        }
    }
}
