/*
 * Runs a small SMTP receiver for tests on a free loopback port. The constructor starts the
 * listener and a background thread that handles one connection at a time. That thread greets with
 * 220 and answers 250 to every command except DATA and QUIT. It stores each message's lines up to
 * the lone dot in mails. einstellen points the service's SMTP preferences at this port, and
 * warteAufMail polls mails under the same lock the thread uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace garmeTo.Tests
{
    // Ein SMTP-Empfänger auf 127.0.0.1 für die Tests: nimmt jede Mail an und legt ihren Text (Kopf und Inhalt) in mails ab.
    public class SmtpEmpfaenger : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> mails = new List<string>();
        /// <summary>
        /// Valid only after Start, when the OS has assigned the real port in place of 0.
        /// </summary>
        public int port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public SmtpEmpfaenger()
        {
            listener.Start();
            new Thread(annehmen) { IsBackground = true }.Start();
        }

        // stellt die SMTP-Einstellungen des Service auf diesen Empfänger
        public void einstellen(ClassServiceEinstellungen einstellungen)
        {
            einstellungen.setPreference("email_smtpserver", "127.0.0.1");
            einstellungen.setPreference("email_smtpport", port);
            einstellungen.setPreference("email_smtpssl", false);
            einstellungen.setPreference("email_absender", "service@service.example");
            einstellungen.setPreference("email_systemabsender", "service@service.example");
        }

        // wartet bis zu 10 Sekunden auf die n-te Mail
        public string warteAufMail(int anzahl = 1)
        {
            // For example, with anzahl 2 it returns mails[1] as soon as at least two mails have
            // arrived.
            for (int i = 0; i < 100; i++)
            {
                // The lock is needed because the receiving thread adds to the list at the same
                // time.
                lock (mails) { if (mails.Count >= anzahl) return mails[anzahl - 1]; }
                Thread.Sleep(100);
            }
            throw new TimeoutException("keine Mail empfangen");
        }

        private void annehmen()
        {
            try
            {
                while (true)
                {
                    // The next connection is only accepted after this one ends with QUIT or is
                    // closed by the client.
                    using (var verbindung = listener.AcceptTcpClient())
                    {
                        var stream = verbindung.GetStream();
                        var leser = new StreamReader(stream, Encoding.UTF8);
                        // Replies use CRLF, as SMTP needs, and AutoFlush sends each one at once.
                        var schreiber = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        schreiber.WriteLine("220 localhost");
                        string zeile;
                        while ((zeile = leser.ReadLine()) != null)
                        {
                            // Only the first word counts, without regard to case: "mail
                            // FROM:<a@b>" becomes MAIL and gets 250.
                            string befehl = zeile.Split(' ')[0].ToUpperInvariant();
                            if (befehl == "DATA")
                            {
                                schreiber.WriteLine("354 weiter");
                                var text = new StringBuilder();
                                // If the client disconnects during DATA, ReadLine returns null and
                                // the text read so far is still stored.
                                while ((zeile = leser.ReadLine()) != null && zeile != ".")
                                    text.AppendLine(zeile);
                                lock (mails) { mails.Add(text.ToString()); }
                                schreiber.WriteLine("250 ok");
                            }
                            else if (befehl == "QUIT")
                            {
                                schreiber.WriteLine("221 tschüss");
                                break;
                            }
                            else
                                schreiber.WriteLine("250 ok");
                        }
                    }
                }
            }
            catch (Exception) { }   // beendet mit Dispose
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the receiving thread
        /// through the empty catch.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
