/*
 * Trims whitespace from a string, passing null through unchanged.
 */
using System;

namespace Pulse {
	internal static class StringExtensions {
		public static string SafeTrim( this string s ) {
			if ( s == null ) {
				return null;
			}

			return s.Trim();
		}
	}
}
