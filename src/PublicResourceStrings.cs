namespace Pulse
{
    /// <summary>
    /// Provides access to resource strings contained in the Resources.Strings class.
    /// Any method here that returns a string is subject to localization.
    /// </summary>
    public class PublicResourceStrings
    {
        /// <summary>
        /// Returns a resource string based on culture info
        /// </summary>
        public static string GetString(string name, System.Globalization.CultureInfo cultureInfo = null)
        {
            // An explicit culture always wins. The current account's language is used only when no
            // culture is passed.
            if (cultureInfo == null)
            {
                // The system account is checked first because the casts below assume a UserAccount
                // and would throw InvalidCastException for any other account type.
                if (PulseContext.Current.SecurityContext.Account is SystemAccount)
                {
                    cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en");
                }
                else if (((UserAccount)PulseContext.Current.SecurityContext.Account).DefaultLanguage == null)
                {
                    cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en");
                }
                else
                {
                    // CreateSpecificCulture turns a neutral code into a specific culture. It
                    // throws if DefaultLanguage is not a recognised culture name.
                    cultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture(((UserAccount)PulseContext.Current.SecurityContext.Account).DefaultLanguage);
                }
            }
            // This uses Strings.ResourceManager, not the internal Resource class. It returns null
            // when the name is missing in both the chosen culture and the fallback resources.
            return Pulse.Resources.Strings.ResourceManager.GetString(name, cultureInfo);
        }
    }
}
