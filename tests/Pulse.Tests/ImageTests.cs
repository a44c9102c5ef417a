/*
 * Exercises image handling: avatar storage and lookup for accounts, pages and lists through the
 * backend's feeds service, and resizing and format conversion through ImageUtility.SaveImageGdi.
 * xUnit builds a new instance for each test, so the constructor starts a fresh test backend and
 * Dispose stops it around every test. The constructor also turns progressive JPEG off in the
 * registry, and only the conversion test turns it on. Test images are solid-colour bitmaps
 * generated in memory, and results are checked by decoding them back to read their size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Pulse.Tests
{
    public class ImageTests : IDisposable
    {
        public ImageTests()
        {
            TestBackend.Start();
            // Progressive JPEG needs the cjpeg tool of a utilities folder, which only
            // ImagesResizedAndConverted sets up.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", "ProgressiveJpeg", "false");
        }
        public void Dispose() { TestBackend.Stop(); }

        /// <summary>
        /// Returns the encoded bytes of a width by height bitmap filled with one colour, in the
        /// given format; for example picture(ImageFormat.Gif, 64, 32) yields a 64x32 GIF.
        /// </summary>
        private static byte[] picture(ImageFormat format, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                // The Graphics is disposed before Save so the fill is complete when the bitmap is
                // encoded.
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes the bytes only to read their pixel dimensions.
        /// </summary>
        private static Size size(byte[] data)
        {
            using (var image = Image.FromStream(new MemoryStream(data))) return image.Size;
        }

        /// <summary>
        /// Checks the empty state first, then sets avatars from JPEG, BMP and PNG sources and
        /// checks the content type each one comes back with.
        /// </summary>
        [Fact]
        public void AvatarsForAccountsPagesAndLists()
        {
            var feeds = Backend.Current.Feeds;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var garden = TestBackend.CreatePage("Gardening", ann);
            TestBackend.SignIn(ann);
            var plants = feeds.CreateList("Plants", "", new List<Guid>(), new List<string>(), new List<Activity>());
            Assert.Null(feeds.GetAccountAvatarBytes(ann.Id));
            Assert.Equal(Guid.Empty, feeds.GetAccountAvatarId(ann.Id));
            // An unknown image id still yields a PNG payload, which is confirmed by decoding it
            // and comparing its RawFormat GUID rather than trusting the reported type.
            var empty = feeds.GetImageData(ann, Guid.NewGuid());
            Assert.Equal("image/png", empty.Item1);
            Assert.Equal(ImageFormat.Png.Guid, Image.FromStream(new MemoryStream(empty.Item2)).RawFormat.Guid);

            using (var photo = new Bitmap(new MemoryStream(picture(ImageFormat.Jpeg, 200, 100)))) feeds.SetMyAvatar(photo);
            using (var bmp = new Bitmap(new MemoryStream(picture(ImageFormat.Bmp, 40, 40)))) feeds.SetPageAvatar(bmp, garden.Id);
            // Account and page avatars are set under the plain sign-in, and the list avatar under
            // the administrator one.
            TestBackend.SignIn(ann, isAdministrator: true);
            using (var png = new Bitmap(new MemoryStream(picture(ImageFormat.Png, 30, 30)))) feeds.SetListAvatar(png, plants.Id);

            var avatar = feeds.GetAccountAvatarBytes(ann.Id);
            Assert.Equal("image/jpeg", avatar.Item1);
            // The account's avatar id and its feed's avatar id must match, so both lookups resolve
            // to the same stored image.
            Assert.Equal(feeds.GetAccountAvatarId(ann.Id), feeds.GetFeedAvatarId(ann.FeedId));
            string type;
            // The stored avatar came from a 200x100 source; asking for 50x25 keeps the 2:1 ratio,
            // so the decoded result must be exactly 50x25.
            Assert.Equal(new Size(50, 25), size(ImageUtility.SaveImageGdi(avatar.Item2, out type, 50, 25, "auto")));
            // The BMP-sourced page avatar comes back as PNG, while the PNG-sourced list avatar
            // comes back as JPEG.
            Assert.Equal("image/png", feeds.GetPageAvatarBytes(garden.Id).Item1);
            Assert.Equal("image/jpeg", feeds.GetListAvatarBytes(plants.Id).Item1);
        }

        [Fact]
        public void ImagesResizedAndConverted()
        {
            string type;
            var gif = picture(ImageFormat.Gif, 64, 32);
            // With "auto", a 64x32 GIF is expected to come back as a 32x16 PNG.
            var resized = ImageUtility.SaveImageGdi(gif, out type, 32, 16, "auto");
            Assert.Equal("image/png", type);
            Assert.Equal(new Size(32, 16), size(resized));
            var jpeg = picture(ImageFormat.Jpeg, 20, 20);
            // Assert.Same checks reference identity: with no size or type given, the JPEG input
            // array itself is returned, not a copy.
            Assert.Same(jpeg, ImageUtility.SaveImageGdi(jpeg, out type));
            // Bytes that cannot be decoded as an image must raise ArgumentException.
            Assert.Throws<ArgumentException>(() => ImageUtility.SaveImageGdi(new byte[] { 1, 2, 3 }, out type, 10, 10, "auto"));

            // A utilities folder whose cjpeg takes its input and output files as the library
            // names them, over Debian's cjpeg; a progressive encode leaves no temporary file.
            // Mono starts libjpeg\cjpeg.exe from the libjpeg folder.
            var utilities = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pulse-utilities-" + Guid.NewGuid().ToString("N"))).FullName;
            // The folder name carries a fresh GUID, so separate runs do not share a wrapper.
            var cjpeg = Path.Combine(Directory.CreateDirectory(Path.Combine(utilities, "libjpeg")).FullName, "cjpeg.exe");
            // The wrapper passes the first three arguments through, sends the fifth as -outfile
            // and the fourth as the input file.
            System.IO.File.WriteAllText(cjpeg, "#!/bin/sh\nexec cjpeg \"$1\" \"$2\" \"$3\" -outfile \"$5\" \"$4\"\n");
            // The script must be executable before the library starts it, so the test waits for
            // chmod to finish.
            System.Diagnostics.Process.Start("chmod", "+x \"" + cjpeg + "\"").WaitForExit();
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", "UtilitiesLocation", utilities);
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", "ProgressiveJpeg", "true");
            // Snapshot of the temp folder, used to detect any file the encode leaves behind.
            var before = new HashSet<string>(Directory.GetFiles(Path.GetTempPath()));
            var progressive = ImageUtility.SaveImageGdi(picture(ImageFormat.Jpeg, 40, 40), out type, 20, 20, "image/jpeg", true);
            // Reset immediately after the call, before the assertions, so a failing assertion does
            // not leave progressive encoding on.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Nordetra\Pulse", "ProgressiveJpeg", "false");
            Assert.Equal(new Size(20, 20), size(progressive));
            // Fails if any temp path appears that was not in the snapshot.
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath()), x => !before.Contains(x));
            Directory.Delete(utilities, true);
        }
    }
}
