/*
 * Runs the Pulse.Text helpers on fixed strings and compares the exact HTML or text they return. It
 * also round-trips serial-number info. Only the mention test starts a backend, because mentions
 * resolve against real accounts and pages, and it stops that backend in a finally block.
 */
using System;
using System.Collections.Generic;
using Nordetra.Licensing;
using Pulse.Text;
using Xunit;

namespace Pulse.Tests
{
    public class TextTests
    {
        [Fact]
        public void LinkifyAndHashifyTurnALinkAndATagIntoHtml()
        {
            var html = Linkify.Html("see www.example.org & #news today");

            Assert.Equal("see <a target='_blank' href='http://www.example.org'>www.example.org</a> &amp; #news today", html);
            Assert.Equal("<a class='hash'>news</a>", Hashify.Html("#news", tag => "<a class='hash'>" + tag + "</a>"));
            // The tag text is HTML-escaped before it reaches the formatter, so #<b> arrives as
            // &lt;b&gt;.
            Assert.Equal("<a>&lt;b&gt;</a>", Hashify.Html("#<b>", tag => "<a>" + tag + "</a>"));
        }

        [Fact]
        public void HighlightTokenizeLiteralizeStripAndParseWords()
        {
            // Only text outside tags is highlighted: "tea" inside the href is left as it is.
            Assert.Equal("<a href='http://tea.org'>a <b>tea</b></a>", Highlight.Html("<a href='http://tea.org'>a tea</a>", "tea", x => "<b>" + x + "</b>"));
            // A token with no entry in the dictionary, such as [Other], is kept verbatim.
            Assert.Equal("Hi Ann, [Other]", Tokenize.Text("Hi [Name], [Other]", new Dictionary<string, string> { { "Name", "Ann" } }));
            // Each % and _ is wrapped in brackets, so 50%_a becomes 50[%][_]a.
            Assert.Equal("50[%][_]a", Literalize.Search("50%_a"));
            Assert.Equal("bold text", HtmlRemoval.StripTagsCharArray("<b>bold</b> text"));
            // The link comes first, the question mark is dropped, the [pulse.person:ann] token
            // yields no word, and a-b@c&d stays whole.
            Assert.Equal(new[] { "www.example.org", "Lunch", "at", "noon", "a-b@c&d" }, new WordParser().Parse("Lunch at noon? www.example.org [pulse.person:ann] a-b@c&d"));
            // The newline becomes <br/> and < and > are escaped.
            Assert.Equal("a &lt;b&gt;<br/>c", Postify.Html("a <b>\nc", t => t, (k, o) => k));
        }

        [Fact]
        public void MentionsResolveAgainstAccountsAndPages()
        {
            TestBackend.Start();
            try
            {
                var ann = TestBackend.CreateUser("Ann", "Lee", "ann");
                var garden = TestBackend.CreatePage("Gardening", ann);
                TestBackend.SignIn(ann);
                // Postify hands the formatter either an Account or a Page, and the lambda prints
                // the display name or the page name.
                Func<string, object, string> format = (key, o) => "<m>" + (o is Account ? ((Account)o).DisplayName : ((Page)o).Name) + "</m>";

                var html = Postify.Html("@ann @nobody [pulse.page:" + garden.Id + "] #tulips", tag => "<h>" + tag + "</h>", format);
                // @nobody matches no account, so it stays plain text.
                Assert.Equal("<m>Ann Lee</m> @nobody <m>Gardening</m> <h>tulips</h>", html);
                // A person token holding an email address resolves to that account.
                Assert.Equal(ann.Id, TextMentionsParser.GetUserAccount("[pulse.person:ann@example.org]", Backend.Current.Accounts).Id);
                Assert.Null(TextMentionsParser.GetUserAccount("[pulse.person:" + Guid.NewGuid() + "]", Backend.Current.Accounts));
            }
            finally
            {
                // Stops the backend even when an assert fails, since later tests start their own.
                TestBackend.Stop();
            }
        }

        [Fact]
        public void SerialNumberInfoCarriesTheUserLimitForPulseOnly()
        {
            Assert.Equal(25, PulseSerialNumberInfo.FromInfoString(new PulseSerialNumberInfo(ProductId.Pulse, 25).ToInfoString()).MaxUsers);
            // With no user limit, MaxUsers reads back as null.
            Assert.Null(PulseSerialNumberInfo.FromInfoString(new PulseSerialNumberInfo(ProductId.Pulse, null).ToInfoString()).MaxUsers);
            // Info written for ProductId.None is refused on reading with a LicenseException.
            Assert.Throws<LicenseException>(() => PulseSerialNumberInfo.FromInfoString(new PulseSerialNumberInfo(ProductId.None, 25).ToInfoString()));
        }
    }
}
