// Stands in for the RTF/HTML converter library "MarkupConverter" (no registry here serves it), with only the two
// members that garmeTo's ModulConvert calls. RTF to HTML is handed on to the served package RtfPipe; HTML to RTF
// is a small converter of its own for the markup a rich text field holds (paragraphs, line breaks, bold, italic,
// underline, list items, entities); other tags are dropped and their text kept.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MarkupConverter
{
    public static class RtfToHtmlConverter
    {
        public static string ConvertRtfToHtml(string rtfText)
        {
            return RtfPipe.Rtf.ToHtml(rtfText, new RtfPipe.RtfHtmlSettings());
        }
    }

    public static class HtmlToRtfConverter
    {
        public static string ConvertHtmlToRtf(string htmlText)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0 ");
            foreach (Match m in Regex.Matches(htmlText ?? "", @"<(/?)(\w+)[^>]*>|<[^>]*>|[^<]+"))
            {
                if (!m.Groups[2].Success)
                {
                    if (!m.Value.StartsWith("<"))
                        Text(rtf, WebUtility.HtmlDecode(Regex.Replace(m.Value, @"\s+", " ")));
                    continue;
                }
                bool closing = m.Groups[1].Value == "/";
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "b": case "strong": rtf.Append(closing ? @"\b0 " : @"\b "); break;
                    case "i": case "em": rtf.Append(closing ? @"\i0 " : @"\i "); break;
                    case "u": rtf.Append(closing ? @"\ulnone " : @"\ul "); break;
                    case "br": rtf.Append(@"\line "); break;
                    case "li": rtf.Append(closing ? @"\par " : @"\bullet\tab "); break;
                    case "p": case "div": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                        if (closing) rtf.Append(@"\par "); break;
                }
            }
            return rtf.Append("}").ToString();
        }

        static void Text(StringBuilder rtf, string text)
        {
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                    rtf.Append('\\').Append(c);
                else if (c > 127)
                    rtf.Append(@"\u").Append((short)c).Append('?');
                else
                    rtf.Append(c);
            }
        }
    }
}
