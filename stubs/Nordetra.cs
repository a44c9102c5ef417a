// Stand-in for the outside Nordetra core library: the option parser this project calls.
using System.Collections.Generic;
using System.Text;

namespace Nordetra
{
	public static class OptionsParser
	{
		/// <summary>Splits text at white space; a "quoted phrase" stays one argument, without its quotes.</summary>
		public static IEnumerable<string> ParseQuotedArgumentList(string text)
		{
			var current = new StringBuilder();
			bool quoted = false, any = false;
			foreach (char c in text ?? "")
			{
				if (c == '"') { quoted = !quoted; any = true; }
				else if (char.IsWhiteSpace(c) && !quoted)
				{
					if (any) yield return current.ToString();
					current.Clear();
					any = false;
				}
				else { current.Append(c); any = true; }
			}
			if (any) yield return current.ToString();
		}
	}
}
