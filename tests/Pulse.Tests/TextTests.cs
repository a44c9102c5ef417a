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
            Assert.Equal("<a>&lt;b&gt;</a>", Hashify.Html("#<b>", tag => "<a>" + tag + "</a>"));
        }
    }
}
