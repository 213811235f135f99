/*
 * Serves as the base of the web API services. It serves icons and static files through
 * provideFileAPI, handles logout and HTML templates, and provides beginProc, which ClassApiAdmin
 * calls at the start of each session-bound operation to look up and initialise the session.
 * baseRelPath, set by subclasses, is stripped from request paths before files are served, and any
 * path that still starts with the admin base path is refused.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Image = System.Drawing.Image;

namespace garmeTo
{
  [ServiceBehavior(UseSynchronizationContext = false)]
  public class ClassApiBasis : InterfaceApiBasis
  {
    /// <summary>
    /// This is the URL prefix without slashes that provideFile removes; null or empty means there
    /// is no prefix.
    /// </summary>
    protected string baseRelPath;

    public Stream getIcon(string icon)
    {
      try
      {
        // Turns the URL-style icon name into a backslash path with .png appended; for example,
        // flags/de becomes flags\de.png.
        return ModulServiceEx.actService.provideFileAPI(icon.Replace("/", "\\") + ".png");
      }
      catch (Exception e)
      {
        ModulService.setErrorResponse(e);
        // Unlike provideFile, this also returns the error as the stream body.
        return ModulService.getErrorMessageStream(e);
      }
    }
    
    public Stream provideFile()
    {
      try
      {
        var uri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri;
        var fileRequest = uri.AbsolutePath;
        fileRequest = HttpUtility.UrlDecode(fileRequest);

        // prüfen, ob ein einleitender Pfadteil downzustreichen ist.
        if (!string.IsNullOrEmpty(baseRelPath) && fileRequest.StartsWith("/" + baseRelPath))
        {
          // With baseRelPath administration, /administration/x.html loses its first 15 characters
          // and becomes /x.html; the next step removes the slash.
          fileRequest = fileRequest.Substring(baseRelPath.Length + 1);
        }
        if (fileRequest.StartsWith("/"))
        {
          fileRequest = fileRequest.Substring(1);
        }
        fileRequest = fileRequest.Replace("/", "\\");
        if (fileRequest == "")
        {
          // An empty path redirects with 302 to index.html and keeps the query string.
          var redirect = "index.html" + WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Query;
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Found;
          WebOperationContext.Current.OutgoingResponse.Location = redirect;
          return null;
        }
        // Without the admin prefix set, /administration/... arrives here as administration\... and
        // gets 404. The admin service has already stripped that prefix by this point.
        if (fileRequest.StartsWith(ClassApiAdmin.BasePath))
        {
          throw new ClassHttpException("Der Administratorzugang ist nicht aktiviert.", HttpStatusCode.NotFound);
        }

        return ModulServiceEx.actService.provideFileAPI(fileRequest);
      }
      catch (Exception e)
      {
        ModulService.setErrorResponse(e);
        return null;
      }
    }

    public object logout(string IDSitzung)
    {
      try
      {
        if (ModulServiceEx.actService.findSitzungID(IDSitzung) == null)
        {
          // nicht angemeldete User konnten sich wiederholt anmelden
          return null;
        }

        var session = beginProc(IDSitzung, "logout");

        if (session.actUser.actMultiSession)
        {
          // bei Mehrfachsitzungen wird die Sitzung nicht beendet
          return null;
        }
        // Locking the session keeps noteLogout and close from interleaving with other code that
        // locks the same session.
        lock (session)
        {
          if (session.actDatenordner != null)
          {
            session.actUser.noteLogout();
          }
          session.close();
        }

        return null;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object getHTMLFile(string datei, string IDDatabase = "")
    {
      try
      {
        datei = ModulDatei.cutExtension(datei);
        // Any dot still present after cutExtension rejects the request with
        // InvalidOperationException.
        if (datei.Contains("."))
        {
          throw new InvalidOperationException("Ungültiger Pfad");
        }

        return ModulServiceEx.actService.getHTMLFile(datei, IDDatabase);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    /// <summary>
    /// An unknown or expired ID fails with 410 Gone; otherwise initZugriff runs on the session
    /// before it is returned.
    /// </summary>
    public ClassSitzung beginProc(string IDSitzung, string info)
    {
      var session = ModulServiceEx.actService.findSitzungID(IDSitzung);
      if (session == null)
      {
        throw new ClassHttpException("Die Sitzung ist abgelaufen oder wurde auf einem anderen Gerät neu gestartet", HttpStatusCode.Gone);
      }

      session.initZugriff();
      return session;
    }
  }
}
