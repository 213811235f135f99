using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;

namespace garmeTo.Tests
{
    // Steht im Test für die äußeren Server, deren Adresse fest im Code steht (Herstellerportal, Update- und Lizenzserver,
    // Dienst der externen IP): WebRequest.Create liefert für ihre Adresse eine Anfrage, die ohne Netz mit der Antwort des Tests
    // antwortet. RegisterPrefix lässt sich nicht zurücknehmen: je Adresse einmal im Prozess, die Antwort setzt jeder Test neu.
    public class WebAbfang : IWebRequestCreate
    {
        private static readonly ConcurrentDictionary<string, WebAbfang> server = new ConcurrentDictionary<string, WebAbfang>();
        private HttpStatusCode status;   // 0: Server nicht erreichbar
        private byte[] inhalt;
        public Uri anfrage;              // die letzte Anfrage an den Server
        public Func<Uri, string, string> antwortJeAnfrage;   // wenn gesetzt: Text je Anfrage (Adresse, gesendeter Inhalt), null: nicht erreichbar

        public static WebAbfang antwortet(string adresse, HttpStatusCode status, string text = "")
        {
            var s = server.GetOrAdd(adresse, a => { var neu = new WebAbfang(); WebRequest.RegisterPrefix(a, neu); return neu; });
            s.status = status;
            s.inhalt = Encoding.UTF8.GetBytes(text);
            s.anfrage = null;
            s.antwortJeAnfrage = null;
            return s;
        }

        public WebRequest Create(Uri uri) => new Anfrage { server = this, uri = anfrage = uri };

        private class Anfrage : WebRequest
        {
            public WebAbfang server;
            public Uri uri;
            public override Uri RequestUri => uri;
            public override string Method { get; set; } = "GET";
            public override WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
            public override IWebProxy Proxy { get; set; }
            public override int Timeout { get; set; }
            public override long ContentLength { get; set; }
            private readonly MemoryStream gesendet = new MemoryStream();
            public override Stream GetRequestStream() => gesendet;

            public override WebResponse GetResponse()
            {
                string text = server.antwortJeAnfrage?.Invoke(uri, Encoding.UTF8.GetString(gesendet.ToArray()));
                if (server.status == 0 || (server.antwortJeAnfrage != null && text == null)) throw new WebException(uri.Host + " ist im Test nicht erreichbar: " + uri, WebExceptionStatus.NameResolutionFailure);
                var antwort = (Antwort)FormatterServices.GetUninitializedObject(typeof(Antwort));
                antwort.status = server.status;
                antwort.inhalt = text == null ? server.inhalt : Encoding.UTF8.GetBytes(text);
                antwort.uri = uri;
                if ((int)server.status >= 400)
                    throw new WebException($"The remote server returned an error: ({(int)server.status}) {server.status}.", null, WebExceptionStatus.ProtocolError, antwort);
                return antwort;
            }
        }

        // eine HttpWebResponse wie vom Server (der Code prüft z.B. auf 404); ohne Konstruktor angelegt, den öffentlichen sperrt net48
        private class Antwort : HttpWebResponse
        {
            public HttpStatusCode status;
            public byte[] inhalt;
            public Uri uri;
#pragma warning disable 618
            private Antwort() : base(null, new StreamingContext()) { }
#pragma warning restore 618
            public override HttpStatusCode StatusCode => status;
            public override string StatusDescription => status.ToString();
            public override long ContentLength => inhalt.Length;
            public override string ContentType => "text/plain; charset=utf-8";
            public override WebHeaderCollection Headers => new WebHeaderCollection();
            public override Uri ResponseUri => uri;
            public override Stream GetResponseStream() => new MemoryStream(inhalt);
            public override void Close() { }
        }
    }
}
