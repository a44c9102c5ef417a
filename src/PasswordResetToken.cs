/*
 * Carries a user name and a timestamp for a password reset, turns them into a ticket string
 * through SettingsStore.Hash and rebuilds them from that string through SettingsStore.Unhash.
 */
using System;

namespace Pulse
{
	public class PasswordResetToken
	{		
		
		public string UserName {get; private set;}
		
		public DateTime Timestamp {get; private set;}
		
		/// <summary>
		/// A token stamped 12:00 becomes expired once UTC time passes 13:00, so the timestamp must
		/// be in UTC.
		/// </summary>
		public bool Expired {get { return Timestamp.AddHours(1) < DateTime.UtcNow;}}

		internal PasswordResetToken(string userName, DateTime timestsamp)
		{			
			UserName = userName;
			Timestamp = timestsamp;
		}
		
		public string GetTicket(Settings settings)
		{
			// The timestamp is written with the current culture's default format; CreateFromTicket
			// parses it back the same way, so both must run under the same culture.
			return SettingsStore.Hash(settings, UserName + '|' + Timestamp);
		}
		
		public static PasswordResetToken CreateFromTicket(string encrypted, Settings settings)
		{
			var decrypted = SettingsStore.Unhash(settings, encrypted);
			// Splits at the last '|', so a user name that itself contains '|' stays whole.
			var userName = decrypted.Substring(0, decrypted.LastIndexOf('|'));
			var timestamp = decrypted.Substring(decrypted.LastIndexOf('|') + 1);
			var time = Convert.ToDateTime(timestamp);
			return new PasswordResetToken(userName, time);
		}
	}
}
