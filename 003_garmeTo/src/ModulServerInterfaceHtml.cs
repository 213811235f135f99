/*
 * Serves web-app files from the WebAppOrdner folder under the install path, or under the command
 * line's developerFolder option in debug mode. Both providers join the requested name to that
 * folder and pass folder and path to ClassAPI.checkPfadInOrdner before touching the file. They
 * answer a missing file with a ClassHttpException carrying 404. setMimeType and doSetMimeType
 * write headers onto the current WCF WebOperationContext response, so they work only inside a
 * running web operation.
 */
using System;
using System.Web;
using System.ServiceModel.Web;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.ServiceModel;

namespace garmeTo {
    public static class ModulServerInterfaceHtml {
        //Ordner für Web-App-Zugriff:
        public const string WebAppOrdner = "aBWebApp";

        //eine Datei ausliefern:
        public static byte[] doProvideFile(string datei, bool isDebug) {

			// The name is joined with a backslash, so it is taken relative to the folder; the path
			// check runs before the existence test and the load.
			datei = getWebTouchOrdner(isDebug) + @"\" + datei;
			ClassAPI.checkPfadInOrdner(getWebTouchOrdner(isDebug), datei);

            //Datei gar nicht vorhanden?
            if (!ModulDatei.existDatei(datei)) {
                // The message shows only the file's last backslash segment, not the folder.
                throw new ClassHttpException("Datei '" + ModulDatei.getName(datei, @"\") + "' nicht gefunden!", HttpStatusCode.NotFound);
            }

            //Datei ausliefern:
            return ModulDatei.loadBytes(datei);
        }

        //eine Datei als Stream ausliefern:
        public static System.IO.Stream doProvideFileStream(string datei, bool isDebug) {

			// Same path handling as doProvideFile. The caller owns the returned stream and must
			// dispose it; FileShare.Read lets other readers open the file meanwhile but blocks
			// writers.
			datei = getWebTouchOrdner(isDebug) + @"\" + datei;
			ClassAPI.checkPfadInOrdner(getWebTouchOrdner(isDebug), datei);

			//Datei gar nicht vorhanden?
			if (!ModulDatei.existDatei(datei)) {
                throw new ClassHttpException("Datei '" + ModulDatei.getName(datei, @"\") + "' nicht gefunden!", HttpStatusCode.NotFound);
            }

            //Datei ausliefern:
            return new System.IO.FileStream(datei, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        }

        public static string getWebTouchOrdner(bool isDebug) {
            string rootPfad;
            if (isDebug) {
                // Each call rereads the command line, so every provider call resolves the folder
                // twice.
                rootPfad=ModulString.getOption(ModulSystem.getCmdLine(), "developerFolder");
            } else {
                rootPfad=ModulSystem.InstallPfad();
            }
            return System.IO.Path.Combine(rootPfad, WebAppOrdner);
        }

        //setzt den Mime-Type für die letzte Datei:
        public static void setMimeType(string datei, long len) {
            //Den Dateinamen bestimmen, den wir eventuell mitsenden:
            if (string.IsNullOrWhiteSpace(datei)) {
                // A blank name is replaced so the attachment header still carries a filename.
                datei="File";
            }
            datei=ModulDatei.getName(datei, @"\").Trim();
            string endung=ModulDatei.getExtension(datei);

            //alles außer HTML als Anhang senden:
            if (endung!="html" && endung!="htm") {
                // For example "docs\report.pdf" yields attachment;filename="report.pdf" and the
                // browser saves it, while .html and .htm files get no header and display inline.
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-disposition", "attachment;filename=\"" + datei + "\"");
            }

            //Übertragungslänge:
            WebOperationContext.Current.OutgoingResponse.ContentLength=len;

            //MIME-Type bestimmen:
            doSetMimeType(endung);
        }

        //setzt den Mime-Typ:
        public static void doSetMimeType(string endung) {
            //MIME-Type:
            switch (endung) {
                // Extensions not listed, including an empty one, leave ContentType as it was.
                case "mp3":
                    WebOperationContext.Current.OutgoingResponse.ContentType="audio/mpeg";
                    break;
                case "htm":
                case "html":
                    WebOperationContext.Current.OutgoingResponse.ContentType="text/html";
                    break;
                case "css":
                    WebOperationContext.Current.OutgoingResponse.ContentType="text/css";
                    break;
                case "rtf":
                    WebOperationContext.Current.OutgoingResponse.ContentType="text/rtf";
                    break;
                case "txt":
                    WebOperationContext.Current.OutgoingResponse.ContentType="text/plain";
                    break;
                case "png":
                    WebOperationContext.Current.OutgoingResponse.ContentType="image/png";
                    break;
                case "ico":
                    WebOperationContext.Current.OutgoingResponse.ContentType="image/x-icon";
                    break;
                case "jpg":
                case "jpe":
                case "jpeg":
                    WebOperationContext.Current.OutgoingResponse.ContentType="image/jpeg";
                    break;
                case "tif":
                case "tiff":
                    WebOperationContext.Current.OutgoingResponse.ContentType="image/tiff";
                    break;
                case "pdf":
                    WebOperationContext.Current.OutgoingResponse.ContentType="application/pdf";
                    break;
                case "doc":
                case "docx":
                case "docm":
                    // All three Word extensions share one type, as do the three Excel ones below.
                    WebOperationContext.Current.OutgoingResponse.ContentType="application/msword";
                    break;
                case "xls":
                case "xlsx":
                case "xlsm":
                    WebOperationContext.Current.OutgoingResponse.ContentType="application/msexcel";
                    break;
                case "js":
                    WebOperationContext.Current.OutgoingResponse.ContentType="application/x-javascript";
                    break;
                case "eml":
                    WebOperationContext.Current.OutgoingResponse.ContentType="message/rfc822";
                    break;
            }
        }
    }
}
