/*
 * Holds a word with a slope and a word count for a time period; the parameterless constructor
 * leaves null, 0, DateTime.MinValue and 0.
 */
using System;

namespace Pulse.Data {

    public class WordStatisticRow {

        public WordStatisticRow() { }

        public WordStatisticRow(string word, double slope, DateTime period, int wordCount) {
            Word = word;
            Slope = slope;
            Period = period;
            WordCount = wordCount;
        }

        public string Word { get; set; }
        public double Slope { get; set; }
        public DateTime Period { get; set; }
        public int WordCount { get; set; }
    }
}
