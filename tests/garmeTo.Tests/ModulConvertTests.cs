/*
 * Tests for the RTF/HTML converter. RTF with bold text, hex-escaped umlauts and a font table must
 * become HTML. HTML converted to RTF, with its braces escaped, must convert back to equivalent
 * HTML.
 */
using Xunit;

namespace garmeTo.Tests
{
    public class ModulConvertTests
    {
        [Fact]
        public void rtfToHtml_wandeltFormatierungUndUmlaute()
        {
            // \'fc and \'df are ANSI hex escapes for ü and ß, and \b ... \b0 switches bold on and
            // off.
            string html = ModulConvert.RtfToHtml(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs18 Hallo \b Welt\b0\par Gr\'fc\'dfe}");
            Assert.Contains("Hallo <strong>Welt</strong>", html);
            Assert.Contains("Grüße", html);
            Assert.Contains("font-family:&quot;Segoe UI&quot;", html);
        }

        [Fact]
        public void htmlToRtf_kommtUeberRtfToHtmlZurueck()
        {
            string rtf = ModulConvert.htmlToRtf("<p>Grüße <b>fett</b> &amp; {Klammer}</p><p>Zeile1<br>Zeile2</p>");
            Assert.StartsWith(@"{\rtf1", rtf);
            Assert.Contains(@"\{Klammer\}", rtf);   // RTF-Steuerzeichen maskiert
            string html = ModulConvert.RtfToHtml(rtf);
            Assert.Contains("Grüße <strong>fett</strong> &amp; {Klammer}", html);
            Assert.Contains("Zeile1<br>Zeile2", html);
        }
    }
}
