/*
 * Builds an in-memory domain security object from a DomainSecurityRow and answers access checks
 * against it. Each account and group entry becomes a member whose PrincipleId is that account or
 * group id. Its Account or Group reference is left null, because the row carries only ids. Members
 * are stored in an IndexedCollection keyed by a Guid made for each member, and CanAccess matches
 * caller ids against PrincipleId instead.
 */
using System;
using System.Collections.Generic;
using Pulse.Data;


namespace Pulse
{
    public class DomainSecurity
    {
        public DomainSecurity()
        {
            Id = Guid.NewGuid();
            Members = new DomainSecurityMembers();
        }

        public static DomainSecurity CreateFrom(Pulse.Data.DomainSecurityRow row)
        {
            var domain = new DomainSecurity();
            // This overwrites the Guid the constructor generated, so the domain keeps the stored
            // identity.
            domain.Id = row.Id;
            domain.DomainSecurityProviderId = row.DomainSecurityProviderId;
            // A row read without its members, or deserialized from empty arrays, holds none.
            foreach (var a in row.Accounts ?? new DomainSecurityAccountRow[0])
                domain.Members.Add(DomainSecurityMember.CreateFrom(a));
            foreach (var g in row.Groups ?? new DomainSecurityGroupRow[0])
                domain.Members.Add(DomainSecurityMember.CreateFrom(g));
            return domain;
        }

        public Guid Id { get; set; }

        public Guid? DomainSecurityProviderId { get; set; }

        public DomainSecurityMembers Members { get; private set; }

        /// <summary>
        /// Access is granted when the account or any of the groups has the level requested or a
        /// lower one, which grants more. Members are keyed by their internal Id, so they are
        /// matched by PrincipleId.
        /// </summary>
        public bool CanAccess(AccessLevel level, IEnumerable<Guid> groups, Guid account)
        {
            // The account is merged into the group ids, and the set drops duplicates. An empty
            // groups sequence still checks the account, but a null one makes the HashSet
            // constructor throw ArgumentNullException.
            var principals = new HashSet<Guid>(groups) { account };
            // The scan stops at the first match. With no members, access is always denied.
            foreach (var member in Members)
                if (principals.Contains(member.PrincipleId) && member.AccessLevel <= level)
                    return true;
            return false;
        }
    }

    public class DomainSecurityMembers : IndexedCollection<Guid, DomainSecurityMember>
    {
        /// <summary>
        /// Members are keyed by their internal Id, which is new for each member. So two members for
        /// the same principal can coexist without a key collision.
        /// </summary>
        public DomainSecurityMembers()
            : base(x => x.Id) { }
    }

    public abstract class DomainSecurityMember
    {
        public DomainSecurityMember()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Each construction gets a fresh Guid. Building twice from the same row therefore gives
        /// members with different keys.
        /// </summary>
        internal Guid Id { get; set; }

        public AccessLevel AccessLevel { get; set; }

        public Guid PrincipleId { get; set; }

        public static DomainSecurityMember CreateFrom(Pulse.Data.DomainSecurityAccountRow row)
        {
            // The account object is null because the row holds only AccountId. PrincipleId carries
            // the link instead.
            var member = new DomainSecurityAccountMember(null, row.AccessLevel);
            member.PrincipleId = row.AccountId;
            return member;
        }

        public static DomainSecurityMember CreateFrom(Pulse.Data.DomainSecurityGroupRow row)
        {
            // As with accounts, only the GroupId survives, so Group stays null.
            var member = new DomainSecurityGroupMember(null, row.AccessLevel);
            member.PrincipleId = row.GroupId;
            return member;
        }
    }

    public class DomainSecurityGroupMember : DomainSecurityMember
    {
        public DomainSecurityGroupMember(Group group, AccessLevel level)
        {
            Group = group;
            AccessLevel = level;
        }

        /// <summary>
        /// This leaves AccessLevel at its default and PrincipleId at Guid.Empty until they are set.
        /// </summary>
        public DomainSecurityGroupMember() { }

        public Group Group { get; set; }
    }

    public class DomainSecurityAccountMember : DomainSecurityMember
    {
        public DomainSecurityAccountMember(Account account, AccessLevel level)
        {
            Account = account;
            AccessLevel = level;
        }

        public DomainSecurityAccountMember() { }

        public Account Account { get; set; }
    }
}
