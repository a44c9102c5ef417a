/*
 * Pairs a login id with its user name as public fields.
 */
using System;

namespace Pulse.Data
{
    public class LoginRow
    {
        public Guid LoginId;
        public string UserName;

        public LoginRow()
        { }

        public LoginRow(Guid loginId, string username)
        {
            LoginId = loginId;
            UserName = username;
        }
    }
}
