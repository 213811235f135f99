/*
 * Static helpers for the service: opening a help page through the system's default handler,
 * mailing system notifications with the configured SMTP settings, and wrapping text in a small
 * HTML page returned as a response stream. The short overload of systemNachrichtSenden reads its
 * settings from actService, which has to be assigned first.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Cache;
using System.ServiceModel.Channels;
using System.Windows;
using Certes;
using Newtonsoft.Json;

#endregion

namespace garmeTo
{
    public static class ModulServiceEx
    {
        public static ClassService actService;

        /// <summary>
        /// A null or empty topic throws before any process starts; the topic is escaped so it can
        /// be placed in the query string.
        /// </summary>
        public static void openHilfe(string idThema)
        {
            if (string.IsNullOrEmpty(idThema))
                throw new ArgumentNullException("idThema");

            Process.Start("https://docs.example/documentation?&IDPage=" + Uri.EscapeDataString(idThema));
        }

        public static void systemNachrichtSenden(string nachricht, string betreff, bool? erfolgsmeldung = null,
            string[] anhänge = null)
        {
            systemNachrichtSenden(actService.actSystemPreferences, nachricht, betreff, erfolgsmeldung, anhänge);
        }

        /// <summary>
        /// Nothing is sent when no system recipient is set. The mail uses the normal SMTP settings
        /// but with the system sender as From. For example, erfolgsmeldung false turns the subject
        /// Backup into [FEHLER] Backup, and null leaves it unchanged. Any failure, including a bad
        /// cast, is rethrown wrapped, with the original message appended and kept as the inner
        /// exception.
        /// </summary>
        public static void systemNachrichtSenden(ClassServiceEinstellungen serviceSettings, string nachricht,
            string betreff, bool? erfolgsmeldung = null, string[] anhänge = null)
        {
            try
            {
                var empfänger = (string)serviceSettings.getPreference("email_systemempfaenger");
                var absender = (string)serviceSettings.getPreference("email_systemabsender");
                if (string.IsNullOrEmpty(empfänger)) return;

                var ms = serviceSettings.getEMailEinstellungen();
                ms.actEMailAbsender = absender;

                if (erfolgsmeldung.HasValue)
                {
                    if (erfolgsmeldung.Value)
                        betreff = "[ERFOLGREICH] " + betreff;
                    else
                        betreff = "[FEHLER] " + betreff;
                }

                ModulEMail.sendMail(ms, empfänger, "", "", betreff, "", nachricht, anhänge, ModulEMail.DefaultSendTimeoutMilliseconds);
            }
            catch (Exception ex)
            {
                throw new Exception("Eine Systemnachricht konnte nicht versandt werden. Prüfen Sie die SMTP-Einstellungen.\r\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the content type on the current WCF web operation, so it has to run inside one; the
        /// text is placed into the page as given.
        /// </summary>
        public static Stream textToHTMLStream(string text)
        {
            var ds = ModulString.stringToStream(
                "<!DOCTYPE html><html><head><meta charset='utf-8' /><title></title></head><body><div style='margin:16px;font-weight:bold;font-size:small'>" +
                text + "</div></body></html>");
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "text/html";
            return ds;
        }
    }
}
