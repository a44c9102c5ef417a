/*
 * Holds one word's statistics for a period: the word, a slope and its count. CreateFrom copies the
 * four row values unchanged, and the parameterless constructor leaves Word null and the numbers
 * zero.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using Pulse.Data;

namespace Pulse
{
    public class WordStatistic
    {
        public WordStatistic()
        {
        }

        public WordStatistic(string word, double slope, DateTime period, int wordCount)
        {
            Word = word;
            Slope = slope;
            Period = period;
            WordCount = wordCount;
        }

        public string Word { get; set; }
        public double Slope { get; set; }
        public DateTime Period { get; set; }
        public int WordCount { get; set; }

        internal static WordStatistic CreateFrom(WordStatisticRow row)
        {
            return new WordStatistic(row.Word, row.Slope, row.Period, row.WordCount);
        }
    }
}
