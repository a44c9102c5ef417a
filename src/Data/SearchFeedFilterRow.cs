/*
 * Data row for a search-based feed filter: a phrase plus up to ten word identifiers. Word1 is a
 * non-nullable Guid while Word2 to Word10 are nullable, so unused later slots can be null. The
 * three-argument constructor sets only the identifiers and phrase, leaving Word1 at Guid.Empty and
 * the other slots null.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    public class SearchFeedFilterRow
    {
        public Guid Id { get; set; }
        public Guid FeedFilterId { get; set; }
        public string Phrase { get; set; }
        public Guid Word1 { get; set; }
        public Guid? Word2 { get; set; }
        public Guid? Word3 { get; set; }
        public Guid? Word4 { get; set; }
        public Guid? Word5 { get; set; }
        public Guid? Word6 { get; set; }
        public Guid? Word7 { get; set; }
        public Guid? Word8 { get; set; }
        public Guid? Word9 { get; set; }
        public Guid? Word10 { get; set; }

        public SearchFeedFilterRow(Guid id, Guid feedFilterId, string phrase,
            Guid word1,
            Guid? word2, Guid? word3, Guid? word4, Guid? word5, Guid? word6,
            Guid? word7, Guid? word8, Guid? word9, Guid? word10)
        {
            this.Id = id;
            this.FeedFilterId = feedFilterId;
            this.Phrase = phrase;
            this.Word1 = word1;
            this.Word2 = word2;
            this.Word3 = word3;
            this.Word4 = word4;
            this.Word5 = word5;
            this.Word6 = word6;
            this.Word7 = word7;
            this.Word8 = word8;
            this.Word9 = word9;
            this.Word10 = word10;
        }

        /// <summary>
        /// ListDetail.CreateFrom reads only Phrase from this type, so rows built here carry
        /// everything it needs.
        /// </summary>
        public SearchFeedFilterRow(Guid id, Guid feedFilterId, string phrase)
        {
            this.Id = id;
            this.FeedFilterId = feedFilterId;
            this.Phrase = phrase;
        }
    }
}
