/*
 * Stores one mail message as flat fields so it can be saved and rebuilt later. FromMailMessage
 * takes a message with exactly one To address and at most one Reply-To, and keeps only selected
 * headers. Headers go to text as "key:value" lines and are parsed back from that form.
 * ToMailMessage rebuilds a MailMessage and restores Reply-To as a reply address, not a raw header.
 */
using System;
using System.Net.Mail;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace Pulse.Data
{
	public class MailMessageRow
		{
		public MailMessageRow()
			{
			
			}

		public MailMessageRow(Guid id, bool isBodyHtml, string fromAddress, string fromDisplay, string toAddress, string toDisplay, string extraHeaders, string subject, string body)
			:
			this(id, isBodyHtml, fromAddress, fromDisplay, toAddress, toDisplay, deserializeExtraHeaders(extraHeaders), subject, body)
				{
				}

		public MailMessageRow(Guid id, bool isBodyHtml, string fromAddress, string fromDisplay, string toAddress, string toDisplay, NameValueCollection extraHeaders, string subject, string body)
			{
			Id = id;
			IsBodyHtml = isBodyHtml;
			FromAddress = fromAddress;
			FromDisplay = fromDisplay;
			ToAddress = toAddress;
			ToDisplay = toDisplay;
			ExtraHeaders = extraHeaders;
			Subject = subject;
			Body = body;
			}

		public Guid Id { get; set; }
		public bool IsBodyHtml { get; set; }
		public string FromAddress { get; set; }
		public string FromDisplay { get; set; }
		public string ToAddress { get; set; }
		public string ToDisplay { get; set; }
		public NameValueCollection ExtraHeaders { get; set; }

		/// <summary>
		/// Only lines that split on ':' into exactly two non-blank parts are kept, trimmed. For
		/// example, "X-Auto-Response-Suppress: All" gives the key/value pair, while a line whose
		/// value contains another colon is skipped.
		/// </summary>
		private static NameValueCollection deserializeExtraHeaders(string extraHeaders)
			{
			var reader = new StringReader(extraHeaders);
			var collection = new NameValueCollection();

			string line;
			while((line = reader.ReadLine()) != null)
				{
				var split = line.Split(':');
				if (split.Length == 2
					&& !string.IsNullOrWhiteSpace(split[0])
					&& !string.IsNullOrWhiteSpace(split[1]))
					{
					collection[split[0].Trim()] = split[1].Trim();
					}
				}
			return collection;
			}

		public string ExtraHeadersText
			{
			get
				{
				return serializeExtraHeaders();
				}
			}

		/// <summary>
		/// Writes each header as "key:value" plus a line break, the form deserializeExtraHeaders
		/// reads back.
		/// </summary>
		private string serializeExtraHeaders()
			{
			var sb = new StringBuilder();
			foreach (string key in ExtraHeaders.AllKeys)
				{
				sb.AppendFormat("{0}:{1}", key, ExtraHeaders[key]);
				sb.AppendLine();
				}
			return sb.ToString();
			}
		public string Subject { get; set; }
		public string Body { get; set; }

		public MailMessage ToMailMessage()
			{
			var message = new MailMessage(new MailAddress(this.FromAddress, this.FromDisplay), new MailAddress(this.ToAddress, this.ToDisplay));
			message.IsBodyHtml = this.IsBodyHtml;
			message.Subject = this.Subject;
			message.Body = this.Body;
			foreach(string key in ExtraHeaders.AllKeys)
				{
				// A stored Reply-To entry goes into ReplyToList, and every other key is set as a
				// header.
				if(key == ReplyToHeader)
					{
					message.ReplyToList.Add(ExtraHeaders[ReplyToHeader]);
					}
				else
					{
					message.Headers[key] = ExtraHeaders[key];
					}
				}
			return message;
			}
		static string ReplyToHeader = "Reply-To";

		/// <summary>
		/// A message with more than one To address throws. With none, First throws
		/// InvalidOperationException.
		/// </summary>
		public static MailMessageRow FromMailMessage(Guid Id, MailMessage message)
			{
			var from = message.From;
			if (message.To.Count > 1)
				{
				throw new Exception("Cannot save a MailMessage with more than one To address to the database.");
				}
			var to = message.To.First();
			return new MailMessageRow(Id, message.IsBodyHtml, from.Address, from.DisplayName, to.Address, to.DisplayName, getExtraHeaders(message), message.Subject, message.Body);
			}

		/// <summary>
		/// Of the ordinary headers, only X-Auto-Response-Suppress is kept. A single Reply-To
		/// address is stored as text under ReplyToHeader, and more than one throws.
		/// </summary>
		private static NameValueCollection getExtraHeaders(MailMessage message)
			{
			var headersToPersist = new string[] { "X-Auto-Response-Suppress" };
			var headers = new NameValueCollection();
			foreach (var h in headersToPersist)
				{
				if (message.Headers[h] != null)
					{
					headers[h] = message.Headers[h];
					}
				}

			if (message.ReplyToList.Count > 1)
				{
				throw new Exception("Cannot save a MailMessage with more than one ReplyTo address to the database.");
				}
			if (message.ReplyToList.Count == 1)
				{
				headers[ReplyToHeader] = message.ReplyToList.First().ToString();
				}
			return headers;
			}
		}
	}
