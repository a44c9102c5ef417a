/*
 * Checks that a file posted with an activity is uploaded through an Amazon CDN configuration and
 * comes back as a signed CloudFront URL. Each test starts a backend and points
 * Amazon.AwsStandIn.Folder at a new temporary folder. It then signs in an administrator and
 * registers a config whose private key is generated fresh. Uploads happen by setting the config's
 * FileVersionRows to the versions listed for a post and then calling UploadFileToCdn. The second
 * test reads the uploaded objects' sizes back from that folder to show that each file arrived at
 * full length.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace Pulse.Tests
{
    public class CdnTests : IDisposable
    {
        public CdnTests()
        {
            TestBackend.Start();
            // Each test gets its own folder, so the sizes it reads back can only come from its own
            // uploads.
            Amazon.AwsStandIn.Folder = Path.Combine(Path.GetTempPath(), "pulse-s3-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose() { TestBackend.Stop(); }

        /// <summary>
        /// Generates a 1024-bit RSA key pair and returns only the private key as PEM text, which is
        /// the form CloudFrontPrivateKey is given in.
        /// </summary>
        private static string privateKey()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 1024));
            var writer = new StringWriter();
            new PemWriter(writer).WriteObject(generator.GenerateKeyPair().Private);
            return writer.ToString();
        }

        [Fact]
        public void PostedFilesGoToTheCdnAndComeBackSigned()
        {
            var settings = Backend.Current.Settings;
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann, isAdministrator: true);
            var cdn = new AmazonCdn
            {
                Id = Guid.NewGuid().ToString(), Name = "Documents", ForDocument = true, S3BucketName = "pulse-files", AwsAccessKey = "access", AwsSecretKey = "secret",
                CloudFrontDomainName = "files.example.org", CloudFrontPrivateKey = privateKey(), CloudFrontKeyPairId = "KP1",
                CloudFrontLinkExpirationUnit = "Minutes", CloudFrontLinkExpirationAmount = "30"
            };
            // The config is created, renamed and updated. GetCdnConfigs then holds one entry with
            // the new name, so the update changed that config rather than adding a second one.
            settings.CreateCdn(cdn);
            cdn.Name = "Files";
            settings.UpdateCdn(cdn);
            Assert.Equal("Files", settings.GetCdnConfigs().Single().Name);

            var file = feeds.CreateFile(new MemoryStream(Encoding.UTF8.GetBytes("quarterly numbers")), "Report.txt", "text/plain");
            var post = Backend.Current.Activities.ShareText("The report", fileId: file);
            // Sharing the post queued one UploadDataToCdn task. Its ExtensionIds entry
            // "ActivityId" names the activity whose file versions are to be uploaded.
            var task = Backend.Current.Scheduler.GetTasks((int)PulseTaskType.UploadDataToCdn).Single();
            // The config used is the single one that is ForDocument and not Disabled.
            var config = settings.GetCdnConfigs().Single(x => x.ForDocument && !x.Disabled);
            config.FileVersionRows = feeds.ListFileVersionsToUploadToCdn(task.ExtensionIds["ActivityId"]);
            config.UploadFileToCdn();

            var stored = feeds.GetFileCdnInfo(file);
            Assert.Equal(new Guid(cdn.Id), stored.CdnId);
            // After the upload, the post has no file versions left to upload.
            Assert.Empty(feeds.ListFileVersionsToUploadToCdn(post));
            var url = config.GetSignedUrlForPrivateContent(stored.CdnContentKey);
            // The signed URL is https on the CloudFront domain, followed by the content key in
            // lower case and an Expires query value. It ends with the key pair id.
            Assert.StartsWith("https://files.example.org/" + stored.CdnContentKey.ToLower() + "?Expires=", url);
            Assert.EndsWith("&Key-Pair-Id=KP1", url);

            // DeleteCdn takes the Guid form of the config's string Id.
            settings.DeleteCdn(new Guid(cdn.Id));
            Assert.Empty(settings.GetCdnConfigs());
        }

        [Fact]
        public void FilesAndVideosGoToTheCdnWholeAndOnce()
        {
            var feeds = Backend.Current.Feeds;
            TestBackend.SignIn(TestBackend.CreateUser("Ann", "Lee"), isAdministrator: true);
            Backend.Current.Settings.CreateCdn(new AmazonCdn { Id = Guid.NewGuid().ToString(), Name = "Files", ForDocument = true, S3BucketName = "pulse-files", AwsAccessKey = "access", AwsSecretKey = "secret",
                CloudFrontDomainName = "files.example.org", CloudFrontPrivateKey = privateKey(), CloudFrontKeyPairId = "KP1", CloudFrontLinkExpirationUnit = "Minutes", CloudFrontLinkExpirationAmount = "30" });
            var config = Backend.Current.Settings.GetCdnConfigs().Single();
            // 5 << 20 is 5,242,880 bytes, exactly five mebibytes. The video's (11 << 20) / 2 is
            // 5,767,168 bytes, which is not a whole number of mebibytes.
            var file = feeds.CreateFile(new MemoryStream(new byte[5 << 20]), "Exact.bin", "application/octet-stream");
            var video = feeds.CreateVideo(new MemoryStream(new byte[(11 << 20) / 2]), "hives.mov", "video/quicktime");

            // Each post's versions are listed and uploaded on their own.
            foreach (var post in new[] { Backend.Current.Activities.ShareText("A file", fileId: file), Backend.Current.Activities.ShareText("A video", videoId: video) })
            {
                config.FileVersionRows = feeds.ListFileVersionsToUploadToCdn(post);
                config.UploadFileToCdn();
            }
            // Gives the byte length of the object stored under the pulse-files bucket folder at
            // the file's CdnContentKey.
            Func<Guid, long> uploaded = id => new FileInfo(Path.Combine(Amazon.AwsStandIn.Folder, "pulse-files", feeds.GetFileCdnInfo(id).CdnContentKey)).Length;
            // Both stored lengths equal the input sizes, so nothing was cut off or written twice.
            Assert.Equal(5L << 20, uploaded(file));
            Assert.Equal((11L << 20) / 2, uploaded(video));
        }
    }
}
