/*
 * Sends notification mail through SMTP, either at once or through a queue. QueueMailMessage saves
 * the message as a row and schedules a send task that carries the row id. SendQueuedMailMessage
 * later loads that row, sends it if SMTP is configured, and deletes it. Each send builds a fresh
 * SmtpClient from the current settings.
 */
using System;
using Pulse.Data;
using System.Net.Mail;
using System.Net;
using Pulse.IO;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;

namespace Pulse
	{
	public class MailStore
		{
		IDatabase _db;
		ISchedulingDatabase _schedDb;
		Scheduler _scheduler;
		SettingsStore _settingsStore;

		public MailStore(
			IDatabase db,
			ISchedulingDatabase schedDb,
			string queueConnectionString,
			IQueue queue,
			SettingsStore settingsStore
			)
			{
			this._db = db;
			this._schedDb = schedDb;
			// The scheduler exists only when a scheduling database is given, and QueueMailMessage
			// depends on it.
			if (this._schedDb != null)
				{
				this._scheduler = new Scheduler(_schedDb, queueConnectionString, PulseTaskInformation.Instance);
				}
			this._settingsStore = settingsStore;
			}
		public bool CanSendNotificationEmail 
			{
			get
				{
				Settings settings = this._settingsStore.GetSettings();
				// Mail can be sent only when an SMTP host is set and notification email settings
				// exist.
				return !string.IsNullOrWhiteSpace(settings.SmtpHost)
					&& settings.NotificationEmailConfig != null;
				}
			}

		public void QueueMailMessage(MailMessage message)
			{
			var mailMessageId = Guid.NewGuid();
			this._db.CreateMailMessage(MailMessageRow.FromMailMessage(mailMessageId, message));

			// The task carries the saved row's id under "MailMessageId", which is how the later
			// send finds the message. It is due at the current UTC time with a zero interval.
			var t = new Task(Guid.NewGuid(), "send mail message", (int)PulseTaskType.SendEmail, DateTime.UtcNow, TimeSpan.Zero, true);
			t.ExtensionIds.Add("MailMessageId", mailMessageId);
			this._scheduler.Schedule(t);
			}

		public void SendMailMessage(MailMessage message)
			{
			if (this.CanSendNotificationEmail)
				{
				Settings settings = this._settingsStore.GetSettings();

				SmtpClient client = getClient(settings);
				client.Send(message);
				}
			else
				throw new Exception("Cannot send mail.  Please ensure Smtp is properly configured.");
			}

		public void SendQueuedMailMessage(Guid mailMessageId, Task task)
			{
			Settings settings = this._settingsStore.GetSettings();
			MailMessageRow row = _db.GetMailMessage(mailMessageId);
			if (row != null)
				{
				if (CanSendNotificationEmail)
					{

					SmtpClient client = getClient(settings);
					client.Send(row.ToMailMessage());
					}
				// The row is deleted even when SMTP is not configured, so a queued message gets
				// one send attempt at most. A missing row does nothing.
				_db.DeleteMailMessage(mailMessageId);
				}
			}

		private SmtpClient getClient(Settings settings)
			{
			SmtpClient client = new SmtpClient(settings.SmtpHost, settings.SmtpPort);
				// A non-blank SMTP password means explicit credentials are used. Otherwise the
				// client falls back to default credentials.
				if (!string.IsNullOrWhiteSpace(settings.SmtpPassword))
					{
					client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
					}
				else
					{
					client.UseDefaultCredentials = true;
					}
				client.EnableSsl = settings.SmtpEnableSsl;
			return client;
			}
		}
	}
