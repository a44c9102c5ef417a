/*
 * Base for user and system accounts built from data rows. CreateFrom picks the subtype from the
 * row's runtime type. Equality and hashing rest on Id alone, so separate instances for the same id
 * compare equal.
 */
using System;
using System.Data.SqlTypes;
using System.Security.Principal;
using MongoDB.Bson.Serialization.Attributes;
using Newtonsoft.Json;
using Pulse.Data;

namespace Pulse {
    public abstract class Account : IPulsePrincipal, IHasFeed, IEquatable<Account> {

        public Account(Guid feedId, Guid id, bool disabled, DateTime createdUtc) {

            FeedId = feedId;
            Id = id;
            Disabled = disabled;
            CreatedUtc = createdUtc;
        }

        /// <summary>
        /// Gets or sets the account's feed id.
        /// </summary>
        public Guid FeedId { get; set; }

        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// Gets the account's id.
        /// </summary>
        public Guid Id { get; private set; }

        public bool Disabled { get; private set; }

        /// <summary>
        /// Dispatches on the row's runtime type: a UserRow goes to UserAccount.CreateFrom and a
        /// SystemRow to SystemAccount.CreateFrom, while a null row yields null rather than an
        /// exception.
        /// </summary>
        internal static Account CreateFrom(object accountRow) {

            if (accountRow == null) {
                return null;
            }

            Account account;

            if (accountRow is UserRow) {

                UserRow userRow = (UserRow)accountRow;

                account = UserAccount.CreateFrom(userRow);
            }
            else if (accountRow is SystemRow) {

                SystemRow systemRow = (SystemRow)accountRow;

                account = SystemAccount.CreateFrom(systemRow);
            }
            else {
                // Any other row type is rejected, so a new account kind needs its own branch here.
                throw new NotSupportedException();
            }

            //
            // Return account.
            //
            return account;
        }

        public bool Equals(Account other) {

            if (object.ReferenceEquals(other, null)) {
                return false;
            }

            if (object.ReferenceEquals(this, other)) {
                return true;
            }

            // Two instances with the same Id are equal even if FeedId, Disabled or CreatedUtc
            // differ.
            return Id.Equals(other.Id);
        }

        public override int GetHashCode() {

            // Hashes on Id to stay consistent with Equals.
            return Id.GetHashCode();
        }

        /// <summary>
        /// The feed's name is whatever the subtype returns as DisplayName.
        /// </summary>
        string IHasFeed.Name {
            get { return DisplayName; }
        }

        public abstract string DisplayName { get; }
    } // End Account
}
