/*
 * Implements the service-administrator web API. Every public operation in this class except login
 * and isLoginPossible first passes its session ID to beginProc, which rejects unknown sessions
 * with HTTP 410 and returns the session. Every operation hands any exception to
 * ModulService.setErrorResponse in its catch. login checks the password against the admin hash
 * stored in the system preferences, then doLogin replaces any earlier admin session with a new one
 * whose external ID is the fixed adminSession value; closeSitzung and datenordnerReinitialisieren
 * use that fixed ID to leave the admin session open. The remaining operations create or
 * reinitialise data folders, read, write and test service settings, trigger updates and restarts,
 * import a certificate, and list drives, folders, files and log files.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;

namespace garmeTo
{
  /// <summary>
  /// Calls are not marshalled onto the host's synchronization context, so operations can run
  /// concurrently; doGetSitzungen locks the shared session collection while it enumerates.
  /// </summary>
  [ServiceBehavior(UseSynchronizationContext = false)]
  public class ClassApiAdmin: ClassApiBasis, InterfaceApiAdmin
  {
    /// <summary>
    /// The constructor stores this as baseRelPath, so provideFile in the base class strips a
    /// leading /administration from request paths. The base class also refuses paths that still
    /// begin with it.
    /// </summary>
    public const string BasePath = "administration";
    /// <summary>
    /// This fixed external ID marks the one admin session. doLogin finds and closes the previous
    /// admin session by it, closeSitzung refuses to close it, and datenordnerReinitialisieren keeps
    /// it open.
    /// </summary>
    public const string externalIDAdminSitzung = "adminSession";

    public ClassApiAdmin()
    {
      baseRelPath = ClassApiAdmin.BasePath;
    }

    /// <summary>
    /// Creates a new SQLite data folder named after the address ID, registers it with the service,
    /// and seeds it with an administrator address, an admin user and the document folder. It
    /// returns the address ID on success.
    /// </summary>
    public object createDatabase(string IDSitzung, string IDAdresse, string EMail, string passwordHash)
    {
      try
      {
        beginProc(IDSitzung, "createDatabase");

        // Die Adress-ID ist Ordnername und ID des neuen Datenordners
        if (string.IsNullOrEmpty(IDAdresse) || Regex.IsMatch(IDAdresse, "[^a-zA-Z0-9\\-]"))
        {
          // The ID becomes both the folder name and the login name, so only letters, digits and
          // hyphens pass. For example, shop-01 is accepted, while an empty value or a/b is
          // rejected with 400.
          throw new ClassHttpException("Ungültige Adress-ID.", HttpStatusCode.BadRequest);
        }

        // Datenordner als Kopie der Init-Datenbank anlegen und in den Einstellungen des Services registrieren
        var pfad = ModulSystem.InstallPfad() + @"\Datenordner\" + IDAdresse;
        // The new folder is created from the init database that lies in the install path, together
        // with a freshly generated GUID.
        ModulDatenordner.datenordnerAnlegen(pfad, ModulSystem.InstallPfad() + @"\" + ModulDatenordner.InitDatenbank, "", ModulSystem.newGUID());
        // The login is saved under the address ID before getDatenordnerZugriff is called with that
        // same ID.
        ModulServiceEx.actService.actSystemPreferences.saveDb(new ClassDbAnmeldung(pfad, ClassDbAnmeldung.typAnmeldung.sqlite, IDAdresse), false);

        // The access object is disposed when the block ends, even if one of the saves throws.
        using (var zugriff = ModulServiceEx.actService.getDatenordnerZugriff(IDAdresse))
        {
          // Adresse des Administrators (Mitarbeiter) mit der Adress-ID; Registrierung, Kennwort und Geräte schreiben an ihre E-Mail
          var adresse = new ClassDbRecord();
          // The address record reuses the folder's address ID as its system_id and is filed under
          // the active-employees object ID.
          adresse.setValue("system_id", IDAdresse);
          adresse.setValue("system_idobject", ModulData.IDObjektAktiveMitarbeiter);
          adresse.setValue("email", EMail);
          ModulData.saveRecordIntern(zugriff.actDatenordner.actDb, "data_adressen", adresse, true);

          // Administrator des Datenordners; das Kennwort kommt bereits als sha512-Hash (wie bei der Registrierung)
          var benutzer = ModulGroups.createGroupUserEx(EMail, EMail, "", IDAdresse, false, true, ModulGroups.adminsGroup);
          // The value is stored exactly as received; no hashing happens in this method.
          benutzer.setValue("password", passwordHash);
          benutzer.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);
          benutzer.setValue("statusDate", DateTime.Now);
          benutzer.setValue("touchVollversion", true);
          // The user goes into the APIGroups table of the new folder's database, next to the
          // address in data_adressen.
          ModulData.saveRecordIntern(zugriff.actDatenordner.actDb, "APIGroups", benutzer, true);

          // Archiv der Dokumente (saveDocu, sendEMail mit Adresse)
          ModulDatei.createOrdner(zugriff.actDatenordner.actDokuOrdner);
        }

        // Nothing in this method undoes steps that already succeeded, so a failure in a later step
        // leaves the folder and its registration in place.
        return IDAdresse;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    /// <summary>
    /// The steps run in a fixed order. First the lockout check, then 500 if no admin hash is
    /// stored, then 401 after failedAdminLogin for a wrong password. Only a match reaches
    /// correctAdminLogin and doLogin, whose session ID is returned.
    /// </summary>
    public virtual string login(string password)
    {
      try
      {
        ModulServiceEx.actService.checkAdminGesperrt();

        string adminKennwortHash = (string)ModulServiceEx.actService.actSystemPreferences.getPreference("admin_kennwort");
        if (String.IsNullOrEmpty(adminKennwortHash))
        {
          throw new ClassHttpException("Der System-Administratorzugang wurde noch nicht eingerichtet.", HttpStatusCode.InternalServerError);
        }

        // The plain password is hashed with sha512HashBerechnen and compared as a string, so the
        // stored preference must come from the same routine.
        if (ModulString.sha512HashBerechnen(password) != adminKennwortHash)
        {
          ModulServiceEx.actService.failedAdminLogin();
          throw new ClassHttpException("Das Kennwort ist nicht korrekt.", HttpStatusCode.Unauthorized);
        }

        ModulServiceEx.actService.correctAdminLogin();

        // Admin sessions created here idle out after 20 minutes.
        return doLogin(20);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    /// <summary>
    /// Closes any session already holding the fixed admin external ID before it creates and inserts
    /// a new one, so a second login replaces the first.
    /// </summary>
    protected string doLogin(int idleTimeout)
    {
      var session = ModulServiceEx.actService.findSitzungIDExtern(externalIDAdminSitzung);
      session?.close();

      // Einen Serviceadministrator als lokalen Benutzer einloggen.
      var dr = new ClassDbRecord();
      // The user is built in memory from this record rather than loaded from a database, and
      // keinBenutzerFilter is set on it.
      dr.setValue("system_id", "serviceAdmin");
      dr.setValue("name", "Service-Administrator");
      dr.setValue("keinBenutzerFilter", true);
      var user = new ClassUser(null, ModulDatentypen.nzStr(dr.getValue("system_id")), dr);
      session = new ClassSitzung(ModulServiceEx.actService, null, user, true, "", "System-Administratorzugang");
      // Feste ExterneID der Administratorsitzung setzen
      session.actExterneID = externalIDAdminSitzung;
      session.actIdleTimeoutMin = idleTimeout;
      ModulServiceEx.actService.insertSitzung(session);

      // Returns actID, the ID that beginProc looks up through findSitzungID, and not the fixed
      // external ID.
      return session.actID;
    }

    public virtual object getSitzungen(string IDSitzung)
    {
      try
      {
        beginProc(IDSitzung, "getSitzungen");

        return doGetSitzungen();
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    /// <summary>
    /// Copies each session into a record while holding the lock on the session collection. The id
    /// field carries the external ID, which is the form closeSitzung expects; the admin session
    /// appears as adminSession.
    /// </summary>
    protected ClassDbRecordList doGetSitzungen()
    {
      var sitzungen = new ClassDbRecordList();
      lock (ModulServiceEx.actService.actSitzungen)
      {
        foreach (var session in ModulServiceEx.actService.actSitzungen.Values)
        {
          var dr = new ClassDbRecord();
          dr.setValue("id", session.actExterneID);
          dr.setValue("benutzer", session.actUser.actName);
          dr.setValue("loginAt", session.actAnmeldeZeitpunkt);
          dr.setValue("letzterZugriff", session.actLastZugriff);
          dr.setValue("adresse", session.actClientIpAdresse);
          sitzungen.Add(dr);
        }
      }
      return sitzungen;
    }

    public object getServiceSettings(string IDSitzung)
    {
      try
      {
        beginProc(IDSitzung, "getServiceSettings");

        // Returns a settings view of the running service; setServiceSettings parses the same type
        // back from JSON.
        return new ClassServiceSettingsWeb(ModulServiceEx.actService);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object setServiceSettings(string IDSitzung, string settingsString)
    {
      try
      {
        beginProc(IDSitzung, "setServiceSettings");

        // The posted JSON is wrapped in the same settings type that getServiceSettings returns, so
        // existFeld can tell which fields the client actually sent.
        var neueSettingsWeb = new ClassServiceSettingsWeb(ModulDatenbank.jsonToRecord(settingsString));

        // Zunächst prüfen, ob eine neue Lizenz eingerichtet werden soll.
        var lizenzKundennr = ModulServiceEx.actService.getLizenzKundennummer();
        var lizenzKundennrNeu = lizenzKundennr;
        var lizenzSerienNr = ModulServiceEx.actService.getLizenzSeriennummer();
        var lizenzSeriennrNeu = lizenzSerienNr;
        if (neueSettingsWeb.existFeld("lizenz_kundennummer"))
        {
          lizenzKundennrNeu = ModulDatentypen.nzStr(neueSettingsWeb.getValue("lizenz_kundennummer"));
        }
        if (neueSettingsWeb.existFeld("lizenz_seriennummer"))
        {
          lizenzSeriennrNeu = ModulDatentypen.nzStr(neueSettingsWeb.getValue("lizenz_seriennummer"));
        }
        // A license is installed only when both numbers are non-blank and at least one differs
        // from the current value. For example, current 100/ABC with posted 100/XYZ installs, but
        // posted 100 with a blank serial does not.
        bool installLizenz = !string.IsNullOrWhiteSpace(lizenzKundennrNeu) && !string.IsNullOrWhiteSpace(lizenzSeriennrNeu) &&
          (lizenzKundennrNeu != lizenzKundennr || lizenzSeriennrNeu != lizenzSerienNr);
        if (installLizenz)
        {
          ModulService.installiereLizenz(lizenzKundennrNeu, lizenzSeriennrNeu);
        }

        // Übernahme der Einstellungen
        neueSettingsWeb.saveToSettings(ModulServiceEx.actService.actSystemPreferences);

        // Zunächst fragen, ob nach der Übernahme neugestartet werden muss
        var needRestart = (ModulServiceEx.actService.actSystemPreferences.getCurrentNeustartLevel() &
          (ServiceNeustartLevel.DynDNSerheben | ServiceNeustartLevel.letsEncrypt | ServiceNeustartLevel.websocket | ServiceNeustartLevel.webserver)) != 0;

        // Dienst soll reinitialisiert werden, damit die Einstellungen greifen.
        ModulServiceEx.actService.reinitAsync(500);

        // ... dann ggf. neustarten, wenn nötig
        if (!needRestart & installLizenz)
        {
          // restartAsync is called only for a license change with no DynDNS, Let's Encrypt,
          // websocket or webserver restart level pending. When such a level is set, this method
          // schedules only the reinit above.
          ModulServiceEx.actService.restartAsync(500);
        }

        // Wenn neugestartet wird, Antwort besonders kennzeichnen.
        if (needRestart | installLizenz)
        {
          // A 202 status with this description signals that a reinit or restart follows, while the
          // body is still OK.
          WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Accepted;
          WebOperationContext.Current.OutgoingResponse.StatusDescription = "Die Einstellungen werden übernommen.";
        }

        // This runs on every successful call, after the reinit and any restart have been
        // scheduled.
        ModulServiceImport.touchSettingsToDorbenex(ModulServiceEx.actService.actSystemPreferences, 10000);

        return "OK";
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object testSettingDatabase(string IDSitzung, string datenordner)
    {
      try
      {
        beginProc(IDSitzung, "testSettingDatabase");

        if (!ModulDatei.existOrdner(datenordner))
        {
          throw new DirectoryNotFoundException("Der Datenordner '" + datenordner + "' existiert nicht.");
        }

        var isHauptbestand = false;
        // The candidate folder is opened with an unknown login type under the name default,
        // without being saved to the preferences. The using block disposes it even if open or
        // checkConnection throws.
        using (var db = ModulDatenbank.getDatenbank(new ClassDbAnmeldung(datenordner, ClassDbAnmeldung.typAnmeldung.unbekannt, "default"), ModulDatenbank.StandardTimeout))
        {
          db.open(10);
          // Nach dem Öffnen am besten noch den Connectiontester ziehen
          db.checkConnection();

          // The hauptbestand flag comes from the master_database field of the info table,
          // converted with nzBool.
          isHauptbestand = ModulDatentypen.nzBool(db.dLookup("info", "master_database", "1", false, "id"));
        }

        var result = new ClassDbRecord();
        result.setValue("hauptbestand", isHauptbestand);

        return result;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object testSettingSmtp(string IDSitzung, string settingsString)
    {
      try
      {
        beginProc(IDSitzung, "testSettingSmtp");

        var settingsWeb = new ClassServiceSettingsWeb(ModulDatenbank.jsonToRecord(settingsString));

        // Sends a real test mail to smtp_testEmpfaenger, using settings that getFullEmailSettings
        // builds from the posted values and the saved e-mail settings. A send failure becomes the
        // error response; success returns null.
        ModulEMail.sendMail(
          settingsWeb.getFullEmailSettings(ModulServiceEx.actService.actSystemPreferences.getEMailEinstellungen()),
          ModulDatentypen.nzStr(settingsWeb.getValue("smtp_testEmpfaenger")), "", "",
          "Funktionstest der SMTP-Einstellungen", "",
          "Dies ist eine E-Mail, die zur Prüfung der SMTP-Einstellungen versandt wurde. Da die E-Mail angekommen ist, ist der Test erfolgreich.",
          null, ModulEMail.DefaultSendTimeoutMilliseconds);
          
        return null;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object testSettingDynDns(string IDSitzung, string settingsString)
    {
      try
      {
        beginProc(IDSitzung, "testSettingDynDns");

        var systemEinstellungen = ModulServiceEx.actService.actSystemPreferences;
        var settingsWeb = new ClassServiceSettingsWeb(ModulDatenbank.jsonToRecord(settingsString));
        // The out values come from the posted JSON together with the stored preferences. Nothing
        // is saved; a single update is run and its result is returned.
        settingsWeb.getFullDynDnsSettings(systemEinstellungen, 
          out string domain, out string name, out string passwort, out string url);
        var updater = new ClassDynDnsUrlUpdater(url, name, passwort, domain);
        return updater.update(true);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object currentUpdateVersion(string IDSitzung)
    {
      try
      {
        beginProc(IDSitzung, "currentUpdateVersion");

        return ModulSetup.getCurrentVersion();
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object doOnlineUpdate(string IDSitzung, int delaySecs)
    {
      try
      {
        beginProc(IDSitzung, "doOnlineUpdate");

        // Passes the installed license numbers to the update. The reply uses 202, with the message
        // text as both the status description and the body.
        ModulSetup.startUpdate(ModulSystem.InstallPfad(), 
          ModulServiceEx.actService.getLizenzKundennummer(), ModulServiceEx.actService.getLizenzSeriennummer(),
          true, true, true, true, false, "", "");

        var msg = "Online-Update wird in Kürze gestartet. Der Service wird dabei neugestartet.";

        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Accepted;
        WebOperationContext.Current.OutgoingResponse.StatusDescription = msg;

        return msg;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object datenordnerReinitialisieren(string IDSitzung)
    {
      try
      {
        beginProc(IDSitzung, "datenordnerReinitialisieren");

        var datenordner = ModulServiceEx.actService.actSystemPreferences.getDatenbank();
        // Only a folder flagged istDorbenexDatenordner may be reinitialised; any other folder
        // fails with 500 before anything is scheduled.
        if (!datenordner.istDorbenexDatenordner)
        {
          throw new ClassHttpException("'" + datenordner.datapath + "' ist kein brimeVex Datenordner.", HttpStatusCode.InternalServerError);
        }
        // The init database is resolved before the work is queued, so a failure here still reaches
        // the catch and the caller.
        var initDb = ModulDatenordner.getInitDatenbank(ModulSystem.InstallPfad());

        // The work is handed to runOperationAsync, and this method replies with 202 right after
        // queuing it.
        ModulServiceEx.actService.runOperationAsync(() =>
        {
          // Every session except the one with the admin external ID is closed first, so the admin
          // stays logged in while the folder is rebuilt.
          ModulServiceEx.actService.closeSitzungen(s => s.actExterneID != externalIDAdminSitzung);
          ModulDatenordner.datenordnerReinitialisieren(datenordner, initDb);
        }, "Datenordner reinitialisieren");

        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Accepted;
        WebOperationContext.Current.OutgoingResponse.StatusDescription = "Der Datenordner wird nun reinitialisiert. Der Service wird dabei neugestartet.";
        return "OK";
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object importCertificate(Stream fileByteStream)
    {
      try
      {
        // Sitzung rausfinden
        OperationContext.Current.RequestContext.RequestMessage.Properties.TryGetValue(
          HttpRequestMessageProperty.Name, out object objRequest);
        // The body is the raw upload stream, so the session ID is read from the IDSitzung request
        // header. A request without the HTTP property ends in an exception, which the catch
        // handles.
        var httpRequest = (HttpRequestMessageProperty)objRequest;
        var IDSitzung = httpRequest.Headers["IDSitzung"];
        beginProc(IDSitzung, "importCertificate");

        // Dateiname aus dem Multipart-Package rausfummeln
        var fileName = "";
        if (httpRequest.Headers.AllKeys.Contains("Content-Disposition"))
        {
          // Takes the quoted filename from a Content-Disposition request header. For example,
          // filename="certs/site.pfx" yields site.pfx, because Path.GetFileName drops the
          // directory part.
          var filenameMatch = Regex.Match(httpRequest.Headers["Content-Disposition"], "filename\\s*=\\s*\"(.+)\"");
          if (filenameMatch.Success)
          {
            fileName = Path.GetFileName(filenameMatch.Groups[1].Value);
          }
        }
        if (fileName == "")
        {
          // When no usable name is found, a GUID-based name with a .p12 extension is used instead.
          fileName = ModulSystem.newGUID() + ".p12";
        }
        // The file is saved in a welvevel subfolder of the system temp folder, which the next line
        // creates if needed.
        fileName = Path.Combine(ModulSystem.getTempOrdnerSystem(), "welvevel", fileName);

        ModulDatei.createOrdner(Path.GetDirectoryName(fileName));
        ModulDatei.saveStream(fileName, fileByteStream);

        var password = httpRequest.Headers["pfxPassword"];

        // Zertifikat installieren und binden.
        var cert = ModulZertifikate.zertifikatImportieren(fileName, password);
        // The certificate is bound by its thumbprint to the port in the porthttps preference. The
        // (int) cast requires that preference to hold a boxed int.
        ModulZertifikate.zertifikatBinden(cert.Thumbprint, (int)ModulServiceEx.actService.actSystemPreferences.getPreference("porthttps"));

        // Passwort im Dienst mit merken
        ModulServiceEx.actService.actSystemPreferences.setPreference("le_p12password", password);

        // Returns the refreshed settings view, as getServiceSettings would.
        return new ClassServiceSettingsWeb(ModulServiceEx.actService);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object getDirectoryList(string IDSitzung, string pfad)
    {
      try
      {
        beginProc(IDSitzung, "getDirectoryList");

        // Root anzeigen...
        if (pfad == "")
        {
          // An empty path lists the drive roots except CD-ROM drives, with an empty entry first,
          // for example "", C:\, D:\.
          var dr = new List<string>(DriveInfo.GetDrives().Where(di => di.DriveType != DriveType.CDRom).Select(di => di.Name));
          dr.Insert(0, "");
          return dr.ToArray();
        }

        // pfad.Last() throws on an empty string, which is why the empty case returns first. A bare
        // drive such as D: becomes D:\, so it names the root rather than the drive's current
        // directory.
        if (pfad.Last() == ':')
        {
          pfad += "\\";
        }

        pfad = ModulDatei.relPathToAbsPath(pfad);
        if (!ModulDatei.existOrdner(pfad))
        {
          // A folder that doesn't exist falls back to the install path instead of failing.
          pfad = ModulSystem.InstallPfad();
        }

        // cutLen removes the parent path plus its separator from each child. For example, C:\data
        // (7 characters) gives cutLen 8, so C:\data\logs becomes logs; C:\ already ends in a
        // backslash and keeps cutLen 3.
        var cutLen = pfad.Length;
        if (pfad.Last() != '\\') { cutLen += 1; }

        var result = new List<string>();
        // The first entry is the resolved absolute folder, followed by the child folder names.
        result.Add(pfad);
        var d = Directory.GetDirectories(pfad);
        foreach (var folder in d)
        {
          result.Add(folder.Substring(cutLen));
        }
        return result.ToArray();
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object restartService(string IDSitzung)
    {
      try
      {
        // Der Service wird neugestartet.
        beginProc(IDSitzung, "restartService");

        // This only schedules the restart; the caller gets 202 with a status text.
        ModulServiceEx.actService.restartAsync(500);

        WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Accepted;
        WebOperationContext.Current.OutgoingResponse.StatusDescription = "Der Service wird neugestartet.";

        return "OK";
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object getFileList(string IDSitzung, string pfad)
    {
      try
      {
        beginProc(IDSitzung, "getFileList");
                
        // An empty path is not special-cased here, so Last() throws and the error response is
        // returned. A folder that doesn't exist fails rather than falling back to the install
        // path.
        if (pfad.Last() == ':')
        {
          pfad += "\\";
        }

        if (!ModulDatei.existOrdner(pfad))
        {
          throw new DirectoryNotFoundException("Pfad '" + pfad + "' nicht gefunden");
        }

        // This uses the same cutLen rule as getDirectoryList, but returns only file names, with no
        // leading folder entry.
        var cutLen = pfad.Length;
        if (pfad.Last() != '\\') { cutLen += 1; }

        var result = new List<string>();
        var d = Directory.GetFiles(pfad);
        foreach (var file in d)
        {
          result.Add(file.Substring(cutLen));
        }
        return result.ToArray();
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public Stream getLogFile(string IDSitzung, int fileType)
    {
      try
      {
        beginProc(IDSitzung, "getLogFile");

        var fileName = ModulSystem.InstallPfad() + "\\";
        string contentFileName;
        // fileType maps through LogFiles: 0 is Service, 1 Setup, 2 DynDns and 3 LetsEncrypt. Any
        // other number throws ArgumentException.
        switch ((LogFiles)fileType)
        {
          case LogFiles.Service:
            contentFileName = "garmeToService.log";
            break;
          case LogFiles.Setup:
            contentFileName = "velveMex.log";
            break;
          case LogFiles.DynDns:
            contentFileName = "DynDns.log";
            break;
          case LogFiles.LetsEncrypt:
            contentFileName = "LetsEncrypt.log";
            break;
          default:
            throw new ArgumentException($"Unbekannter Log-Dateityp: '{fileType}'");
        }
        fileName += contentFileName;

        if (!ModulDatei.existDatei(fileName))
        {
          // A missing log is created empty, so the open below finds a file.
          ModulDatei.saveText(fileName, "");
        }
        var result = new FileStream(fileName, FileMode.Open);
        // Sets the response MIME type from the log's file name and the stream's length.
        ModulServerInterfaceHtml.setMimeType(contentFileName, result.Length);
      
        return result;
      }
      catch (Exception e)
      {
        // The return type is Stream, so after setting the error response this method returns null
        // rather than the error value.
        ModulService.setErrorResponse(e);
        return null;
      }
    }

    public object closeSitzung(string IDSitzung, string IDSitzungClosed)
    {
      try
      {
        beginProc(IDSitzung, "closeSitzung");

        // IDSitzungClosed is an external ID as listed by getSitzungen. The admin session is
        // refused here and is ended through logout instead.
        if (IDSitzungClosed == externalIDAdminSitzung)
        {
          throw new ArgumentException("Melden Sie sich ab, um die Serviceadministrator-Sitzung zu schließen.");
        }

        var session = ModulServiceEx.actService.findSitzungIDExtern(IDSitzungClosed);
        if (session == null)
        {
          throw new ArgumentException("Sitzung '" + IDSitzungClosed + "' nicht gefunden");
        }

        session.close();
        return null;
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    public object isLoginPossible()
    {
      try
      {
        // No session is needed here. The result is true only when an admin hash is stored, which
        // is the same condition login checks before comparing.
        var result = (string)ModulServiceEx.actService.actSystemPreferences.getPreference("admin_kennwort");

        return !string.IsNullOrEmpty(result);
      }
      catch (Exception e)
      {
        return ModulService.setErrorResponse(e);
      }
    }

    /// <summary>
    /// The values are the numeric fileType codes that getLogFile accepts.
    /// </summary>
    private enum LogFiles
    {
      Service = 0,
      Setup,
      DynDns,
      LetsEncrypt,
    }
  }
}
