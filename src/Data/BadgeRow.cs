/*
 * Holds a badge's id, name and description, all three set through the single constructor.
 */
using System;

namespace Pulse.Data
{
    public class BadgeRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public BadgeRow(Guid id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
