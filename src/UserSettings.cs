/*
 * Holds per-user preferences mapped from a user row.
 */
namespace Pulse
{
    public class UserSettings
    {
        internal static UserSettings CreateFrom(Pulse.Data.UserRow row)
        {
            // A null AllowImpersonation yields no settings object at all, even when the row
            // carries a DefaultLanguage.
            if (row.AllowImpersonation == null)
                return null;

            return new UserSettings(row.AllowImpersonation.Value, row.DefaultLanguage);
        }

        public UserSettings(bool allowImpersonation, string defaultLanguage)
        {
            this.AllowImpersonation = allowImpersonation;
            this.DefaultLanguage = defaultLanguage;
        }
        public bool AllowImpersonation { get; set; }
        public string DefaultLanguage { get; set; }
    }
}
