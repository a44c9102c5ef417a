/*
 * Grant of one access level to one principal, given either as the enum value or as its name.
 */
using System;

namespace Pulse
{
    public class PrincipalAccess
    {
        public PrincipalAccess(IPulsePrincipal principal, AccessLevel level)
        {
            Principal = principal;
            Level = level;
        }

        /// <summary>
        /// Parses the level name ignoring case, so any casing of a member name is accepted; an
        /// unknown name or null makes Enum.Parse throw.
        /// </summary>
        public PrincipalAccess(IPulsePrincipal principal, string level)
        {
            Principal = principal;
            Level = (AccessLevel)System.Enum.Parse(typeof(AccessLevel), level, true);
        }

        public IPulsePrincipal Principal { get; set; }
        public AccessLevel Level { get; set; }
    }
}
