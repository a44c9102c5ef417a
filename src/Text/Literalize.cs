using System;
using System.Text.RegularExpressions;

namespace Pulse.Text {
	/// <summary>
	/// Provides functionality for literalizing text;
	/// </summary>
	public static class Literalize {
		#region Fields

		// Regex to Match wildcard chars '%', '_', or '['.
		private static Regex _wildcardMatch = new Regex( @"[\%_\[]" );

		#endregion //Fields

		#region Methods

		/// <summary>
		/// Wraps each %, _ and [ in brackets so a LIKE pattern treats it as a literal; for example
		/// "50%_a" becomes "50[%][_]a".
		/// </summary>
		public static string Search( string text ) {
			return _wildcardMatch.Replace( text, "[$0]" );
		}

		#endregion //Methods
	}
}
