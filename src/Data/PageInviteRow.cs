/*
 * Data row for an invitation of an Account to a page, set entirely by its constructor. The
 * constructor takes accountId before pageId, the reverse of the property order, so positional
 * callers must follow that order.
 */
using System;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Pulse.Data
{
    public class PageInviteRow
    {
        public Guid Id { get; set; }
        public Guid PageId { get; set; }
        public Guid AccountId { get; set; }
        public Guid CreatedByAccountId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool Accepted { get; set; }
        public DateTime? AcceptedUtc { get; set; }

        public PageInviteRow(Guid id, Guid accountId, Guid pageId, Guid createdByAccountId, DateTime createdUtc, bool accepted, DateTime? acceptedUtc)
        {
            this.Id = id;
            this.AccountId = accountId;
            this.PageId = pageId;
            this.CreatedByAccountId = createdByAccountId;
            this.CreatedUtc = createdUtc;
            this.Accepted = accepted;
            this.AcceptedUtc = acceptedUtc;
        }
    }
}
