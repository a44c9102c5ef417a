/*
 * Turns a password into a fixed-length one-way string.
 */
using System;
using System.Security.Cryptography;

namespace Pulse
{
	public static class PasswordUtility
	{
		/// <summary>
		/// Derives 32 bytes with Rfc2898DeriveBytes (PBKDF2) over 10,000 iterations and returns
		/// them as Base64, which is always 44 characters.
		/// </summary>
		public static string OneWayEncrypt(string password)
		{
			var rfcP = new Rfc2898DeriveBytes(password, new byte[]{ 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 }, 10000);
			
			var pwArray = rfcP.GetBytes(32);
			return Convert.ToBase64String(pwArray);
		}
	}
}
