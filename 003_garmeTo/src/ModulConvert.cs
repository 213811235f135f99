using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using MarkupConverter;

namespace garmeTo
{
    public static class ModulConvert
    {
        #region //Umwandlung HTML

        /// <summary>
        /// Macht HTML-Code sicher für die Ausgabe im Webbrowser
        /// </summary>
        public static string spezielleZeichenHTMLKodieren(string htmlText)
        {
            // Only runs of characters above 0xFF are HTML-encoded; ASCII and Latin-1 characters,
            // markup included, pass unchanged.
            return Regex.Replace(htmlText, "[^\\x00-\\xFF]+", delegate (Match m)
            {
                return HttpUtility.HtmlEncode(m.Value);
            });
        }

        #endregion

        #region //Umwandlung RTF

        /// <summary>
        /// Holds input, output and any exception so the work can run on another thread and the
        /// error be rethrown on the caller.
        /// </summary>
        public class ClassRtfHtmlKonverter
        {
            public string actRtf;
            public string actHtml;
            public string actText;
            public Exception exception = null;

            public void rtfToHtml()
            {
                try
                {
                    actHtml = RtfToHtmlConverter.ConvertRtfToHtml(actRtf);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }

            public void htmlToRtf()
            {
                try
                {
                    actRtf = HtmlToRtfConverter.ConvertHtmlToRtf(actHtml);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }
        }
        public static string RtfToHtml(string rtfText)
        {
            ClassRtfHtmlKonverter konverter = new ClassRtfHtmlKonverter();
            konverter.actRtf = rtfText;
            // The converter is run on an STA thread, so from any other apartment a separate STA
            // thread is started and waited for.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Thread thr = new Thread(new ThreadStart(konverter.rtfToHtml));
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
                thr.Join();
                thr.Abort();
            }
            else
                konverter.rtfToHtml();

            // Rethrowing here resets the original stack trace.
            if ((konverter.exception != null))
                throw konverter.exception;

            return konverter.actHtml;
        }

        public static string htmlToRtf(string htmlText)
        {
            ClassRtfHtmlKonverter konverter = new ClassRtfHtmlKonverter();
            konverter.actHtml = htmlText;
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Thread thr = new Thread(new ThreadStart(konverter.htmlToRtf));
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
                thr.Join();
                thr.Abort();
            }
            else
                konverter.htmlToRtf();

            if ((konverter.exception != null))
                throw konverter.exception;

            return konverter.actRtf;
        }
        #endregion
    }
}
