/*
 * Validates a user name and password by attempting single sign-on authentication. Any exception
 * during the attempt means failure with a null userId; on success the user name itself becomes the
 * returned userId.
 */
using MSNPSharp;

namespace Pulse.Msn
{
    public class MsnUsernamePasswordValidator : IUserNamePasswordValidator
    {
        public bool IsValid(string userName, string password, out string userId)
        {
            userId = null;

            try
            {
                var ticket = new MSNTicket();

                var auth = new SingleSignOn(userName, password, "");
                auth.AddDefaultAuths();
                auth.Authenticate(ticket, false);

                userId = userName;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
