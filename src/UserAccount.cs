/*
 * Represents a person's account with display helpers and a field-by-field comparison against an
 * external UserInfo record. It is built from a database row or directly. CreateFrom passes the
 * row's values through the constructor, which hands the ids, the disabled flag and the creation
 * time to the base Account and keeps the profile strings. Neither path sets Settings, so it stays
 * null until assigned.
 */
using System;

namespace Pulse
{
    public class UserAccount : Account
    {
        internal static UserAccount CreateFrom(Pulse.Data.UserRow row)
        {
            return new UserAccount(
                row.FeedId,
                row.AccountId,
                row.Disabled,
                row.FirstName,
                row.LastName,
                row.Title,
                row.Phone,
                row.Cell,
                row.Location,
                row.EmailAddress,
                row.Department,
                row.DefaultLanguage,
                row.CreatedUtc);
        }

        public UserAccount(
            Guid feedId,
            Guid accountId, 
            bool disabled, 
            string firstName, 
            string lastName, 
            string title, 
            string phone, 
            string cell, 
            string location, 
            string emailAddress, 
            string department,
            string defaultLanguage,
            DateTime createdUtc)
                : base(feedId, accountId, disabled, createdUtc)
        {
            // set primitive properties
            this.FirstName = firstName;
            this.LastName = lastName;
            this.Title = title;
            this.Phone = phone;
            this.Cell = cell;
            this.Location = location;
            this.EmailAddress = emailAddress;
            this.Department = department;
            this.DefaultLanguage = defaultLanguage;
        }

        public override string DisplayName
        {
            get
            {
                // Uses the names when either is non-empty, adding a space and LastName only when
                // LastName has visible characters; for example, "Ana" and " " give "Ana". When
                // both names are empty it falls back to EmailAddress, which may itself be null.
                if (!string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastName))
                    return this.FirstName + (string.IsNullOrWhiteSpace(LastName) ? String.Empty : " " + this.LastName);
                else
                    return EmailAddress;
            }
        }

        public string SipAddress {
            get
            {
                // Prefixes the email with the sip: scheme. Returns null when there is no email.
                if (!string.IsNullOrEmpty(this.EmailAddress))
                    return "sip:" + this.EmailAddress;

                return null;
            }
        }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Title { get; set; }

        public string Phone { get; set; }

        public string Cell { get; set; }
        
        public string Location { get; set; }

        public string EmailAddress { get; set; }

        public string Department { get; set; }

        public UserSettings Settings { get; set; }

        public string DefaultLanguage { get; set; }

        public bool IsAnonymous
        {
            // Id comes from the base Account. The account is anonymous only when Id equals the
            // reserved anonymous account id.
            get { return this.Id == Pulse.Data.DatabaseConstants.AccountIds.Anonymous; }
        }

        /// <summary>
        /// Overloads rather than overrides object.Equals. Returns true only when all eight profile
        /// fields match under ordinal, case-sensitive comparison. DefaultLanguage, Disabled and ids
        /// are not compared.
        /// </summary>
        public bool Equals(Nordetra.Identity.Synchronization.UserInfo externalUser)
        {
            // Compare first name with the given name, falling back to the display name, then the user name
            if ((this.FirstName ?? string.Empty) != (!string.IsNullOrWhiteSpace(externalUser.GivenName) ? externalUser.GivenName :
                !string.IsNullOrWhiteSpace(externalUser.DisplayName) ? externalUser.DisplayName :
                externalUser.UserName))
                return false;

            // Null on either side counts as empty, so null and "" compare equal here.
            if ((this.LastName ?? string.Empty) != (externalUser.SurName ?? string.Empty))
                return false;

            if ((this.Title ?? string.Empty) != (externalUser.Title ?? string.Empty))
                return false;

            if ((this.Phone ?? string.Empty) != (externalUser.Phone ?? string.Empty))
                return false;

            if ((this.Cell ?? string.Empty) != (externalUser.CellPhone ?? string.Empty))
                return false;

            if ((this.Location ?? string.Empty) != (externalUser.Location ?? string.Empty))
                return false;

            if ((this.EmailAddress ?? string.Empty) != (externalUser.EmailAddress ?? string.Empty))
                return false;

            if ((this.Department ?? string.Empty) != (externalUser.Department ?? string.Empty))
                return false;

            return true;
        }
    }
}
