/*
 * Follows one video from upload through a web version, ranged reads and a thumbnail, to a post
 * that schedules encoding and a transcode request. The constructor starts a backend and clears the
 * static VideoClient.Requests list, so the test can assert a single request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Nordetra.Video.Service.Interface;
using Xunit;

namespace Pulse.Tests
{
    public class VideoTests : IDisposable
    {
        public VideoTests() { TestBackend.Start(); VideoClient.Requests.Clear(); }
        public void Dispose() { TestBackend.Stop(); }

        [Fact]
        public void VideosStoredVersionedAndSentForTranscoding()
        {
            var feeds = Backend.Current.Feeds;
            var activities = Backend.Current.Activities;
            var ann = TestBackend.CreateUser("Ann", "Lee");
            var settings = Backend.Current.Settings.GetSettings();
            settings.EnableVideoEncoding = true;
            Backend.Current.Settings.Update(settings, feeds);

            TestBackend.SignIn(ann);
            var video = feeds.CreateVideo(new MemoryStream(Encoding.ASCII.GetBytes("original-frames")), "tulips.mov", "video/quicktime");
            feeds.CreateVideoVersion(new MemoryStream(Encoding.ASCII.GetBytes("web-frames")), video, "Video_Web", "tulips.mp4", ann.Id);
            // Offset 4 into "web-frames" with no length returns "frames" from the Video_Web
            // version.
            Assert.Equal("frames", Encoding.ASCII.GetString(feeds.GetVideo(video, 4, null, "Video_Web").Data));
            // No Video_iPad version exists, and offset 0 with length 8 returns "original", the
            // start of the uploaded data.
            Assert.Equal("original", Encoding.ASCII.GetString(feeds.GetVideo(video, 0, 8, "Video_iPad").Data));
            Assert.Throws<NotFoundPulseException>(() => feeds.GetVideo(Guid.NewGuid(), null, null));
            var thumbnail = Guid.NewGuid();
            feeds.UpdateVideoThumbImageId(video, thumbnail);
            Assert.Equal(thumbnail, feeds.GetVideo(video, null, null, "Video_Web").ThumbImageId);

            var post = activities.ShareText("Tulips in bloom", videoId: video);
            Assert.Equal(new[] { post }, feeds.GetActivityIdsByVideoId(video));
            // Sharing the post with encoding enabled scheduled exactly one EncodeVideo task;
            // Single fails on none or several.
            var task = Backend.Current.Scheduler.GetTasks((int)PulseTaskType.EncodeVideo).Single();
            // Runs the task's work as the worker would, with the video found again from the task's
            // activity id.
            new Video(feeds.GetVideoIdByActivityId(task.ExtensionIds["ActivityId"]).Value, task.ExtensionIds["ActivityId"], task.ExtensionIds["UserId"]).EncodeVideo();

            var request = VideoClient.Requests.Single();
            Assert.Equal(video, request.VideoId);
            Assert.Contains(OutputFormat.Web, request.OutputFormats);
            // The state URL names the video and carries an access token for the transcoder's
            // callback.
            Assert.Contains("/VideoTranscode/" + video + "?access_token=", request.StateUrl);
        }
    }
}
