/*
 * Holds one stored setting: its Guid key, string value, modification time and version number.
 */
using System;

namespace Pulse.Data {
    public class SettingRow {

        public Guid Id { get; set; }
        public string Value { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public int Version { get; set; }

        public SettingRow() { }

        /// <summary>
        /// Value defaults to an empty string rather than null; ModifiedUtc and Version keep their
        /// defaults, DateTime.MinValue and 0.
        /// </summary>
        public SettingRow(Guid id, string value = "") {
            Id = id;
            Value = value;
        }

        public SettingRow(Guid id, string value, DateTime modifiedUtc, int version) {
            Id = id;
            Value = value;
            ModifiedUtc = modifiedUtc;
            Version = version;
        }
    }
}
