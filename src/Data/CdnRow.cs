/*
 * Records one configured content delivery network entry: its name, configuration string, creator,
 * posting time, and flags for whether it is disabled and whether it serves video or documents.
 */
using System;

namespace Pulse.Data
{
    public class CdnRow
    {
        /// <summary>
        /// The two usage flags are independent, so one row can serve both video and documents, or
        /// neither.
        /// </summary>
        public CdnRow(Guid id, string name, string config, Guid createdBy, DateTime postedUtc, bool disabled, bool forVideo, bool forDocument)
        {
            Id = id;
            Name = name;
            Config = config;
            CreatedBy = createdBy;
            PostedUtc = postedUtc;
            Disabled = disabled;
            ForVideo = forVideo;
            ForDocument = forDocument;
        }

        public CdnRow()
        {
        }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Config { get; set; }

        public Guid CreatedBy { get; set; }

        public DateTime PostedUtc { get; set; }

        public bool Disabled { get; set; }

        public bool ForVideo { get; set; }

        public bool ForDocument { get; set; }
    }
}
