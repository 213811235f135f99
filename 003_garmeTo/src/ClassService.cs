/*
 * Runs the core of a web service. It loads the service settings, checks the certificate, opens the
 * init database, reads license data and builds the data-folder list. It then opens the web-app
 * archive (except in debug mode), starts an idle-session timer and opens the WCF service hosts.
 * Sessions live in one dictionary that is locked on itself, and file requests are served from a
 * cache, from disk or from the archive. start must run before most members, because they read
 * fields that only start fills. close tears everything down and nulls each field so start can run
 * again, and reinit picks between a full restart and a channel-only restart based on the settings'
 * restart flags.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace garmeTo
{
   #region General types ClassService

   /// <summary>
   /// Holds all shared service state: settings, license data, data folders, open channels, sessions
   /// and file caches. It reports problems through the info, warnung and fehler events rather than
   /// throwing them out of background work.
   /// </summary>
   public class ClassService
   {
      #region Felder und Ereignisse ClassService

      /// <summary>
      /// Set once in the constructor from the executing assembly's file location.
      /// </summary>
      public string actVersion;
      /// <summary>
      /// When true, getPreference and setPreference route system-type preferences to the data
      /// folder instead of the service settings.
      /// </summary>
      public bool actvalraNorHosting;
      /// <summary>
      /// Loaded in start and set to null by close; most members dereference it directly.
      /// </summary>
      public ClassServiceEinstellungen actSystemPreferences;
      public bool actIsDebug;
      /// <summary>
      /// License parameters; a null value makes getLizenzInfo report a demo version.
      /// </summary>
      public ClassParameter actLizenz;
      /// <summary>
      /// Number of workstation licenses; 0 forces every non-portal session into write protection in
      /// createSitzung.
      /// </summary>
      public int actArbeitsplatzLizenzen;
      /// <summary>
      /// License type; keineLizenz makes createSitzung throw, and three of the kuponurlogin values
      /// count as a customer-portal license.
      /// </summary>
      public ModulDatenordner.typTouch actTypTouch;
      protected ClassDatenordnerList actDatenordnerList;
      protected ClassDatenbank actInitDatenbank;
      /// <summary>
      /// Runs the idle-session sweep; null after close, which the timer handler checks before
      /// restarting itself.
      /// </summary>
      public System.Timers.Timer actSitzungenTimer;
      /// <summary>
      /// Static, so it is shared by all instances; it stays null in debug mode, and provideFileAPI
      /// and getHTMLFile then read from disk.
      /// </summary>
      public static ClassZIP actWebAppZip;

      /// <summary>
      /// Each host field is null while its channel is not open; startVerbindungen only opens
      /// channels whose field is null.
      /// </summary>
      private System.ServiceModel.ServiceHost actChannelWeb;
      private System.ServiceModel.ServiceHost actChannelWebLocalNet;
      private System.ServiceModel.ServiceHost actChannelAdmin;
      private System.ServiceModel.ServiceHost actChannelAdminLocalNet;
      private System.ServiceModel.ServiceHost actChannelAdminNamedPipes;

      /// <summary>
      /// Sessions keyed by session ID; the dictionary itself is the lock object for every lookup
      /// and change.
      /// </summary>
      public Dictionary<string, ClassSitzung> actSitzungen = new Dictionary<string, ClassSitzung>();
      /// <summary>
      /// Byte cache for provideFileAPI, keyed by the final file name and locked on itself.
      /// </summary>
      private Dictionary<string, ClassProvideFile> actProvideFiles = new Dictionary<string, ClassProvideFile>();
      /// <summary>
      /// Raw HTML text keyed by the requested page name, before text blocks are replaced; guarded
      /// by locking the dictionary.
      /// </summary>
      public Dictionary<string, string> actHTMLFiles = new Dictionary<string, string>();

      public delegate void FehlerEventHandler(Exception exception);
      public delegate void GenericEventHandler();
      public delegate void NachrichtEventHandler(string nachricht);
      public delegate void ServiceEventHandler();
      /// <summary>
      /// immerSchreibschutzVorgegeben carries the caller's write-protection flag, not the one
      /// derived from license rules.
      /// </summary>
      public delegate void SitzungCreatedHandler(ClassSitzung sitzung, bool immerSchreibschutzVorgegeben);
      public delegate void eventAddSitzungEventHandler(ClassSitzung sitzung);
      public delegate void onEventChangeEinstellungen();

      /// <summary>
      /// Raised by reinit only when no full service restart happened.
      /// </summary>
      public event onEventChangeEinstellungen onChangeEinstellungen;
      public event GenericEventHandler onClose;
      public event GenericEventHandler onStart;
      public event eventAddSitzungEventHandler eventAddSitzung;
      public event NachrichtEventHandler info;
      public event NachrichtEventHandler warnung;
      public event FehlerEventHandler fehler;
      /// <summary>
      /// Raised by reinit when the settings carry the DienstNeuInstallation restart flag.
      /// </summary>
      public event ServiceEventHandler DienstNeuinstallationErforderlich;
      /// <summary>
      /// Exceptions thrown by handlers are passed to fehler and do not reach createSitzung's
      /// caller.
      /// </summary>
      public event SitzungCreatedHandler SitzungCreated;

      #endregion Felder und Ereignisse ClassService

      #region Constructors and the finalizer ClassService


      /// <summary>
      /// Initialisieren der Klasse.
      /// </summary>
      /// <param name="lizenz">Lizenzparameter</param>
      public ClassService(ClassParameter lizenz)
      {
         actVersion = ModulSystem.getAppVersion(
                   System.Reflection.Assembly.GetExecutingAssembly().Location,
                   false);
         actLizenz = lizenz;
         // Debug mode is on only when the command-line option appDebug equals "true", ignoring
         // case.
         actIsDebug = ModulString.getOption(ModulSystem.getCmdLine(), "appDebug").Equals("true", StringComparison.OrdinalIgnoreCase);
      }




      /// <summary>
      /// Settings must load first because the certificate check, the data folders and the channels
      /// all read them. Any exception closes whatever was already built and is rethrown; close
      /// tolerates partial setup because it uses null-conditional calls.
      /// </summary>
      public void start()
      {
         try
         {
            // Einstellungen laden
            actSystemPreferences = ClassServiceEinstellungen.getEinstellungen(ModulSystem.InstallPfad(), true);

            // Direct casts throw if the stored preference is not an int or string, which aborts
            // start.
            int localPortHTTPS = (int)actSystemPreferences.getPreference("porthttps");
            string domainExtern = (string)actSystemPreferences.getPreference("domainextern");

            #region Zertifikat prüfen und ggf. erstellen

            try
            {
               // A certificate failure is only reported; start continues and still opens the
               // channels.
               ModulZertifikate.checkCertificate(localPortHTTPS, domainExtern);
            }
            catch (Exception ex)
            {
               handleException(ex);
            }

            #endregion Zertifikat prüfen und ggf. erstellen

            // Init-Datenbank öffnen
            actInitDatenbank = ModulDatenbank.getDatenbank(ModulDatenordner.getInitDatenbank(ModulSystem.InstallPfad()), ModulDatenbank.StandardTimeout);
            actInitDatenbank.open(10);

            // Lizenzinformationen holen
            ModulDatenordner.getLizenzInfos(actLizenz, out actArbeitsplatzLizenzen, out actTypTouch);

            // Datenordnerliste anlegen
            actDatenordnerList = new ClassDatenordnerList(actSystemPreferences, actInitDatenbank, actTypTouch);
            // Forwards data-folder errors to this service's own fehler event.
            actDatenordnerList.fehler += (ex) => { fehler?.Invoke(ex); };


            // Outside debug mode, web-app files come from the archive in the install path.
            if (!actIsDebug)
            {
                actWebAppZip = new ClassZIP(ModulSystem.InstallPfad() + @"\aBWebApp.zip", "ZIP_PASSWORD_PLACEHOLDER");
            }

            // Vorbereiten des Sitzungs-Timer
            actSitzungenTimer = new System.Timers.Timer(900000); // 15 Minuten
            actSitzungenTimer.Elapsed += ActSitzungenTimer_Elapsed;
            actSitzungenTimer.Start();

            // Kanäle starten
            startVerbindungen();

            // A failing onStart handler is reported but does not count as a failed start.
            try { onStart?.Invoke(); }
            catch (Exception ex) { handleException(ex); }

         }
         catch (Exception)
         {
            // Undoes the partial start before the original exception is rethrown with its stack
            // trace.
            close();

            throw;
         }
      }




      /// <summary>
      /// Unsubscribes so a host reports its closing only once, and logs the listen URI of the
      /// host's first endpoint.
      /// </summary>
      protected void channel_Closed(object sender, EventArgs e)
      {
         try
         {
            System.ServiceModel.ServiceHost channel = sender as System.ServiceModel.ServiceHost;
            channel.Closed -= channel_Closed;

            info?.Invoke($"Kanal geschlossen: {channel.Description.Endpoints[0].ListenUri.AbsoluteUri}");
         }
         catch (Exception ex)
         {
            handleException(ex);
         }
      }



      /// <summary>
      /// Den passenden Datenordner und einen Zugriff zurückgeben.
      /// </summary>
      /// <param name="IDDatabase">Wenn leer, dann ersten verfügbaren Datenordner zurückgeben</param>
      public ClassDatenordnerZugriff getDatenordnerZugriff(string IDDatabase)
      {
         // Throws a NullReferenceException when actDatenordnerList is null, i.e. before start or
         // after close.
         try { return actDatenordnerList.getDatenordnerZugriff(IDDatabase); }
         catch (Exception) { throw; }
      }



      /// <summary>
      /// Preference aus Datenordner oder aus Init-Datenbank ermitteln.
      /// </summary>
      /// <param name="IDAgentur">optional</param>
      /// <param name="IDUser">optional</param>
      /// <param name="standardWert">optional</param>
      public object getPreference(ClassDatenordner datenordner, string IDAgentur, string IDUser, string IDPreference, ClassPreferences.typPreference typ, object standardWert, bool savemode)
      {
         // System preferences come from the service settings unless actvalraNorHosting is set. When
         // it is set, or for any other preference type, they come from the given data folder, and
         // datenordner must then not be null.
         if ((typ == ClassPreferences.typPreference.system) && (actvalraNorHosting == false))
            return actSystemPreferences.actPreferences.getPreference(IDAgentur, IDUser, IDPreference, typ, standardWert, savemode);
         else
            return datenordner.actPreferences.getPreference(IDAgentur, IDUser, IDPreference, typ, standardWert, savemode);
      }



      /// <summary>
      /// Preference aus Datenordner oder aus init-Datenbank speichern.
      /// </summary>
      public void setPreference(ClassDatenordner datenordner, string IDAgentur, string IDUser, string IDPreference, ClassPreferences.typPreference typ, object wert, ModulDatentypen.dbFeldTyp datatype)
      {
         // Uses the same routing rule as getPreference, so a value is written where getPreference
         // will later read it.
         if ((typ == ClassPreferences.typPreference.system) && (actvalraNorHosting == false))
            actSystemPreferences.actPreferences.setPreference(IDAgentur, IDUser, IDPreference, typ, wert, datatype);
         else
            datenordner.actPreferences.setPreference(IDAgentur, IDUser, IDPreference, typ, wert, datatype);
      }




      /// <summary>
      /// kupo selects the customer-portal setting, which defaults to false; staff users use their
      /// own setting, which defaults to true.
      /// </summary>
      public bool get2Faktor(ClassDatenordner datenordner, bool kupo)
      {
         string preference;
         bool standard;

         if (kupo)
         {
            preference = "auth_2faktorkupo";
            standard = false;
         }
         else
         {
            preference = "auth_2faktorusers";
            standard = true;
         }

         // Empty agency and user IDs ask for the system-wide value.
         return ModulDatentypen.nzBool(getPreference(datenordner, "", "", preference, ClassPreferences.typPreference.system, standard, false));
      }




      public string getExternURL()
      {
         string externPath = $"https://{actSystemPreferences.getPreference("domainextern")}";
         int externPortNr = ModulDatentypen.nzInt(actSystemPreferences.getPreference("domainexternport"));
         if (externPortNr != 443)
            externPath += $":{externPortNr}";

         return externPath;
      }



      /// <summary>
      /// Reads the pending restart flags from the settings and applies the largest needed step. The
      /// change status is reset afterwards so the same changes are not applied twice.
      /// </summary>
      public void reinit()
      {
         ServiceNeustartLevel nListe = actSystemPreferences.getCurrentNeustartLevel();

         // The level is a bit set; each flag is tested by masking, so several can be active at
         // once.
         bool nDNeuErforderlich = (nListe & ServiceNeustartLevel.DienstNeuInstallation) == ServiceNeustartLevel.DienstNeuInstallation;
         bool nServiceNeustart = (nListe & ServiceNeustartLevel.ServiceNeustart) == ServiceNeustartLevel.ServiceNeustart;
         bool nAdminKanaeleNeustart = (nListe & ServiceNeustartLevel.AdminKanäleNeustart) == ServiceNeustartLevel.AdminKanäleNeustart;
         bool nTouchKanaeleNeustart = (nListe & ServiceNeustartLevel.TouchKanäleNeustart) == ServiceNeustartLevel.TouchKanäleNeustart;


         // Dienst-Neuinstallation
         if (nDNeuErforderlich)
            DienstNeuinstallationErforderlich?.Invoke();

         // Erst einmal alle schließen
         if (nServiceNeustart)
         {
            // Dateidienst neu initialisieren

            this.close();
            // A full restart also closes all sessions, and start loads a fresh settings object,
            // which is the one reset at the end.
            this.start();
         }
         else
         {
            // Only the selected channel groups are closed and set to null, and startVerbindungen
            // then reopens just those, so other channels keep running.
            if (nAdminKanaeleNeustart || nTouchKanaeleNeustart)
            {
               // Nur Kanäle neu initialisieren

               closeVerbindungen(nTouchKanaeleNeustart, nAdminKanaeleNeustart);
               startVerbindungen();
            }

            // Listeners are told about changed settings only on the path without a full restart.
            onChangeEinstellungen?.Invoke();
         }

         // Runs on whichever settings object is current, which is the newly loaded one after a
         // full restart.
         actSystemPreferences.resetÄnderungsStatus();

      }



      /// <summary>
      /// Runs reinit on a new thread after delayMillis, so the caller does not wait; errors go to
      /// fehler.
      /// </summary>
      public void reinitAsync(int delayMillis = 500)
      {
         Thread t = new Thread(() =>
         {
            try
            {
               Thread.Sleep(delayMillis);
               reinit();
            }
            catch (Exception ex)
            { handleException(ex); }
         });
         t.Start();
      }




      /// <summary>
      /// Does a full close and start after the delay regardless of restart flags, and does not
      /// reset the settings' change status.
      /// </summary>
      public void restartAsync(int delayMillis = 500)
      {
         Thread t = new Thread(() =>
         {
            try
            {
               Thread.Sleep(delayMillis);
               close();
               start();
            }
            catch (Exception ex)
            { handleException(ex); }
         });
         t.Start();
      }




      /// <summary>
      /// Runs the action on a new thread; a null action does nothing, and exceptions are reported
      /// through fehler.
      /// </summary>
      public void runOperationAsync(Action beforeInitOperation, string operationName)
      {
         Thread t = new Thread(() =>
         {
            try
            {
               beforeInitOperation?.Invoke();
            }
            catch (Exception ex)
            { handleException(ex); }
         });
         t.Start();
      }




      public string getLizenzKundennummer()
      {
         return ModulDatenordner.getKundennummer(actLizenz);
      }



      public string getLizenzSeriennummer()
      {
         return ModulDatenordner.getSeriennummer(actLizenz);
      }



      /// <summary>
      /// Stops the timer first so no idle sweep runs during teardown. Sessions close before the
      /// channels and data folders they use. Each field is then nulled so a later start begins from
      /// scratch. onClose is raised last.
      /// </summary>
      public void close()
      {
         // Sitzungstimer stoppen
         actSitzungenTimer?.Close();
         actSitzungenTimer = null;

         // Alle Sitzungen schließen
         closeSitzungen(null);

         // Verbindungen schließen
         closeVerbindungen();

         // Datenordner schließen
         actDatenordnerList?.closeAllDatenordner();
         actDatenordnerList = null;

         // Init-Datenbank schließen
         actInitDatenbank?.close();
         actInitDatenbank = null;

         actWebAppZip?.close();
         actWebAppZip = null;

         actSystemPreferences?.close();
         actSystemPreferences = null;

         onClose?.Invoke();
      }



      /// <summary>
      /// True only for the three kuponurlogin license types.
      /// </summary>
      public bool hatKundenportalLizenz()
      {
         switch (actTypTouch)
         {
            case ModulDatenordner.typTouch.kuponurloginbestellenlösch:
            case ModulDatenordner.typTouch.kuponurloginbestellennicht:
            case ModulDatenordner.typTouch.kuponurloginbestellenAdmin:
               return true;

            default:
               return false;
         }
      }



      /// <summary>
      /// Formats the licensee as name plus place. With first name F, name N and place O the result
      /// is "F N, O"; without a first name it is "N, O".
      /// </summary>
      public string getLizenzInfo()
      {
         if (actLizenz == null)
            return "Demo-Version";

         string ANrede = ModulDatentypen.nzStr(actLizenz.getPara("Anschrift", "Name", ModulDatentypen.dbFeldTyp.typText, "", false));
         string AVorname = ModulDatentypen.nzStr(actLizenz.getPara("Anschrift", "Vorname", ModulDatentypen.dbFeldTyp.typText, "", false));
         if (!String.IsNullOrEmpty(AVorname))
            ANrede = AVorname + " " + ANrede;
         string AOrt = ModulDatentypen.nzStr(actLizenz.getPara("Anschrift", "Ort", ModulDatentypen.dbFeldTyp.typText, "", false));

         return ANrede + ", " + AOrt;
      }



      /// <summary>
      /// Returns null for an empty ID or an unknown one, instead of throwing.
      /// </summary>
      public ClassSitzung findSitzungID(string IDSitzung)
      {
         if (String.IsNullOrEmpty(IDSitzung))
            return null;

         lock (actSitzungen)
         {
            if (!actSitzungen.ContainsKey(IDSitzung))
               return null;

            return actSitzungen[IDSitzung];
         }
      }



      /// <summary>
      /// Linear scan under the lock; the first session with a matching external ID wins.
      /// </summary>
      public ClassSitzung findSitzungIDExtern(string externID)
      {
         if (String.IsNullOrEmpty(externID))
            return null;

         lock (actSitzungen)
         {
            foreach (ClassSitzung sitzung in actSitzungen.Values)
            {
               if (sitzung.actExterneID == externID)
                  return sitzung;
            }
         }

         return null;
      }



      /// <summary>
      /// Matches user and address by ordinal string equality and returns the first match in
      /// dictionary order.
      /// </summary>
      public ClassSitzung findSitzungUser(string IDUser, string IDAdresse)
      {
         lock (actSitzungen)
         {
            foreach (ClassSitzung sitzung in actSitzungen.Values)
            {
               if ((sitzung.actUser.actID == IDUser) && (sitzung.actUser.actIDAdresse == IDAdresse))
                  return sitzung;
            }
         }

         return null;
      }



      /// <summary>
      /// Like findSitzungUser, but the device ID must match too, so one user can hold one session
      /// per device.
      /// </summary>
      public ClassSitzung findSitzungDevice(string IDUser, string IDAdresse, string IDDevice)
      {
         lock (actSitzungen)
         {
            foreach (ClassSitzung sitzung in actSitzungen.Values)
            {
               if (
                          (sitzung.actUser.actID == IDUser) &&
                          (sitzung.actUser.actIDAdresse == IDAdresse) &&
                          (sitzung.actIDDevice == IDDevice)
               )
                  return sitzung;
            }
         }

         return null;
      }



      /// <summary>
      /// Finds the user's session that is not write-protected, used to enforce one writable session
      /// per user and address.
      /// </summary>
      public ClassSitzung findSitzungSchreibrecht(string IDUser, string IDAdresse)
      {
         lock (actSitzungen)
         {
            foreach (ClassSitzung sitzung in actSitzungen.Values)
            {
               if ((sitzung.actUser.actID == IDUser) && (sitzung.actUser.actIDAdresse == IDAdresse) && (sitzung.actSchreibschutz == false))
                  return sitzung;
            }
         }

         return null;

      }



      /// <summary>
      /// Erzeugt eine neue Sitzung. Wirft eine Exception, falls keine gültige Lizenz vorhanden ist.
      /// </summary>
      /// <param name="IDDevice">Geräte ID im JSon-Format</param>
      /// <param name="immerSchreibschutz">Setzt die Sitzung immer in den Schreibschutz</param>
      /// <param name="schreibschutzInfo">Grund für Schreibschutz</param>
      public ClassSitzung createSitzung(
         ClassDatenordnerZugriff datenordnerZugriff,
         ClassUser benutzer,
         string IDDevice,
         bool immerSchreibschutz = false,
         string schreibschutzInfo = "")
      {
         ClassSitzung sitzung;

         bool immerSchreibschutzVorgegeben = immerSchreibschutz;




         // Without a license no session is created, and the caller receives HTTP 503.
         if (actTypTouch == ModulDatenordner.typTouch.keineLizenz)
            throw new ClassHttpException("Der Service verfügt über keine gültige Lizenz", System.Net.HttpStatusCode.ServiceUnavailable, "");



         // Multi-session users share one session, which is returned as is, without license checks
         // and without raising SitzungCreated. Other users get a fresh session, and an existing
         // one on the same device is closed.
         if (benutzer.actMultiSession)
         {
            sitzung = findSitzungUser(benutzer.actID, benutzer.actIDAdresse);
            if (sitzung != null)
               return sitzung;
         }
         else
         {
            sitzung = findSitzungDevice(benutzer.actID, benutzer.actIDAdresse, IDDevice);
            if (sitzung != null)
               sitzung.close();
         }



         // The license rules only run when the caller did not already force write protection. They
         // are checked in order, and the first rule that matches sets the reason text.
         if (immerSchreibschutz == false)
         {
            if (benutzer.istKundenportalBenutzer())
            {
               switch (actTypTouch)
               {
                  // Portal users under these two license types get write access only if their
                  // address allows web messages; any other license type gives them the read-only
                  // light mode.
                  case ModulDatenordner.typTouch.kuponurloginbestellenlösch:
                  case ModulDatenordner.typTouch.kuponurloginbestellennicht:
                     if (!ModulDatentypen.nzBool(benutzer.actAdresse.getValue("webNachrichtenErlaubt")))
                     {
                        immerSchreibschutz = true;
                        schreibschutzInfo = "Kundenportal (Schreibschutz)";
                     }
                     break;
                  default:
                     immerSchreibschutz = true;
                     schreibschutzInfo = "Kundenportal light";
                     break;
               }
            }
            else if (actTypTouch == ModulDatenordner.typTouch.touchNurLesen)
            {
               immerSchreibschutz = true;
               schreibschutzInfo = "Nur-Ansehen Lizenz";
            }
            else if (actArbeitsplatzLizenzen == 0)
            {
               immerSchreibschutz = true;
               schreibschutzInfo = "Keine Arbeitsplatz-Lizenzen";
            }
            else if (benutzer.actTouchVollversion == false)
            {
               immerSchreibschutz = true;
               schreibschutzInfo = "Benutzer nicht freigeschaltet";
            }
            else if (datenordnerZugriff.actDatenordner.countVollversionen() > actArbeitsplatzLizenzen)
            {
               immerSchreibschutz = true;
               schreibschutzInfo = "Zu viele Benutzer freigeschaltet";
            }
            else
            {
               // Every check passed, so any other writable session of this user is closed, leaving
               // only the new one writable.
               sitzung = findSitzungSchreibrecht(benutzer.actID, benutzer.actIDAdresse);
               if (sitzung != null)
                  sitzung.close();
            }
         }



         // Built with the derived write-protection flag and reason.
         sitzung = new ClassSitzung(this, datenordnerZugriff, benutzer, immerSchreibschutz, IDDevice, schreibschutzInfo);

         insertSitzung(sitzung); // Hinzufügen

         // Listeners receive the caller's original flag, so they can tell a forced protection from
         // a license-based one.
         try { SitzungCreated?.Invoke(sitzung, immerSchreibschutzVorgegeben); }
         catch (Exception ex) { handleException(ex); }

         return sitzung;
      }


      /// <summary>
      /// Dictionary.Add throws on a duplicate session ID. The event is raised after the lock is
      /// released.
      /// </summary>
      public void insertSitzung(ClassSitzung sitzung)
      {
         lock (actSitzungen)
         {
            actSitzungen.Add(sitzung.actID, sitzung);
         }

         eventAddSitzung?.Invoke(sitzung);
      }



      /// <summary>
      /// Removing an unknown ID does nothing.
      /// </summary>
      public void removeSitzung(ClassSitzung sitzung)
      {
         lock (actSitzungen)
         {
            actSitzungen.Remove(sitzung.actID);
         }
      }



      /// <summary>
      /// A null decider closes every session; otherwise only sessions for which it returns true are
      /// closed.
      /// </summary>
      public void closeSitzungen(Func<ClassSitzung, bool> entscheider = null)
      {
         ClassSitzung s;
         // Absteigender Zähler, damit keine Sitzung übersprungen wird, wenn die Liste schrumpft.
         for (int i = actSitzungen.Count - 1; i >= 0; i--)
         {
            s = actSitzungen.ElementAt(i).Value;

            if (entscheider == null || entscheider(s))
            {
               s.close();
            }
         }
      }



      #endregion Constructors and the finalizer ClassService











      // Öffentlicher Bereich *********************************











      #region Public methods ClassService

      private void ActSitzungenTimer_Elapsed(object sender, ElapsedEventArgs e)
      {
         // Stops the timer during the sweep so a slow sweep cannot overlap the next tick. The
         // timer is restarted even after an error.
         try
         {
            actSitzungenTimer?.Stop();

            lock (actSitzungen)
            {
               ClassSitzung s;

               // Absteigender Zähler, damit keine Sitzung übersprungen wird, wenn die Liste schrumpft.
               for (int i = actSitzungen.Count - 1; i >= 0; i--)
               {
                  s = actSitzungen.ElementAt(i).Value;

                  // For example, a session last used 20 minutes ago with a 15-minute idle timeout
                  // is closed.
                  if (DateTime.Now.Subtract(s.actLastZugriff).TotalMinutes > s.actIdleTimeoutMin)
                  {
                     s.close();
                  }
               }
            }
         }
         catch (Exception ex)
         {
            handleException(ex);
         }

         // If close ran in the meantime, the field is null and the timer stays stopped.
         actSitzungenTimer?.Start();
      }



      /// <summary>
      /// Setzt die Benutzer aller Sitzungen eines Datenordners zurück
      /// </summary>
      public void resetUser(ClassDatenordner datenordner)
      {
         // Only sessions whose data folder is the same object as the given one are reset.
         lock (actSitzungen)
         {
            foreach (ClassSitzung sitzung in actSitzungen.Values)
            {
               if (sitzung.actDatenordner == datenordner)
                  sitzung.actUser.resetUser();
            }
         }
      }



      protected void setCachFile(string datei, byte[] content)
      {
         setCachFile(datei, new ClassProvideFile(content));
      }


      /// <summary>
      /// Adds a new entry or replaces an existing one, so the latest content wins.
      /// </summary>
      protected void setCachFile(string datei, ClassProvideFile content)
      {
         lock (actProvideFiles)
         {
            if (actProvideFiles.ContainsKey(datei))
            {
               actProvideFiles[datei] = content;
            }
            else
            {
               actProvideFiles.Add(datei, content);
            }
         }
      }



      /// <summary>
      /// Looks up the cache first. On a miss it reads from disk in debug mode and for paths under
      /// userdata\ or .well-known\, and from the web-app archive otherwise. Paths use backslashes.
      /// The whole lookup runs under the cache lock.
      /// </summary>
      public Stream provideFileAPI(string datei)
      {
         Stream stream = null;
         ClassProvideFile info;
         byte[] bytes = null;

         lock (actProvideFiles)
         {
            if (actProvideFiles.ContainsKey(datei))
            {
               info = actProvideFiles[datei];
               bytes = info.actBytes;
            }
            else
            {
               if (actWebAppZip == null || datei.StartsWith("userdata\\", StringComparison.OrdinalIgnoreCase) ||
                  datei.StartsWith(".well-known\\", StringComparison.OrdinalIgnoreCase))
               {
                  try
                  {
                     // When doProvideFile throws ArgumentOutOfRangeException, the file is opened
                     // as a stream instead; stream results are never cached.
                     bytes = ModulServerInterfaceHtml.doProvideFile(datei, actIsDebug);
                  }
                  catch (ArgumentOutOfRangeException)
                  {
                     stream = ModulServerInterfaceHtml.doProvideFileStream(datei, actIsDebug);
                  }
               }
               else
               {
                  // unzipToBytes takes the name by ref and may change it; the cache key and the
                  // MIME type then use the changed name.
                  bytes = actWebAppZip.unzipToBytes(ref datei);
               }

               // The changed name can already be in the cache; its entry is then replaced.
               if (cacheEnabled && bytes != null)
               {
                  info = new ClassProvideFile(bytes);
                  setCachFile(datei, info);
               }
            }

            // Wraps the bytes from the cache, disk or archive in a fresh stream for each request.
            if (stream == null)
            {
               stream = new MemoryStream(bytes);
            }
         }

         // The MIME type is derived from the final file name and the stream length.
         ModulServerInterfaceHtml.setMimeType(datei, stream.Length);

         return stream;
      }


      /// <summary>
      /// Read once when the class is initialised; the option nohtmlcache=true turns off the byte
      /// cache for provideFileAPI.
      /// </summary>
      public static bool cacheEnabled = ModulString.getOption(ModulSystem.getCmdLine(), "nohtmlcache") != "true";



      /// <summary>
      /// Gibt den Inhalt der als Dateiname angegebenen HTML-Seite zurück.
      /// </summary>
      public string getHTMLFile(string datei, string IDDatabase = "")
      {
         string rT;
         string cA;
         ClassDatenordnerZugriff datenordnerZugriff = null;
         ClassDbRecord agentur = null;

         if (String.IsNullOrEmpty(datei))
            return "";

         lock (actHTMLFiles)
         {
            rT = findHTMLFile(datei);

            if (String.IsNullOrEmpty(rT))
            {
               // A page name "a/b" becomes "a\b.html".
               cA = datei.Replace("/", "\\") + ".html";

               if (actWebAppZip == null)
               {
                  cA = ModulServerInterfaceHtml.getWebTouchOrdner(actIsDebug) + "\\" + cA;
                  rT = ModulDatei.loadText(cA, "");
               }
               else
               {
                  using (StreamReader reader = new StreamReader(actWebAppZip.unzipToStream(ref cA)))
                  {
                     rT = reader.ReadToEnd();
                  }
               }

               // Each call checks the noHTMLCache option before storing the text.
               if (ModulString.getOption(ModulSystem.getCmdLine(), "noHTMLCache") != "true")
                  actHTMLFiles[datei] = rT;
            }
         }

         #region Standardagentur

         // If no data folder can be found, the exception is dropped and the page is returned
         // without text-block replacement.
         try
         {
            datenordnerZugriff = getDatenordnerZugriff(IDDatabase);
         }
         catch (Exception) { }

         if (datenordnerZugriff != null)
         {
            string rec_filter = "system_idobject='366304453' AND system_delete_at is null";
            // Older data folders lack the touchstandard column, so it is checked first. A record
            // marked as standard is preferred; otherwise the first record ordered by name is used.
            if (datenordnerZugriff.actDatenordner.actDb.checkFeldVorhanden("data_adressen", "touchstandard"))// für älterer Datenordner
               agentur = datenordnerZugriff.actDatenordner.actDb.loadRecordSel("data_adressen", rec_filter + " AND touchstandard=1", "*", "");
            if (agentur == null)
               agentur = datenordnerZugriff.actDatenordner.actDb.loadRecordSel("data_adressen", rec_filter, "*", "name");

            rT = bausteineErsetzen(datenordnerZugriff.actDatenordner, rT, "<Textbaustein>", "</Textbaustein>", agentur);
         }
         #endregion Standardagentur

         return rT;
      }

      /// <summary>
      /// Repeatedly finds a start marker and its end marker and replaces the whole marked span with
      /// a template. For example, "x&lt;Textbaustein&gt;7&lt;/Textbaustein&gt;y" becomes "x" +
      /// template 7 + "y". A start marker without an end stops processing and leaves the rest
      /// unchanged.
      /// </summary>
      private string bausteineErsetzen(ClassDatenordner datenordner, string html, string kennungStart, string kennungEnd, ClassDbRecord agentur)
      {
         int istart = 0;
         int iBusStart;
         int iBusEnd;
         string vorlage;

         while (true)
         {
            iBusStart = html.IndexOf(kennungStart, istart);
            if (iBusStart == -1)
               return html;

            int iBusTextStart = iBusStart + kennungStart.Length;
            iBusEnd = html.IndexOf(kennungEnd, iBusTextStart);
            if (iBusEnd == -1)
               return html;

            string id = html.Substring(iBusTextStart, iBusEnd - iBusTextStart);

            // The text between the markers is the ID used to look up the template text; agency
            // placeholders are then filled in.
            vorlage = ModulDatentypen.nzStr(datenordner.actDb.dLookup("APIVorlagen", "text", id, "", "system_id"));
            vorlage = ModulDatenordner.platzhalterErsetzen(vorlage, null, true, agentur, "Agentur", null);

            html = html.Substring(0, iBusStart) + vorlage + html.Substring(iBusEnd + kennungEnd.Length);
            // The search continues after the inserted text, so markers inside a template are not
            // expanded again.
            istart = iBusStart + vorlage.Length;
         }

      }

      /// <summary>
      /// Returns "" when nothing is cached, so getHTMLFile also reloads a page whose cached text is
      /// empty; the caller holds the lock.
      /// </summary>
      private string findHTMLFile(string datei)
      {
         if (String.IsNullOrEmpty(datei))
            return "";

         if (!actHTMLFiles.ContainsKey(datei))
            return "";

         return actHTMLFiles[datei];
      }



      #region Verbindungsmanagement

      /// <summary>
      /// Opens only channels whose field is null. The HTTPS API channel is always opened, HTTPS
      /// admin only when external admin access is enabled, the two plain-HTTP channels only when
      /// the HTTP and HTTPS ports differ, and the named-pipe admin channel always.
      /// </summary>
      private void startVerbindungen()
      {
         string hostIntern = (string)actSystemPreferences.getPreference("hostintern");
         int externPortNr = (int)actSystemPreferences.getPreference("domainexternport");
         int localPortHTTPS = (int)actSystemPreferences.getPreference("porthttps");
         int localPortHTTP = (int)actSystemPreferences.getPreference("porthttp");
         bool cors = ModulDatentypen.nzBool(actSystemPreferences.getPreference("cors"));
         bool adminZugang = ModulDatentypen.nzBool(actSystemPreferences.getPreference("admin_zugangextern"));
         string domainExtern = (string)actSystemPreferences.getPreference("domainextern");

         // An empty internal host name falls back to the lower-case machine name.
         if (String.IsNullOrEmpty(hostIntern))
            hostIntern = System.Environment.MachineName.ToLower();

         // URL für https
         if (actChannelWeb == null)
         {
            actChannelWeb = ModulService.startWebServer(
               localPortHTTPS, true, typeof(ClassAPI), typeof(InterfaceAPI), "",
               hostIntern, cors);

            // Subscribing lets channel_Closed log the closing of this host.
            actChannelWeb.Closed += channel_Closed;
            info?.Invoke($@"Kanal geöffnet: {ModulService.getKanalInfo(actChannelWeb, cors)}");
         }

         if (actChannelAdmin == null && adminZugang)
         {
            actChannelAdmin = ModulService.startWebServer(
               localPortHTTPS, true, typeof(ClassApiAdmin), typeof(InterfaceApiAdmin), "administration",
               hostIntern, cors);

            actChannelAdmin.Closed += channel_Closed;
            info?.Invoke($@"Kanal geöffnet: {ModulService.getKanalInfo(actChannelAdmin, cors)}");
         }


         // URL's für http (Im Netzwerk öffnen. Externe Zugriffe kommen wegen Zertifikatsfehler der Clients nicht durch)
         //--------------
         if (localPortHTTPS != localPortHTTP)
         {
            // API
            if (actChannelWebLocalNet == null)
            {
               // The local-network HTTP channels are always opened with CORS enabled, whatever the
               // cors setting says.
               actChannelWebLocalNet = ModulService.startWebServer(
                  localPortHTTP, false, typeof(ClassAPI), typeof(InterfaceAPI), "",
                  hostIntern, true);

               actChannelWebLocalNet.Closed += channel_Closed;
               info?.Invoke($@"Kanal geöffnet: {ModulService.getKanalInfo(actChannelWebLocalNet, true)}");
            }

            // Admin
            if (actChannelAdminLocalNet == null)
            {
               actChannelAdminLocalNet = ModulService.startWebServer(
                  localPortHTTP, false, typeof(ClassApiAdmin), typeof(InterfaceApiAdmin), "administration",
                  hostIntern, true);

               actChannelAdminLocalNet.Closed += channel_Closed;
               info?.Invoke($@"Kanal geöffnet: {ModulService.getKanalInfo(actChannelAdminLocalNet, true)}");
            }
         }


         // URL's mit Named Pipes
         //--------------
         // Admin
         if (actChannelAdminNamedPipes == null)
         {
            // The local named-pipe admin channel uses its own service class with the admin
            // interface.
            actChannelAdminNamedPipes = ModulService.startNamedPipesServer(
                  typeof(ClassApiAdminLokal), typeof(InterfaceApiAdmin), (string)actSystemPreferences.getPreference("admin_pipename"));

            actChannelAdminNamedPipes.Closed += channel_Closed;
            info?.Invoke($@"Kanal geöffnet: {ModulService.getKanalInfo(actChannelAdminNamedPipes, false)}");
         }
      }


      protected void closeVerbindungen()
      {
         closeVerbindungen(true, true);
      }

      /// <summary>
      /// touch closes both API channels; admin closes all three admin channels, including the named
      /// pipe.
      /// </summary>
      protected void closeVerbindungen(bool touch, bool admin)
      {
         if (touch)
         {
            actChannelWeb?.Close();
            actChannelWeb = null;

            actChannelWebLocalNet?.Close();
            actChannelWebLocalNet = null;
         }
         if (admin)
         {
            actChannelAdmin?.Close();
            actChannelAdmin = null;

            actChannelAdminLocalNet?.Close();
            actChannelAdminLocalNet = null;

            actChannelAdminNamedPipes?.Close();
            actChannelAdminNamedPipes = null;
         }
      }


      #endregion Verbindungsmanagement

      /// <summary>
      /// Gibt IP-Adresse zurück.
      /// </summary>
      public string getIPAddress()
      {
         // Reads the current WCF operation context, so it only works while a service request is
         // being handled.
         System.ServiceModel.Channels.MessageProperties props = System.ServiceModel.OperationContext.Current.IncomingMessageProperties;

         // Named-pipe requests are local, so "localhost" is returned.
         if (props.Via.Scheme == "net.pipe")
            return "localhost";
         else
         {
            System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint =
               props[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

            // Uses the remote endpoint address when present, otherwise
            // ModulService.getClientIPAddress.
            return endpoint?.Address ?? ModulService.getClientIPAddress();
         }
      }




      /// <summary>
      /// Sendet die Fehlermeldung an das Fehler-Event.
      /// </summary>
      protected void handleException(Exception ex)
      {
         fehler?.Invoke(ex);
      }


      protected void showWarnung(string text)
      {
         warnung?.Invoke(text);
      }

      protected void showInfo(string text)
      {
         info?.Invoke(text);
      }



      /// <summary>
      /// Each value is read as a system preference through getPreference, so the data folder is
      /// used when actvalraNorHosting is set. The port defaults to 0 and SSL defaults to on.
      /// </summary>
      public ClassEMailEinstellungen getEMailEinstellungen(ClassDatenordner datenordner)
      {
         return new ClassEMailEinstellungen() {
            actEMailAbsender = (string)getPreference(datenordner, "", "", "email_absender", ClassPreferences.typPreference.system, "", false),
            actSMTPHost = (string)getPreference(datenordner, "", "", "email_smtpserver", ClassPreferences.typPreference.system, "", false),
            actSMTPPort = ModulDatentypen.nzInt(getPreference(datenordner, "", "", "email_smtpport", ClassPreferences.typPreference.system, 0, false)),
            actSMTPBenutzer = (string)getPreference(datenordner, "", "", "email_smtpuser", ClassPreferences.typPreference.system, "", false),
            actSMTPKennwort = (string)getPreference(datenordner, "", "", "email_smtppassword", ClassPreferences.typPreference.system, "", false),
            actSMTPSSL = ModulDatentypen.nzBool(getPreference(datenordner, "", "", "email_smtpssl", ClassPreferences.typPreference.system, true, false))
         };
      }


      /// <summary>
      /// Always ends by throwing HTTP 401. For example, a stored count of 2 becomes 3, and the
      /// message adds "(Noch 2 Versuche)". When the count reaches 5, the admin password is cleared
      /// and the account counts as locked.
      /// </summary>
      public void failedAdminLogin()
      {
         string kennwortFalschMessage = "Ungültiger Benutzer oder ungültiges Kennwort";

         int maxfailed = 5;
         int failed;
         DateTime now = DateTime.Now;

         //counter++
         failed = (int)actSystemPreferences.getPreference("failedlogincount") + 1;
         actSystemPreferences.setPreference("failedlogincount", failed);
         actSystemPreferences.setPreference("failedloginat", now);


         if (failed >= maxfailed)
         {
            // Administratorkennwort ungültig setzen
            actSystemPreferences.setPreference("admin_kennwort", "");
            // Das Leeren des Kennworts setzt den Zähler zurück (abhängige Einstellung): er wird erneut gesetzt, damit die Sperre erkannt wird.
            actSystemPreferences.setPreference("failedlogincount", failed);
            kennwortFalschMessage += " (Das Administratorkonto wurde gesperrt)";

            try
            {
               // A failure to send the notice is only reported; the 401 is still thrown.
               ModulServiceEx.systemNachrichtSenden($"Der Admin-Fernzugang für die brimeVex touch / Kundenportal - Service-Einstellungen wurde gesperrt, weil zu oft ein falsches Administratorkennwort eingegeben wurde. Sie können den Zugang wieder aktivieren, indem Sie das Administratorkennwort ändern.", "Admin-Zugang für brimeVex touch / Kundenportal wurde gesperrt");
            }
            catch (Exception ex)
            {
               handleException(ex);
            }
         }
         else
         {
            int noch = maxfailed - failed;

            if (noch == 1)
               kennwortFalschMessage += " (Noch 1 Versuch)";
            else
               kennwortFalschMessage += $" (Noch {noch.ToString()} Versuche)";
         }

         throw new ClassHttpException(kennwortFalschMessage, System.Net.HttpStatusCode.Unauthorized, "");
      }


      /// <summary>
      /// Resets the counter and clears the time of the last failed login.
      /// </summary>
      public void correctAdminLogin()
      {
         actSystemPreferences.setPreference("failedlogincount", 0);
         actSystemPreferences.setPreference("failedloginat", null);
      }

      /// <summary>
      /// The account counts as locked only while the admin password is empty and the failure count
      /// is above 0. After correctAdminLogin the count is 0, so an empty password alone does not
      /// lock it.
      /// </summary>
      public void checkAdminGesperrt()
      {
         if (String.IsNullOrEmpty((string)actSystemPreferences.getPreference("admin_kennwort")) &&
            (int)actSystemPreferences.getPreference("failedlogincount") > 0)
         {
            throw new ClassHttpException("Das Administratorkonto wurde aus Sicherheitsgründen gesperrt, weil zu häufig ein falsches Kennwort angegeben wurde. Starten Sie das Konfigurationsprogramm auf dem Server und vergeben Sie ein neues Kennwort.", System.Net.HttpStatusCode.InternalServerError, "");
         }
      }

      /// <summary>
      /// Multi-session users never get device support. Other users need the two-factor setting that
      /// matches their kind, the portal setting for customer-portal users and the staff setting
      /// otherwise.
      /// </summary>
      public bool deviceSupportedUser(ClassUser benutzer)
      {
         if (benutzer.actMultiSession)
            return false;

         if (benutzer.istKundenportalBenutzer())   // Kunden-Accounts
         {
            if (!get2Faktor(benutzer.actDatenordner, true))
               return false;
         }
         else
         {
            if (!get2Faktor(benutzer.actDatenordner, false))
               return false;
         }

         return true;
      }

      #endregion Public methods ClassService
   }
   #endregion General types ClassService
}
