/*
 * Domain copy of an entity type record: CreateFrom copies each field of an EntityTypeRow into a
 * new EntityType and returns null for a null row, passing OwnerAppId through as is, null included.
 */
using System;
using Pulse.Data;

namespace Pulse
{
    public class EntityType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PluralName { get; set; }
        public string Code { get; set; }
        public bool IsSystem { get; set; }
        public Guid? OwnerAppId { get; set; }

        public static EntityType CreateFrom(EntityTypeRow entityTypeRow)
        {
            if (entityTypeRow == null)
                return null;
            return new EntityType(entityTypeRow.Id, entityTypeRow.Name, entityTypeRow.PluralName, entityTypeRow.Code, entityTypeRow.IsSystem, entityTypeRow.OwnerAppId);
        }

        public EntityType()
        {
        }

        public EntityType(Guid id, string name, string pluralName, string code, bool isSystem, Guid? ownerAppId)
        {
            this.Id = id;
            this.Name = name;
            this.PluralName = pluralName;
            this.Code = code;
            this.IsSystem = isSystem;
            this.OwnerAppId = ownerAppId;
        }
    }

}
