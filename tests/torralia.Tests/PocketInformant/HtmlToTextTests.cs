using torralia.core.Utility;
using Xunit;

namespace torralia.Tests.PocketInformant
{
    // Pocket Informant notes may be HTML: Outlook gets their text, or RTF built from it and read back.
    public class HtmlToTextTests
    {
        [Fact]
        public void HtmlNotesBecomeTextAndSurviveTheRtfRoundTrip()
        {
            const string html = "<div>flour,\n water</div><div>salt &amp; <b>yeast</b></div>caf\u00e9<br>{1} \\ 2";
            Assert.True(HtmlToText.isHtml(html));
            Assert.False(HtmlToText.isHtml("3 < 4 and 5 > 2"));
            Assert.Equal("flour, water\r\nsalt & yeast\r\ncaf\u00e9\r\n{1} \\ 2", new HtmlToText().ConvertHtml(html));
            Assert.Equal("plain\ntext", new HtmlToText().ConvertHtml("plain\ntext"));

            object rtf = HtmlToText.convertHtmltoRtf(null, html, true, false);
            Assert.Equal("flour, water<br>salt &amp; yeast<br>caf&#233;<br>{1} \\ 2", HtmlToText.convertRtfToHtml(null, rtf));
        }
    }
}
