/*
 * Plain row types that carry authentication-provider settings and domain-security data. The
 * ProtoContract classes are written by protobuf-net by member number: a DomainSecurityRow holds
 * arrays of account and group entries, and each entry keeps only its principal's Guid and access
 * level. The Account and Group object references are not serialized, so after a round trip only
 * the ids remain. AuthenticationProviderRow has no protobuf attributes.
 */
using System;
using ProtoBuf;


namespace Pulse.Data
{
    public class AuthenticationProviderRow
    {
        public AuthenticationProviderRow()
        {

        }

        public AuthenticationProviderRow(Guid id, string settings)
        {
            Id = id;
            Settings = settings;
        }

        public Guid Id { get; set; }

        public string Settings { get; set; }
    }

	[ProtoContract]
	public class DomainSecurityAccountRow
	{
		public DomainSecurityAccountRow(){}

		
		public DomainSecurityAccountRow(Guid id, AccessLevel level, object account)
		{
			Id = id;
			Account = account;
			AccessLevel = level;
		    // AccountId depends on the runtime type: an AccountRow gives its own Id, while a
		    // UserRow or SystemRow gives the AccountId it belongs to. Any other object, or null,
		    // leaves AccountId as Guid.Empty.
		    if (account is AccountRow)
		        AccountId = ((AccountRow) account).Id;
		    else if (account is UserRow)
		        AccountId = ((UserRow) account).AccountId;
		    else if (account is SystemRow)
		        AccountId = ((SystemRow) account).AccountId;
		}

		[ProtoMember(1)]
		public Guid Id { get; set; }

		/// <summary>
		/// This is not a ProtoMember, so a deserialized row has it null and keeps only AccountId.
		/// </summary>
		public object Account { get; set; }

		[ProtoMember(2)]
		public Guid AccountId { get; set; }

		[ProtoMember(3)]
		public AccessLevel AccessLevel { get; set; }
	}
	

	[ProtoContract]
	public class DomainSecurityGroupRow
	{
		public GroupRow Group { get; set; }

		public DomainSecurityGroupRow() { }

		public DomainSecurityGroupRow(Guid id, AccessLevel level, GroupRow group)
		{
			Id = id;
			AccessLevel = level;
			Group = group;
			// group must not be null, because its Id is read here.
			GroupId = group.Id;
		}

		[ProtoMember(1)]
		public Guid Id { get; set; }
		[ProtoMember(2)]
		public AccessLevel AccessLevel { get; set; }
		[ProtoMember(3)]
		public Guid GroupId { get; set; }
	}

	[ProtoContract]
	public class DomainSecurityRow
	{
        public DomainSecurityRow()
        {
        }

        public DomainSecurityRow(Guid id, Guid? domainSecurityProviderId)
        {
            Id = id;
            DomainSecurityProviderId = domainSecurityProviderId;
        }

        [ProtoMember(1)]
		public Guid Id { get; set; }

        [ProtoMember(2)]
        public Guid? DomainSecurityProviderId { get; set; }

        /// <summary>
        /// DomainSecurity.CreateFrom treats a null array here as having no entries.
        /// </summary>
        [ProtoMember(3)]
        public DomainSecurityAccountRow[] Accounts { get; set; }

        [ProtoMember(4)]
        public DomainSecurityGroupRow[] Groups { get; set; }
	}


}
