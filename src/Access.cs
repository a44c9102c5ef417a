/*
 * Holds the principals granted access and their levels, copied from the constructor argument into
 * a list; a null argument gives an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class Access
    {
        List<PrincipalAccess> _principalAccess = new List<PrincipalAccess>();

        public Access(IEnumerable<PrincipalAccess> principalAccess = null)
        {
            if (principalAccess != null)
                _principalAccess.AddRange(principalAccess);
        }

        /// <summary>
        /// True when any grant targets the all-users or employees group, whatever its access level.
        /// </summary>
        public bool IsPublic
        {
            get
            {
                return this._principalAccess.Any(x => x.Principal.Id == Pulse.Data.DatabaseConstants.GroupIds.AllUsers || 
                                                      x.Principal.Id == Pulse.Data.DatabaseConstants.GroupIds.Employees);
            }
        }

        public List<PrincipalAccess> PrincipalAccess
        {
            get { return this._principalAccess; }
        }
    }
}
