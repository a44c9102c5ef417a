/*
 * Holds one user's profile: feed, ids, names, contact details, job title, location, department,
 * disabled state, creation time, default language and an optional impersonation setting. The
 * constructor copies each argument into its property.
 */
using System;

namespace Pulse.Data {

    public class UserRow {

        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public Guid AccountId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Cell { get; set; }
        public string Title { get; set; }
        public string Location { get; set; }
        public string EmailAddress { get; set; }
        public string Department { get; set; }
        public bool Disabled { get; set; }
        /// <summary>
        /// Nullable, so it has three states: true, false, and null when the constructor argument is
        /// omitted, which is not the same as false.
        /// </summary>
        public bool? AllowImpersonation { get; set; }
        public string DefaultLanguage { get; set; }
        
        /// <summary>
        /// Most parameters are adjacent strings in an order that differs from the properties, with
        /// title before phone for instance, so a misplaced argument compiles and lands in the wrong
        /// field.
        /// </summary>
        public UserRow(Guid feedId, Guid id, Guid accountId, string firstName, string lastName, string title,
            string phone, string cell, string location, string emailAddress, string department, bool disabled, DateTime createdUtc, string defaultLanguage,
            bool? allowImpersonation = null) {
            FeedId = feedId;
            Id = id;
            AccountId = accountId;
            FirstName = firstName;
            LastName = lastName;
            Title = title;
            Phone = phone;
            Cell = cell;
            Location = location;
            EmailAddress = emailAddress;
            Department = department;
            Disabled = disabled;
            AllowImpersonation = allowImpersonation;
            DefaultLanguage = defaultLanguage;
            CreatedUtc = createdUtc;
        }
    }
}
