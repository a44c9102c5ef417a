// Stand-in for the outside video transcoding service's interface: no transcoding service can be
// had here, so the client records each request it is given.
using System;
using System.Collections.Generic;

namespace Nordetra.Video.Service.Interface
{
	public enum TranscodingEngine
	{
		Default = 0,
		FFmpeg = 1,
		Expression = 2,
	}

	public enum OutputFormat
	{
		Web,
		iPhone,
		iPhone4,
		iPad,
		Android2,
		Android3,
	}

	public class TranscodeRequestMessage
	{
		public TranscodeRequestMessage(Guid videoId, string stateUrl, string progressUrl, TranscodingEngine engine, bool enableGpuEncoding, OutputFormat[] outputFormats, bool deleteOriginal)
		{
			VideoId = videoId; StateUrl = stateUrl; ProgressUrl = progressUrl; Engine = engine;
			EnableGpuEncoding = enableGpuEncoding; OutputFormats = outputFormats; DeleteOriginal = deleteOriginal;
		}

		public Guid VideoId { get; set; }
		public string StateUrl { get; set; }
		public string ProgressUrl { get; set; }
		public TranscodingEngine Engine { get; set; }
		public bool EnableGpuEncoding { get; set; }
		public OutputFormat[] OutputFormats { get; set; }
		public bool DeleteOriginal { get; set; }
	}

	/// <summary>Stand-in client of the transcoding service: it keeps the requests it was sent.</summary>
	public class VideoClient
	{
		public static readonly List<TranscodeRequestMessage> Requests = new List<TranscodeRequestMessage>();

		public VideoClient(string queueConnectionString, string requestQueue) { QueueConnectionString = queueConnectionString; RequestQueue = requestQueue; }

		public string QueueConnectionString { get; private set; }
		public string RequestQueue { get; private set; }

		public void RequestTranscode(TranscodeRequestMessage request)
		{
			lock (Requests) Requests.Add(request);
		}
	}
}
