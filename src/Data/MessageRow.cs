/*
 * Core fields of a message: identity, title, text and HTML bodies, optional attachment ids, author
 * and source. The longer constructor chains to the shorter one through this(...) and then adds
 * PostedUtc and Sequence. The shorter one leaves PostedUtc at default(DateTime), which is
 * DateTime.MinValue, and Sequence at 0.
 */
using System;

namespace Pulse.Data {

    public class MessageRow {
        /// <summary>
        /// The parameter hyperLinkId is stored in HyperlinkId; the thumbnail, hyperlink, file,
        /// image and video ids are all nullable, so each can be absent.
        /// </summary>
        public MessageRow(Guid id, string title, string text, string html, Guid? hyperlinkThumbnailId, Guid? hyperLinkId, Guid? fileId, Guid? imageId, Guid? videoId, Guid createdBy, string sourceId) {
            Id = id;
            Text = text;
            HyperlinkThumbnailId = hyperlinkThumbnailId;
            CreatedBy = createdBy;
            HyperlinkId = hyperLinkId;
            FileId = fileId;
            ImageId = imageId;
            VideoId = videoId;
            Html = html;
            Title = title;
            SourceId = sourceId;
        }
        
        public MessageRow(Guid id, string title, string text, string html, Guid? hyperlinkThumbnailId, Guid? hyperLinkId, Guid? fileId, Guid? imageId, Guid? videoId, Guid createdBy, string sourceId, DateTime postedUtc, long sequence) :
            this(id, title, text, html, hyperlinkThumbnailId, hyperLinkId, fileId, imageId, videoId, createdBy, sourceId) {
            PostedUtc = postedUtc;
            Sequence = sequence;
        }

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Html { get; set; }
        public Guid? HyperlinkThumbnailId { get; set; }
        public Guid? HyperlinkId { get; set; }
        public Guid? FileId { get; set; }
        public Guid? ImageId { get; set; }
        public Guid? VideoId { get; set; }
        public DateTime PostedUtc { get; set; }
        public Guid CreatedBy { get; set; }
        public long Sequence { get; set; }
        public string SourceId { get; set; }
    }
}
