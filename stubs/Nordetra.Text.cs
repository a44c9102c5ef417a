// Stand-in for the outside Nordetra.Text library: the template engine that fills the mail and
// notification templates. A placeholder is a name in square brackets, [Name]; a name that the
// values don't hold is looked up as a localized string through the function the caller hands in,
// and is left empty when there is none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Nordetra.Text
{
	public enum DynamicTemplateFormat
	{
		Text = 0,
		Html = 1,
	}

	public class DynamicTemplate
	{
		private static readonly Regex placeholder = new Regex(@"\[([A-Za-z_][\w\-\.]*)\]");
		private readonly string _template;
		private readonly DynamicTemplateFormat _format;
		private readonly Func<dynamic, dynamic> _localize;

		public DynamicTemplate(object template) : this(Convert.ToString(template), DynamicTemplateFormat.Text, null) { }

		public DynamicTemplate(string template, DynamicTemplateFormat format, Func<dynamic, dynamic> localize)
		{
			_template = template ?? "";
			_format = format;
			_localize = localize;
		}

		public static implicit operator string(DynamicTemplate template) { return template == null ? null : template._template; }

		public override string ToString() { return _template; }

		/// <summary>
		/// Fills the placeholders. Values whose key passes <paramref name="shouldEncode"/> go through
		/// <paramref name="encode"/>; an HTML template encodes the other values unless <paramref name="isRaw"/> says
		/// they are markup already.
		/// </summary>
		public string ApplyTemplate(IDictionary<string, string> values, Func<string, string> encode = null, Func<string, bool> shouldEncode = null, Func<string, bool> isRaw = null)
		{
			return placeholder.Replace(_template, match =>
			{
				var key = match.Groups[1].Value;
				string value;
				if (values == null || !values.TryGetValue(key, out value))
				{
					return (_localize == null ? null : (string)_localize(key)) ?? "";
				}
				value = value ?? "";
				if (encode != null && shouldEncode != null && shouldEncode(key)) return encode(value);
				if (_format == DynamicTemplateFormat.Html && (isRaw == null || !isRaw(key))) return WebUtility.HtmlEncode(value);
				return value;
			});
		}
	}
}
