/*
 * Pairs a page id and name with a count; the parameterless constructor leaves Guid.Empty, null and
 * 0 until the properties are set.
 */
using System;

namespace Pulse.Data {

    public class PageActivityRow {

        public PageActivityRow() {}

        public PageActivityRow(Guid pageId, string name, int count) {
            PageId = pageId;
            Name = name;
            Count = count;
        }

        public Guid PageId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
