/*
 * Converts between the application's VideoType and the video service's OutputFormat for six
 * encodable formats. Any other value throws System.Exception.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using Nordetra.Video.Service.Interface;

namespace Pulse
{
    public static class VideoTypeExtensions
    {
        public static OutputFormat ToOutputFormat(this VideoType videoType)
        {
            // Each mapping is one-to-one, so ToVideoType(ToOutputFormat(x)) returns x for the six
            // encodable types.
            switch (videoType)
            {
                case VideoType.iPhone:
                    return OutputFormat.iPhone;
                case VideoType.iPhone4:
                    return OutputFormat.iPhone4;
                case VideoType.iPad:
                    return OutputFormat.iPad;
                case VideoType.Android2:
                    return OutputFormat.Android2;
                case VideoType.Android3:
                    return OutputFormat.Android3;
                case VideoType.Web:
                    return OutputFormat.Web;
                case VideoType.Video_Original:
                    // Video_Original is rejected with its own message rather than the generic one
                    // below.
                    throw new Exception("VideoType.Video_Original doesn't have a corresponding OutputFormat.");
            }
            // Reached for values outside the enum, such as an integer cast to VideoType.
            throw new Exception(string.Format("Unknown VideoType '{0}'", videoType));
        }
        public static VideoType ToVideoType(this OutputFormat outputFormat)
        {
            switch (outputFormat)
            {
                case OutputFormat.iPhone:
                    return VideoType.iPhone;
                case OutputFormat.iPhone4:
                    return VideoType.iPhone4;
                case OutputFormat.iPad:
                    return VideoType.iPad;
                case OutputFormat.Android2:
                    return VideoType.Android2;
                case OutputFormat.Android3:
                    return VideoType.Android3;
                case OutputFormat.Web:
                    return VideoType.Web;
            }
            // Any OutputFormat other than the six listed throws, so those service formats cannot
            // be converted back.
            throw new Exception(string.Format("Unknown OutputFormat '{0}'", outputFormat));
        }
    }
}
