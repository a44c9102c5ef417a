/*
 * Defines relationship kinds as a numeric type id plus a direction. Manager and DirectReport share
 * id 2 and differ only in direction, so the two must be compared on both properties.
 */
namespace Pulse
{
    public static class RelationshipTypes
    {
        public readonly static RelationshipType Friend = new RelationshipType(1, RelationshipDirection.Mututal);
        public readonly static RelationshipType Manager = new RelationshipType(2, RelationshipDirection.Parent);
        public readonly static RelationshipType DirectReport = new RelationshipType(2, RelationshipDirection.Child);
    }

    public class RelationshipType
    {
        public RelationshipType(int typeId, RelationshipDirection direction)
        {
            RelationshipTypeId = typeId;
            Direction = direction;
        }

        public int RelationshipTypeId { get; private set; }
        public RelationshipDirection Direction { get; private set; }
    }
}
