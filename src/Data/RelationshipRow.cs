/*
 * Links a parent account to a child account with an int relationship kind.
 */
using System;

namespace Pulse.Data {

    public class RelationshipRow {

        public Guid Id { get; set; }
        public Guid ParentAccountId { get; set; }
        public Guid ChildAccountId { get; set; }
        public int RelationshipType { get; set; }

        public RelationshipRow() { }

        /// <summary>
        /// Parent and child are both Guid, in that order; reversing them compiles but inverts the
        /// relationship.
        /// </summary>
        public RelationshipRow(Guid id, Guid parentAccountId, Guid childAccountId, int relationshipType) {
            Id = id;
            ParentAccountId = parentAccountId;
            ChildAccountId = childAccountId;
            RelationshipType = relationshipType;
        }
    }
}
