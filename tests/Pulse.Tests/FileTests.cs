/*
 * Exercises files in the backend: creating them, posting them with activities, adding versions,
 * reading whole files and byte ranges, and finding files by text as different users. It also
 * covers storing DataFile and LinkedFile records through Backend.Current.Files and deleting them.
 * Each test starts a fresh backend; the helpers text and read turn a string into a UTF-8 stream
 * and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Pulse.Tests
{
    public class FileTests : IDisposable
    {
        public FileTests() { TestBackend.Start(); }
        public void Dispose() { TestBackend.Stop(); }

        private static MemoryStream text(string value) { return new MemoryStream(Encoding.UTF8.GetBytes(value)); }

        /// <summary>
        /// StreamReader disposes the stream it reads when it is disposed, so a stream passed here
        /// can't be read again.
        /// </summary>
        private static string read(Stream stream) { using (var reader = new StreamReader(stream)) return reader.ReadToEnd(); }

        [Fact]
        public void FilesPostedWithVersionsAndFound()
        {
            var feeds = Backend.Current.Feeds;
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var bob = TestBackend.CreateUser("Bob", "Stone");
            var secret = TestBackend.CreatePage("Board", ann, employeesMayPost: false);

            TestBackend.SignIn(ann);
            var file = feeds.CreateFile(text("draft"), "plan.txt", "text/plain");
            var post = activities.ShareText("The plan for spring", fileId: file);
            // The update adds version 1, and the original "draft" stays readable as version 0.
            activities.UpdateFile(file, post, "plan.txt", "text/plain", text("final plan"));
            var hidden = feeds.CreateFile(text("minutes"), "minutes.txt", "text/plain");
            activities.ShareText("Board plan minutes", feeds.GetPrimaryPageFeedFilter(secret).FeedFilterId, fileId: hidden);

            // Versions are listed newest first.
            Assert.Equal(new[] { 1, 0 }, feeds.ListFileVersionsByfileId(file).Select(x => x.Version));
            string name, type;
            Assert.Equal("draft", read(feeds.GetFile(file, out name, out type, 0)));
            Assert.Equal("final plan", read(feeds.GetFile(file, out name, out type, 1)));
            long length; Guid versionId; int version;
            feeds.GetFileInfo(file, out name, out type, out length, out versionId, out version);
            // GetFileInfo reports the newest version. Its length, 10, is the UTF-8 byte count of
            // "final plan".
            Assert.Equal(new object[] { "plan.txt", 10L, 1 }, new object[] { name, length, version });
            Assert.Equal("plan.txt", ((ShareFileActivity)activities.GetActivityFull(post)).FileName);
            // The range starts at offset 6 and reaches past the end of the 10 bytes, so it is cut
            // to the 4 bytes "plan" instead of failing.
            Assert.Equal("plan", Encoding.UTF8.GetString(feeds.GetFilePart(versionId, 6, 40).Data));
            // A start of 11, past the 10-byte data, throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => feeds.GetFilePart(versionId, 11, 20));

            int total;
            // The owner finds both matching files, including the one posted to the page.
            Assert.Equal(2, activities.FindFiles("plan", ann, out total, 10, 0).Count);
            TestBackend.SignIn(bob);
            // The second user finds only the file in the ordinary post; the page post is not
            // returned.
            Assert.Equal(new[] { post }, activities.FindFiles("plan", bob, out total, 10, 0).Select(x => x.Id));

            TestBackend.SignIn(ann);
            Backend.Current.Files.Delete(Backend.Current.Files.Get(file, false));
            // Deleting through Files removes every version, not just the newest.
            Assert.Empty(Backend.Current.Files.ListFileVersions(file));
        }

        [Fact]
        public void AFileUpdatedTwiceShowsItsNewestNameAndLinkedFilesAreKept()
        {
            var feeds = Backend.Current.Feeds;
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);
            var file = feeds.CreateFile(text("a,b"), "seeds.csv", "text/csv");
            var post = activities.ShareText("Seed list", fileId: file);
            activities.UpdateFile(file, post, "seeds-v2.csv", "text/csv", text("a,b,c"));
            activities.UpdateFile(file, post, "seeds-final.csv", "text/csv", text("a,b,c,d"));
            // After two updates, both the activity and the file record carry the last name given.
            Assert.Equal("seeds-final.csv", ((ShareFileActivity)activities.GetActivityFull(post)).FileName);
            Assert.Equal("seeds-final.csv", Backend.Current.Files.Get(file, false).FileName);

            // A LinkedFile holds a URL instead of data and is read back with that URL.
            var link = new LinkedFile(Guid.NewGuid(), "site", "text/html", DateTime.UtcNow, ann, "http://example.org/");
            Backend.Current.Files.Create(link);
            Assert.Equal("http://example.org/", ((LinkedFile)Backend.Current.Files.Get(link.Id, false)).Url);
        }

        [Fact]
        public void FileStoreKeepsDataAndLinks()
        {
            var files = Backend.Current.Files;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            TestBackend.SignIn(ann);

            var data = new DataFile(Guid.NewGuid(), "notes.txt", "text/plain", DateTime.UtcNow, ann, Encoding.UTF8.GetBytes("notes"));
            files.Create(data);
            // Get is passed true here, where the stored bytes are then written out; the later
            // calls pass false and read only the record's fields.
            var stored = (DataFile)files.Get(data.Id, true);
            var copy = new MemoryStream();
            stored.WriteData(copy);
            Assert.Equal("notes", Encoding.UTF8.GetString(copy.ToArray()));
            Assert.Equal("notes.txt", files.Get(data.Id, false).FileName);
            // A DataFile created directly has a single version, numbered 0.
            Assert.Equal(new[] { 0 }, files.ListFileVersions(data.Id).Select(x => x.Version));
            // A LinkedFile with an empty URL is refused with ValidationPulseException.
            Assert.Throws<ValidationPulseException>(() => files.Create(new LinkedFile(Guid.NewGuid(), "site", "text/html", DateTime.UtcNow, ann, "")));

            // Deleting the DataFile leaves no versions behind.
            files.Delete(stored);
            Assert.Empty(files.ListFileVersions(data.Id));
        }
    }
}
