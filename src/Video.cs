/*
 * Represents an uploaded video tied to an activity and a user, and queues a transcoding request
 * for it. EncodeVideo reads the site settings and works out the output formats. It then issues a
 * 24-hour access token for the worker account and sends one message to the request queue carrying
 * callback URLs for state and progress.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.Linq;
using Pulse.Data;
using Nordetra.Video.Service.Interface;

namespace Pulse
{
    public class Video
    {
        public static readonly string RequestQueue = "Neudesic.Video.Service:TranscodeRequest";
        public static readonly string ResponseQueue = "Neudesic.Video.Service:TranscodeResponse";

        /// <summary>
        /// These static initializers read configuration during type initialization, not per
        /// instance.
        /// </summary>
        private static string _inputDirectory = PulseConfiguration.Current.VideoEncodingWorkingDirectory;
        private static string _outputDirectory = PulseConfiguration.Current.VideoEncodingOutputDirectory;

        public Guid Id { get; private set; }

        public Guid ActivityId { get; private set; }

        public Guid UserId { get; private set; }

        private string FileName { get; set; }

        private string FullInputFilePath { get; set; }

        public Video(Guid id, Guid activityId, Guid userId)
        {
            Id = id;
            ActivityId = activityId;
            UserId = userId;
        }

        internal static Video CreateFrom(VideoRow row, Guid activityId, Guid userId)
        {
            return new Video(row.Id, activityId, userId);
        }

        public void EncodeVideo()
        {
            var settings = Backend.Current.Settings.GetSettings();

            var videoClient = new VideoClient(PulseConfiguration.Current.QueueConnectionString, Video.RequestQueue);

            // Web is always requested. Each non-empty configured option is parsed
            // case-insensitively as a VideoType and mapped, so a configured Web appears twice. An
            // unknown name or Video_Original throws before anything is sent.
            var outputList = new List<OutputFormat> { OutputFormat.Web }; //add default output type .. 
            foreach (var outputType in Backend.Current.Settings.GetSettings().EncodingOptionsList.Where(x => x != ""))
            {
                var videoType = (VideoType)Enum.Parse(typeof(VideoType), outputType, true);
                outputList.Add(videoType.ToOutputFormat());
            }

            var transcoderAccount = Backend.Current.Accounts.GetAccount(DatabaseConstants.AccountIds.PulseWorker);
            var clientToken = Backend.Current.Database.GetClient(Clients.VideoTranscoder);
            // The token is issued for the worker account under the transcoder client's key. It is
            // embedded as access_token in both URLs below.
            var videoToken = Backend.Current.Access.GetAccessToken(clientToken.ClientKey, transcoderAccount, true, TimeSpan.FromHours(24));
            var stateUrl = string.Format("{0}/services/public/streams/VideoTranscode/{1}?access_token={2}", settings.SiteUrl, Id, videoToken.Value);
            var progressUrl = string.Format("{0}/services/public/streams/VideoTranscodeResult/{1}?access_token={2}", settings.SiteUrl, Id, videoToken.Value);

            videoClient.RequestTranscode(new TranscodeRequestMessage(Id, stateUrl, progressUrl, settings.TranscodingEngine, settings.EnableGpuEncoding, outputList.ToArray(), true));
        }
    }

}
