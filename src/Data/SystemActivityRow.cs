/*
 * Pairs a time period with a count; the parameterless constructor leaves DateTime.MinValue and 0.
 */
using System;

namespace Pulse.Data {

    public class SystemActivityRow {

        public SystemActivityRow() {}

        public SystemActivityRow(DateTime period, int count) {
            Period = period;
            Count = count;
        }

        public DateTime Period { get; set; }
        public int Count { get; set; }
    }
}
