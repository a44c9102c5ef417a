/*
 * Data row for an email invitation, filled in one step by its constructor. Accepted and
 * AcceptedUtc are stored exactly as passed, so the row itself does not keep the flag and the
 * timestamp in agreement.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    public class InviteRow
    {
        public Guid Id { get; set; }
        public string EmailAddress { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime? AcceptedUtc { get; set; }
        public bool Accepted { get; set; }
        public Guid CreatedByAccountId { get; set; }
        public Guid UserId { get; set; }

        //Extra for Get Invites
        public object User { get; set; }
        /// <summary>
        /// Unlike CreatedByAccountId, the CreatedBy and User objects and their untyped values are
        /// not set by the constructor and stay null until assigned after construction.
        /// </summary>
        public object CreatedBy { get; set; }
        public string Key { get; set; }

        public InviteRow(Guid id, string emailAddress, DateTime createdUtc, DateTime? acceptedUtc,
            bool accepted, Guid createdByAccountId, Guid userId, string key)
        {
            this.Id = id;
            this.EmailAddress = emailAddress;
            this.CreatedUtc = createdUtc;
            this.AcceptedUtc = acceptedUtc;
            this.Accepted = accepted;
            this.CreatedByAccountId = createdByAccountId;
            this.UserId = userId;
            this.Key = key;
        }
    }
}
