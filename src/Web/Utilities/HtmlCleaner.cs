using System;
using System.Linq;
using HtmlAgilityPack;

namespace Pulse.Web.Utilities
{
    /// <summary>
    /// Makes posted HTML safe to show: scripts, embedded objects, event handlers and script links
    /// are removed; the rest of the markup stays.
    /// </summary>
    public class HtmlCleaner
    {
        private static readonly string[] removedElements = { "script", "style", "iframe", "frame", "frameset", "object", "embed", "applet", "meta", "link", "base", "form" };

        public static string Clean(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;

            var document = new HtmlDocument();
            document.LoadHtml(html);

            foreach (var node in document.DocumentNode.Descendants().Where(n => removedElements.Contains(n.Name.ToLowerInvariant())).ToList())
                node.Remove();

            foreach (var node in document.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element))
                foreach (var attribute in node.Attributes.ToList())
                {
                    var value = (attribute.Value ?? "").Trim();
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                        || value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                        || value.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
                        attribute.Remove();
                }

            return document.DocumentNode.OuterHtml;
        }
    }
}
