/*
 * Invitation view pairing an Account with an untyped Target object plus creation and acceptance
 * times; the constructor stores every value as passed, without checking Accepted against
 * AcceptedUtc.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Web;
using Pulse.Data;

namespace Pulse
{
	public class Invite
	{
		public Guid Id { get; set; }
		public Account Account { get; set; }
		public DateTime CreatedUtc { get; set; }
		public DateTime? AcceptedUtc { get; set; }
		public bool Accepted { get; set; }
		public object Target { get; set; }

		public Invite(Guid id, Account account, DateTime createdUtc, bool accepted, DateTime? acceptedUtc, object target)
		{
			this.Id = id;
			this.Account = account;
			this.CreatedUtc = createdUtc;
			this.Accepted = accepted;
			this.AcceptedUtc = acceptedUtc;
			this.Target = target;
		}
	}
}
