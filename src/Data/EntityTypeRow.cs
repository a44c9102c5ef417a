/*
 * Describes an entity type by id, name, plural name, code, system flag and optional owner app id,
 * all set at once by the only constructor.
 */
using System;

namespace Pulse.Data
{
    public class EntityTypeRow
    {
        /// <summary>
        /// Backing fields for the first five properties, whose getters and setters pass values
        /// through unchanged; OwnerAppId uses an auto-property instead.
        /// </summary>
        private Guid _id;
        private string _name;
        private string _pluralName;
        private string _code;
        private bool _isSystem;

        public Guid Id 
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string PluralName
        {
            get { return _pluralName; }
            set { _pluralName = value; }
        }

        public string Code
        {
            get { return _code; }
            set { _code = value; }
        }

        public bool IsSystem
        {
            get { return _isSystem; }
            set { _isSystem = value; }
        }

        public Guid? OwnerAppId { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so every instance must be created with all six
        /// values.
        /// </summary>
        public EntityTypeRow(Guid id, string name, string pluralName, string code, bool isSystem, Guid? ownerAppId)
        {
            _id = id;
            _name = name;
            _pluralName = pluralName;
            _code = code;
            _isSystem = isSystem;
            this.OwnerAppId = ownerAppId;
        }
    }
}
