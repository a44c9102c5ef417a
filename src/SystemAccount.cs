using System;
using System.Data.SqlClient;
using Pulse.Data;

namespace Pulse
{
    /// <summary>
    /// Provides information about a system account.
    /// </summary>
    public class SystemAccount : Account
    {
        /// <summary>
        /// A null row maps to a null account instead of throwing.
        /// </summary>
        internal static SystemAccount CreateFrom(SystemRow row)
        {
            if (row == null) return null;

            return new SystemAccount(row.FeedId, row.AccountId, row.Disabled, row.Name, row.Description, row.CreatedUtc, row.RequireSigning);
        }

        /// <summary>
        /// Feed id, account id, disabled state and creation time go to the base Account; the rest
        /// are kept here.
        /// </summary>
        public SystemAccount( Guid feedId, Guid accountId, bool disabled, string name, string description, DateTime createdUtc, bool requireSigning )
            : base(feedId, accountId, disabled, createdUtc) {
            this.Name = name;
            this.Description = description;
            this.RequireSigning = requireSigning;
        }
        #region Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }

        public bool RequireSigning { get; set; }

        /// <summary>
        /// Gets the name of the account.
        /// </summary>
        /// <value>The name of the account.</value>
        public override string DisplayName {
            // For system accounts, the display name is simply the stored name.
            get { return this.Name; }
        }

        #endregion //Properties
    }
}
