/*
 * Provides the WCF service operations behind the API: each public method either opens a call with
 * beginProc on a session id or resolves a data folder with getDatenordnerZugriff on a database id,
 * checks rights, delegates the work to the Modul helpers and returns the result. Every exception
 * is caught and turned into the return value by ModulService.setErrorResponse, which is why most
 * methods return object. Stream-returning methods instead send the exception message back as an
 * HTML stream. login, createSupportIDSitzung and kupoTempLogin create the sessions whose ids the
 * session-based methods expect. All methods share ModulServiceEx.actService, and
 * UseSynchronizationContext = false keeps WCF from dispatching calls onto a captured
 * synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebPush;
using System.Linq;

namespace garmeTo {
	//hier wird versucht, ganz strikt die Ein- und Ausgabeparameter der Methoden zu überprüfen, somit kann auch NULL nicht an Methoden weitergegeben werden

	// ACHTUNG: Prüfen Sie hier immer, ob beim Parameter "null" zugelässig ist

	//--> siehe auch App.config --> binding configuration="HTTPS" --> maxReceivedMessageSize="2147483647"


	[ServiceBehavior(UseSynchronizationContext = false)]
	public class ClassAPI : ClassApiBasis, InterfaceAPI, InterfaceApiBasis {
		/// <summary>
		/// Application preferences are read without a session: only the database id is resolved,
		/// the user id stays empty and ohneBenutzerbezug is true. Every other type needs a session,
		/// and the system type also needs an admin. The stored value is returned as a neutral
		/// string according to datatype.
		/// </summary>
		public object /*String*/ getPreference(string IDSitzung, string /*Filename,group (opt.)*/IDPreference, ClassPreferences.typPreference typ, ModulDatentypen.dbFeldTyp datatype, string IDDatabase = "") {
			ClassDatenordnerZugriff datenordnerZugriff;
			ClassPreferences preferences;
			string IDUser, subKeyUser;
			object value;
			bool ohneBenutzerbezug = false;
			try {
				if (typ == ClassPreferences.typPreference.application) {
					try {
						datenordnerZugriff = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
					} catch (Exception) {
						// An unknown or failing database is not reported as an error here; the
						// caller gets null, exactly as for a preference that does not exist.
						return null;
					}

					IDUser = "";
					subKeyUser = "";
					ohneBenutzerbezug = true;
				} else {
					var sitzung = beginProc(IDSitzung, "getPreference");
					datenordnerZugriff = sitzung.actDatenordnerZugriff;
					IDUser = sitzung.actUser.actID;
					subKeyUser = "";
					if (typ == ClassPreferences.typPreference.system && !sitzung.actUser.istAdmin()) throw new InvalidOperationException("Zugriff auf die System-Einstellungen nur für Admins erlaubt");
				} //Hier wird der Parameter ohneBenutzerbezug mit true übergeben (ohneBenutzerbezug), da für die "getPreperences"-Methode alle User auf die Preferences zugreifen dürfen müssen.
				  //wird hier also nicht mit true übergeben (ohneBenutzerbezug), so wird der Lizenz-User überladen und der Kundenportal-User bekommt "null" zurück.
				  //(also eine JSON-Exception im Kommunikationsportal)

				value = datenordnerZugriff.actDatenordner.actPreferences.getPreference(subKeyUser, IDUser, IDPreference, typ, null, ohneBenutzerbezug);
				// A missing preference stays null instead of being passed to dataToStringNeutral.
				if (value == null) return null;

				return ModulDatentypen.dataToStringNeutral(value, datatype);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Read-only sessions are rejected before any rights check. Application,
		/// propertyDescription and system preferences need an admin. wertStr is converted into a
		/// typed value with the same datatype that is stored alongside it, and success returns
		/// null.
		/// </summary>
		public object /*void*/ setPreference(string IDSitzung, string /*Filename,group (opt.)*/IDPreference, ClassPreferences.typPreference typ, string wertStr, ModulDatentypen.dbFeldTyp datatype) {
			try {
				var sitzung = beginProc(IDSitzung, "setPreference");
				sitzung.checkNurLesenMeldung("Einstellungen ändern");
				var datenordner = sitzung.actDatenordner;
				var IDUser = sitzung.actUser.actID;
				string subKeyUser = ""; //nicht benutzt, steht nur für die spätere Erweiterung zur Gerätespezifischen Anwendung.
				if (typ==ClassPreferences.typPreference.application || typ==ClassPreferences.typPreference.propertyDescription || typ==ClassPreferences.typPreference.system) if (!sitzung.actUser.istAdmin()) throw new InvalidOperationException("Änderung der System-Einstellungen nur für Admins erlaubt");
				object value = ModulDatentypen.stringToDataNeutral(wertStr, datatype);
				datenordner.actPreferences.setPreference(subKeyUser, IDUser, IDPreference, typ, value, datatype);

				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Needs no session but works only on databases where istValranorVerwaltungDb is true; all
		/// others get 401. The JSON string is parsed into a record before it is handed to
		/// startRegistrationEx.
		/// </summary>
		public object /*string? error*/ startRegistration(string IDDatabase, /*JavaScriptSerializer*/string /*ClassDbRecord*/ registrierungsDaten) {
			try {
				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				if (!dnz.actDatenordner.istValranorVerwaltungDb()) throw new ClassHttpException("Funktion wird für diese Datenbank nicht unterstützt.", HttpStatusCode.Unauthorized);

				var record = ModulDatenbank.jsonToRecord(registrierungsDaten);

				ModulRegistration.startRegistrationEx(ModulServiceEx.actService, dnz.actDatenordner, record);
				return null;
			} catch (Exception ex) {
				return ModulService.setErrorResponse(ex);
			}
		}

		/// <summary>
		/// Needs no session: only the database is resolved and the e-mail passed on. Success
		/// returns null and errors become the error response.
		/// </summary>
		public object /*string? error*/ startChangePassword(string IDDatabase, string eMail) {
			try {
				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				ModulRegistration.startChangePasswordEx(ModulServiceEx.actService, dnz.actDatenordner, eMail);
				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// The device id is validated before anything else. endChangePasswordEx returns the user
		/// id, which is then used to record the device with the client IP. The last argument is
		/// true, the same position through which login passes istVerifiziert.
		/// </summary>
		public object endChangePassword(string IDDatabase, string eMail, string password, string key, /*Filename*/string IDDevice) {
			try {
				//die Überprüfung von IdDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);

				var IDUser = ModulRegistration.endChangePasswordEx(dnz.actDatenordner, eMail, password, key);
				ModulRegistration.updateDevice(dnz.actDatenordner, IDUser, IDDevice, ModulService.getClientIPAddress(), "", true);

				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Admin only; the result of istGesperrtEx is returned unchanged as the response.
		/// </summary>
		public object istGesperrt(string IDSitzung, string IDAdresse) {
			try {
				var sitzung = beginProc(IDSitzung, "istGesperrt");
				if (!sitzung.actUser.istAdmin()) throw new InvalidOperationException("Erwarte Admin");

				return sitzung.actDatenordner.istGesperrtEx(IDAdresse);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Admin only; success returns null.
		/// </summary>
		public object sperrungAufheben(string IDSitzung, string IDAdresse) {
			try {
				var sitzung = beginProc(IDSitzung, "sperrungAbheben");
				if (!sitzung.actUser.istAdmin()) throw new InvalidOperationException("Erwarte Admin");

				sitzung.actDatenordner.sperrungAufhebenEx(IDAdresse);

				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Returns true when the device protocol is off globally or for this user, so such clients
		/// act as verified. The global check runs before the database is even resolved. Otherwise
		/// the password is checked and the result is whether the stored device for that user counts
		/// as verified.
		/// </summary>
		public object checkDevice(string IDDatabase, string eMail, string password, /*Filename*/string IDDevice) {

			try {
				//Wenn das Geräteprotokoll nicht erfüllt ist (z.B. Version <= 9.036), wird einfach true zurückgeliefert.
				//Dadurch merkt der Kunde nicht, dass er eine alte Version hat.
				if (!ModulDatenordner.deviceSupportedProtokoll()) return true;

				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				//die Überprüfung von IdDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				var user = dnz.actDatenordner.getUserAndCheckPassword(eMail, password);
				if (!ModulServiceEx.actService.deviceSupportedUser(user)) return true;

				return ModulDatenordner.deviceIstVerifiziert(dnz.actDatenordner.findDevice(user.actID, IDDevice));
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// After the device id and the credentials are checked, the value from
		/// startRegisterDeviceEx is returned as it stands: a key string, or null on success
		/// according to the signature note.
		/// </summary>
		public object /*string(key) oder null(success)*/ startRegisterDevice(string IDDatabase, string eMail, string password, /*Filename*/string IDDevice, string info) {
			try {
				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				//die Überprüfung von IdDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				var user = dnz.actDatenordner.getUserAndCheckPassword(eMail, password);

				return ModulRegistration.startRegisterDeviceEx(ModulServiceEx.actService, user, IDDevice, info);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Answers with HTML in both cases: on failure setErrorResponse still runs, and the
		/// exception message is then wrapped into an HTML stream.
		/// </summary>
		public Stream /*text/html*/endRegisterDevice(string IDDatabase, string IDUser, string key, /*Filename*/string IDDevice, string info) {
			try {
				//die Überprüfung von IdDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				// den Zugriff bis zum Ende halten: sein Finalizer schließt sonst den Datenordner mitten in der Anfrage
				using (var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase)) {
					return ModulRegistration.endRegisterDeviceEx(dnz.actDatenordner, IDUser, key, IDDevice, info, ModulService.getClientIPAddress());
				}
			} catch (Exception ex) {
				ModulService.setErrorResponse(ex);
				return ModulServiceEx.textToHTMLStream(ex.Message);
			}
		}

		/// <summary>
		/// Allows only ASCII letters, digits, '-' and '|'. "pc-01|a" passes; "../x" fails at '.',
		/// and "a b" fails at the space. An empty id passes because no character can match. A null
		/// id makes Regex.IsMatch throw ArgumentNullException, which the calling method turns into
		/// its error response.
		/// </summary>
		private void checkIdDevice(string IDDevice) {
			//ein Zeilenvorschub(LF) wird mitunter als HTML - Steuersequenz interpretiert und geht verloren  
			//Der Device-Wert wird in Response-Status über HTML-Header transportiert  
			if (Regex.IsMatch(IDDevice, "[^a-zA-Z0-9\\-|]")) {
				throw new ClassHttpException("Ungültige Geräte-ID.", System.Net.HttpStatusCode.BadRequest);
			}
		}

		/// <summary>
		/// Steps run in this order: device id check, database, password, the portal licence for
		/// portal users, device verification, recording the device, address checks, session
		/// creation. The device entry is written before the address checks, so a login rejected
		/// there still updates the device.
		/// </summary>
		public object login(string IDDatabase, string eMail, string password, /*Filename*/string IDDevice, bool schreibschutz = false) {
			try {
				checkIdDevice(IDDevice); //Sicherheitsüberprüfung, da im Gerätename der Zugriff auf ein Datenordnerverzeichnis stattfindet.

				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				var user = dnz.actDatenordner.getUserAndCheckPassword(eMail, password);
				var istKupoUser = user.istKundenportalBenutzer(); 

				if (istKupoUser && !ModulServiceEx.actService.hatKundenportalLizenz())
					throw new InvalidOperationException("Das Kundenportal ist deaktiviert. Bitte setzen Sie sich mit Ihrem Anbieter in Verbindung.");

				//Das Geräteprotokoll muss nur unterstützt werden. Es gibt dann einen Sonderweg, falls eine ältere Version verwendet wird.
				bool istVerifiziert;
				// Only with the protocol active for both service and user must the device already
				// be verified, or the login fails with 403. Otherwise the login continues and the
				// device is recorded as unverified.
				if (ModulDatenordner.deviceSupportedProtokoll() && ModulServiceEx.actService.deviceSupportedUser(user)) {
					if (!ModulDatenordner.deviceIstVerifiziert(dnz.actDatenordner.findDevice(user.actID, IDDevice))) {
						throw new ClassHttpException("Zugriff von unbekanntem Gerät entdeckt. Das Gerät muss erst am Service registriert werden.", HttpStatusCode.Forbidden);
					}
					istVerifiziert = true;
				} else {
					istVerifiziert = false;
				}
				ModulRegistration.updateDevice(user.actDatenordner, user.actID, IDDevice, ModulService.getClientIPAddress(), "", istVerifiziert);

				// A portal user needs an address filter, an address and an agency. The object of
				// that address must also have the standard address object as its basic object.
				if (istKupoUser) {
					if (!user.actUseAdressFilter) throw new InvalidOperationException("Erwarte Adressfilter");
					if (user.actAdresse == null) throw new InvalidOperationException("Der Benutzer ist keiner Adresse zugeordnet");
					if (user.actAgentur == null) throw new InvalidOperationException("Erwarte Agentur-Zuordnung");

					var adrObject = dnz.actDatenordner.getObject(ModulDatentypen.nzStr(user.actAdresse.getValue("system_idobject")), true);

					//Es wird geprüft, ob ein Kundenportal-Benutzer auch der Standard-Adressentabelle zugeordnet ist.
					//Man könnte zwar mehr Prüfungen machen, aber dies wäre dann zu hart.
					if (adrObject.actBasicObject == null || adrObject.actBasicObject.actID != ModulData.IDObjektStandardadressen)
						throw new InvalidOperationException("Erwarte Standardadressen-Zuordnung");
				} else {
					//Benutzer ist kein Portal-Benutzer, kann aber trotzdem eine Adresse sein

					if (user.actAdresse != null) {
						// A non-portal user linked to an address must come from the active
						// employees or the active agencies object.
						var idAdrObjekt = ModulDatentypen.nzStr(user.actAdresse.getValue("system_idobject"));
						if (idAdrObjekt != ModulData.IDObjektAktiveMitarbeiter && idAdrObjekt != ModulData.IDObjektAktiveAgenturen)
							throw new InvalidOperationException("Erwarte Mitarbeiter-Zuordnung");
					}
				}

				// With schreibschutz the session is created read-only and gets a reason text;
				// without it the reason is empty.
				var sitzung = ModulServiceEx.actService.createSitzung(dnz, user, IDDevice, schreibschutz, schreibschutz ? "Schreibschutz beim Login" : "");

				// Logins are noted only for non-portal users.
				if (!istKupoUser) user.noteLogin();

				return sitzung.getSitzungsRecord();
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object getSitzungsRecord(string IDSitzung) {
			try {
				var sitzung = beginProc(IDSitzung, "getSitzungsRecord");
				return sitzung.getSitzungsRecord();
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Creates a session without a password, from the e-mail and the KDNR/serial-number hash.
		/// Databases where istValranorVerwaltungDb is false get 403. The session carries an empty
		/// device id.
		/// </summary>
		public object createSupportIDSitzung(string IDDatabase, string email, string KDNR_SeriennummerHash) {
			try {
				ClassDatenordnerZugriff dnz = ModulServiceEx.actService.getDatenordnerZugriff(IDDatabase);
				if (!dnz.actDatenordner.istValranorVerwaltungDb())
					throw new ClassHttpException("Zugriff wird nicht unterstützt.", HttpStatusCode.Forbidden, email);

				ClassUser user = dnz.actDatenordner.getSupportUser(email, KDNR_SeriennummerHash);

				var sitzung = ModulServiceEx.actService.createSitzung(dnz, user, "");
				return sitzung.getSitzungsRecord();
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Builds the SHA-512 hash of "&lt;KDNR&gt;_&lt;SERNR&gt;" from the licence; KDNR "123" and
		/// SERNR "456" hash the input "123_456". It then calls createSupportIDSitzung on a remote
		/// portal with the licence's portal e-mail and that hash, both URL-escaped and with
		/// IDDatabase left empty.
		/// </summary>
		public object sendSupportRequest(string IDSitzung) {
			try {
				var sitzung = beginProc(IDSitzung, "sendSupportRequest");

				string KDNR = ModulDatenordner.getKundennummer(sitzung.actService.actLizenz);
				string SERNR = ModulDatenordner.getSeriennummer(sitzung.actService.actLizenz);
				string email = ModulDatenordner.getKundenportalBenutzer(sitzung.actService.actLizenz); //Email ist die KuPo-Email
				string KDNR_SeriennummerHash = ModulString.sha512HashBerechnen(KDNR + "_" + SERNR);
	
				string s = ModulNetzwerk.downloadString("https://portal.vendor.example/createSupportIDSitzung?IDDatabase=&email=" + System.Uri.EscapeDataString(email) + "&KDNR_SeriennummerHash=" + System.Uri.EscapeDataString(KDNR_SeriennummerHash));

				// A reply that starts with "{" is taken as a session record and returned as parsed
				// JSON. Any other text is treated as the remote error message and raised as 403.
				if (s.StartsWith("{") == true)
				{
					return JsonConvert.DeserializeObject(s);
				}
				else
					throw new ClassHttpException(s, HttpStatusCode.Forbidden, ""); //beim Senden des Support-Requests trat ein Fehler auf --> s ist hier die Fehlermeldung
				
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object clearCache(string IDSitzung) {
			try {
				// The folder cache is cleared first, so the users reset next are rebuilt from
				// fresh data.
				var sitzung = beginProc(IDSitzung, "resetGroups");
				sitzung.actDatenordner.clearCache();

				//die Gruppen wurden geändert, deshalb müssen die User auch neu geladen werden
				sitzung.actService.resetUser(sitzung.actDatenordner);

				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// The response is built from actRecord.copy() and extended with the root source id, the
		/// user's rights on the object (honouring the session's read-only flag) and the list of
		/// basic objects.
		/// </summary>
		public object getObject(string IDSitzung, string IDObject) {
			try {
				var sitzung = beginProc(IDSitzung, "getObject");
				var obj = sitzung.actUser.actDatenordner.getObject(IDObject);
				if (obj == null) return null; //wichtig (ältere Clients schmieren sonst ab)

				var result = obj.actRecord.copy();
				result.setValue("idroot", obj.getRootSource().actID);

				ModulDesigner.objektRechteEinfügen(sitzung.actUser, obj, result, sitzung.actSchreibschutz);


				result.setValue("basicObjects", obj.getBasicObjects());

				return result;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object getProperties(string IDSitzung, string IDObject) {
			try {
				var sitzung = beginProc(IDSitzung, "getProperties");

				// All work happens in getPropertiesEx for the session's user.
				return ModulDesigner.getPropertiesEx(sitzung.actUser, IDObject);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}


		public object getRelations(string IDSitzung, string IDObject) {
			try
			{
				var sitzung = beginProc(IDSitzung, "getProperties");

				// All work happens in getRelationsEx for the session's user.
				return ModulDesigner.getRelationsEx(sitzung.actUser, IDObject);
			}
			catch (Exception e)
			{
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// alle selects getAlleAbleitungen instead of getAbleitungen. Only the dictionary keys are
		/// returned, as a string array. An unknown object yields null.
		/// </summary>
		public object getAbleitungen(string IDSitzung, string IDObject, bool alle) {
			try {
				var sitzung = beginProc(IDSitzung, "getAbleitungen");
				var obj = sitzung.actUser.actDatenordner.getObject(IDObject);
				if (obj == null) return null;

				var result = alle
					? obj.getAlleAbleitungen()
					: obj.getAbleitungen();
				var array = new string[result.Keys.Count];
				result.Keys.CopyTo(array, 0);

				return array;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// For portal users a field list other than "*" gets system_portalGesperrtAm appended:
		/// "name,ort" becomes "name,ort,system_portalGesperrtAm". After loading, endcheckRecord
		/// runs on each record against the object named in its own system_idobject.
		/// </summary>
		public object loadRecords(string IDSitzung, string IDObject, string felder, string sel, string sort, int maxRecords, bool klartext, int arcAuswahl) {
			try {
				var sitzung = beginProc(IDSitzung, "loadRecords");
				// 0 means the archive choice was not set and is replaced by 1 before the cast to
				// archivAuswahl.
				if (arcAuswahl == 0) arcAuswahl = 1;

				ClassDbRecordList result;
				var istKupoUser = sitzung.actUser.istKundenportalBenutzer();
				if (istKupoUser && felder != "*") {
					//system_portalGesperrtAm muss in den Feldern enthalten sein, um später Geschäftskorrespondenzen zu maskieren.
					felder += ",system_portalGesperrtAm";
				}
				
				result = ModulData.loadRecordsEx(sitzung.actUser, IDObject, felder, sel, sort, maxRecords, klartext, istKupoUser, sitzung.actSchreibschutz, (archivAuswahl)arcAuswahl);

				//löscht Dorckversuche, AdresshistorieURL's und Geschäftskorrespondenzen.
				//Bei Maskierung der Felder bleiben diese Objekte enthalten.
				if (istKupoUser) {
					foreach (var record in result) {
						var id = ModulDatentypen.nzStr(record.getValue("system_idobject"));
						var obj = sitzung.actDatenordner.getObject(id, true);
						ModulData.endcheckRecord(sitzung.actUser, obj, record, true, true);
					}
				}

				return result;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object countRecords(string IDSitzung, string IDObject, string sel, int arcAuswahl) {
			try {
				var sitzung = beginProc(IDSitzung, "countRecords");
				// The same rule as in loadRecords: 0 becomes 1 before the cast to archivAuswahl.
				if (arcAuswahl == 0) arcAuswahl = 1;

				return ModulData.countRecordsEx(sitzung.actUser, IDObject, sel, (archivAuswahl)arcAuswahl);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object sumRecords(string IDSitzung, string IDObject, string sel, string field, int arcAuswahl)
		{
			try
			{
				var sitzung = beginProc(IDSitzung, "countRecords");
				// The same rule as in loadRecords: 0 becomes 1 before the cast to archivAuswahl.
				if (arcAuswahl == 0) arcAuswahl = 1;

				return ModulData.sumRecordsEx(sitzung.actUser, IDObject, sel, field, (archivAuswahl)arcAuswahl);
			}
			catch (Exception e)
			{
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Read-only sessions are rejected. The JSON changes are parsed into a record, and
		/// korrigierePropertyRight may overwrite rightwrite in it before the record is saved.
		/// </summary>
		public object saveRecord(string IDSitzung, string IDObject, string IDInstanz, string changes) {
			try {
				var sitzung = beginProc(IDSitzung, "saveRecord");
				sitzung.checkNurLesenMeldung("Speichern");

				var record = ModulDatenbank.jsonToRecord(changes);
				//Eine Portalgruppe (Kundenportal, Handelsvertreter) kann alle(!) Rechtsfelder bearbeiten,
				//aber sollte den Schreibschutz nur in den Feldern bearbeiten können, für die er Schreibrechte hat
				korrigierePropertyRight(sitzung, IDObject, IDInstanz, record);

				return ModulData.saveRecordEx(sitzung.actUser, IDObject, IDInstanz, record);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Acts only on propertyRights records with rightread = 1, saved by users outside
		/// "developers". For the group "kundenportal", rightwrite is set to whether the property's
		/// group-write is "root": "root" gives true, any other value false. It stays unchanged when
		/// the property is not found or the group differs.
		/// </summary>
		private void korrigierePropertyRight(ClassSitzung sitzung, string IDObject, string IDInstanz, ClassDbRecord record) {
			if (IDObject == "propertyRights") {
				//Sonderreg für Eigenschaftsrechte, die gerade angelegt (!) werden
				if (ModulDatentypen.nzInt(record.getValue("rightread")) == 1) {
					//Gruppenobjektrechte & Version <=20.086 bereinigen
					if (!sitzung.actUser.istMitglied("developers")) {
						ClassDbRecord recordLokal = null; //tritt ein, wenn wichtigefelder nicht im übergebenen ClassDbRecord eingetragen sind
						if (!string.IsNullOrEmpty(IDInstanz)) {
							if (!record.existFeld("idgroup") ||
								!record.existFeld("idobject") ||
								!record.existFeld("idproperty")) {
								// Only the three key fields are loaded from apipropertyrights,
								// matched on system_id, and only when at least one of them is
								// missing from the submitted changes.
								recordLokal = sitzung.actUser.actDatenordner.actDb.loadRecord("apipropertyrights", IDInstanz, "idgroup,idobject,idproperty", "system_id");
							}
						}
						// Each of idgroup, idobject and idproperty is taken from the submitted
						// record when present, otherwise from the loaded one, so one field can
						// come from the changes and another from the database.
						if ((string)(record.existFeld("idgroup") ? record.getValue("idgroup") : recordLokal.getValue("idgroup")) == "kundenportal") {
							var id = (string)(record.existFeld("idobject") ? record.getValue("idobject") : recordLokal.getValue("idobject"));
							var idProp = (string)(record.existFeld("idproperty") ? record.getValue("idproperty") : recordLokal.getValue("idproperty"));
							// The property is looked up by id among the properties the session
							// user can see on the referenced object; FirstOrDefault yields null
							// when none matches.
							var prop = sitzung.actDatenordner.getObject(id, true).getProperties(sitzung.actUser).Values.Where(p => p.actID == idProp).FirstOrDefault();
							if (prop != null) {
								record.setValue("rightwrite", prop.actGroupWrite == "root");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Liefert alle Protokolle von ClassObject.
		/// Es werden nur die Protokolle beider Richtungen von Verknüpfungsobjekten in DUMMY-Protokollen (= leere Einträge) geliefert, denn direkt kommt man an einem DataSetRow nicht an die Verknüpfungsobjekt-Protokolle.
		/// </summary>
		/// <param name="IDSitzung"></param>
		/// <param name="IDObject"></param>
		/// <param name="IDInstanz"></param>
		/// <returns></returns>
		public object loadProtokoll(string IDSitzung, string IDObject, string IDInstanz) {
			ClassSitzung sitzung = null;
			try {
				sitzung = beginProc(IDSitzung, "loadProtokoll");
				// A null session ends the call with null instead of reading the protocol.
				if (sitzung == null) return null;

				return ClassStaticProtokoll.loadProtokoll(sitzung.actUser, IDObject, IDInstanz);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public Stream /*image/jpeg oder image/png*/getDocument(string IDSitzung, string IDDocument, int maxDx) {
			try {
				var sitzung = beginProc(IDSitzung, "getDocument");

				// maxDx is passed on to getDocumentEx. On failure the message comes back as an
				// HTML stream, like in endRegisterDevice.
				return ModulDocument.getDocumentEx(sitzung.actUser, IDDocument, maxDx);
			} catch (Exception ex) {
				ModulService.setErrorResponse(ex);
				return ModulServiceEx.textToHTMLStream(ex.Message);
			}
		}

		public object /*string*/getVorlage(string IDSitzung, string IDVorlage) {
			try {
				var sitzung = beginProc(IDSitzung, "getVorlage");

				// {link} in the template is replaced with the service's external URL before the
				// other placeholders are filled.
				var value = ModulString.textErsetzen(ModulDatenordner.getVorlage(sitzung.actDatenordner, IDVorlage), "{link}", sitzung.actService.getExternURL());
				var Agentur = sitzung.actUser.actAgentur;
				// Without an agency on the user, an address record with the fixed object id in sel
				// that is not deleted is used. One with touchstandard = 1 is preferred; otherwise
				// the query passes "*" and "name".
				if (Agentur == null) {
					var sel = "system_idobject='366304453' AND system_delete_at is null";
					// The touchstandard filter is only used when that column exists in
					// data_adressen, so databases without it skip straight to the general query.
					if (sitzung.actDatenordnerZugriff.actDatenordner.actDb.checkFeldVorhanden("data_adressen", "touchstandard")) {
						Agentur = sitzung.actDatenordnerZugriff.actDatenordner.actDb.loadRecordSel("data_adressen", sel + " AND touchstandard=1");
					}
					if (Agentur==null) {
						Agentur = sitzung.actDatenordnerZugriff.actDatenordner.actDb.loadRecordSel("data_adressen", sel, "*", "name");
					}
				}
				// Placeholders are filled from the user's own address and the agency found above,
				// which may still be null if no record matched.
				value = ModulDatenordner.vorlagePlatzhalterErsetzen(value, sitzung.actDatenordner, sitzung.actUser.actAdresse, Agentur);

				return value;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object sendEMail(string IDSitzung, string EMail, string betreff, string data, string bezugIdObjekt, string bezugIdInstanz, string idAdresse) {
			try {
				var sitzung = beginProc(IDSitzung, "sendEMail");

				var einstellungen = sitzung.actService.getEMailEinstellungen(sitzung.actDatenordner);
				// The mail settings are checked before sending, so an incomplete configuration
				// fails before any mail goes out.
				einstellungen.check();
				var emlByteStream = ModulEMail.sendMail(einstellungen, EMail, "", "", betreff, data);

				// The sent mail is archived as a document only with an address id, or with both
				// reference ids. Its bytes come from the send call.
				if (!string.IsNullOrEmpty(idAdresse) || (!string.IsNullOrEmpty(bezugIdInstanz) && !string.IsNullOrEmpty(bezugIdObjekt))) {
					// Characters invalid in file names are removed from the subject: "Offer 1/2"
					// becomes "Offer 12.eml", because '/' is invalid on every platform.
					string name = new string(betreff.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + ".eml";
					// The archived mail is stored with system_portalGesperrtAm and gelesen already
					// set, the same fields loadRecords adds and later checks for portal users.
					ModulDocument.saveDocuEx(sitzung.actUser, idAdresse, bezugIdObjekt, bezugIdInstanz, betreff, emlByteStream, name, DateTime.Now, "", 0, 0, 0, "Kundenportal E-Mail", ModulCollections.mkDict<string, object>(new string[] { "system_portalGesperrtAm", "gelesen" }, new object[] { DateTime.Now, true }));
				}

				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// The upload arrives as a raw stream, so the session id and all metadata come from HTTP
		/// headers. Filename, info, typ and changeDate are URL-decoded. The saved record is
		/// converted for the documents object before it is returned.
		/// </summary>
		public object /*ClassDbRecord*/ saveDocu(Stream fileByteStream) {
			try {
				object httpRequestProperty;
				// The incoming HTTP request property is read from the current WCF operation
				// context to get at the custom headers.
				OperationContext.Current.RequestContext.RequestMessage.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestProperty);
				var header = (HttpRequestMessageProperty)httpRequestProperty;

				var IDSitzung = header.Headers["IDSitzung"];
				var sitzung = beginProc(IDSitzung, "saveDocu");
				sitzung.checkNurLesenMeldung("Dokument hochladen");

				var fileName = ModulDatentypen.nzStr(HttpUtility.UrlDecode(header.Headers["Filename"]));
				string extension = ModulDatei.getExtension(fileName).ToLower();
				// The extension is lowered first, so "EXE", "Bat" and "cmd" are all refused with
				// 403.
				if (extension == "exe" || extension == "bat" || extension == "cmd") throw new ClassHttpException(extension + "-Dateien dürfen nicht hochgeladen werden", HttpStatusCode.Forbidden);
								
				var IDObject_Instanz = ModulDatentypen.nzStr(header.Headers["system_id"]);
				var idAdresse = ModulDatentypen.nzStr(header.Headers["IDAdresse"]);
				var bezugIDObjekt = ModulDatentypen.nzStr(header.Headers["bezugIDObjekt"]);
				var bezugIDInstanz = ModulDatentypen.nzStr(header.Headers["bezugIDInstanz"]);
				var info = ModulDatentypen.nzStr(HttpUtility.UrlDecode(header.Headers["info"]));
				var typ = ModulDatentypen.nzStr(HttpUtility.UrlDecode(header.Headers["typ"]));
				if (typ == "") typ = "touch-Upload"; //Falls der Upload von einem Kundenportal User kommt, gibt es bei Touch keinen Typ (ModulPortalDokument.kundenportalUpload)

				// changeDate is parsed as a neutral date-time string and unboxed to DateTime.
				var changeDate = (DateTime)ModulDatentypen.stringToDataNeutral(ModulDatentypen.nzStr(HttpUtility.UrlDecode(header.Headers["changeDate"])), ModulDatentypen.dbFeldTyp.typDatumUhrzeit);
				
				// The upload is read into a MemoryStream so the image check can read it and then
				// rewind via Position before saving.
				var bytes = ModulSystem.getMemoryStream(fileByteStream);

				int width = 0, height = 0, orientation = 0;
				// Only image files are opened to read width, height and orientation; for other
				// files all three stay 0.
				if (ModulDocument.istBild(fileName)) {
					var bild = System.Drawing.Image.FromStream(bytes);
					width = bild.Width;
					height = bild.Height;

					foreach (System.Drawing.Imaging.PropertyItem propItem in bild.PropertyItems) {
						// Only the first byte of the tag value is stored; EXIF orientation values
						// run from 1 to 8.
						if (propItem.Id == 0x0112) // EXIFTag-Orientierung
							orientation = propItem.Value[0];
					}
					bild.Dispose();
					bytes.Position = 0; //MemoryStream-Position muss anschließend am Anfang sein
				}
				
				var record = ModulDocument.saveDocuEx(sitzung.actUser, idAdresse, bezugIDObjekt, bezugIDInstanz, info, bytes, fileName, changeDate, IDObject_Instanz, width, height, orientation, typ);

				var objDoc = sitzung.actDatenordner.getObject(ClassObject.IDObjektDokumente, true);
				var details = new Dictionary<string, string>();
				
				return ModulData.konvertRecord(sitzung.actUser, objDoc, record, true, false, null, details, false, false);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Portal users and read-only sessions are rejected. The file goes to the userdata
		/// subfolder of the web touch folder, replacing any file with the same name, and the
		/// relative name is returned: "logo.png" gives "userdata\logo.png".
		/// </summary>
		public object /*string*/ uploadFile(Stream fileByteStream) {
			try {
				object httpRequestProperty;
				OperationContext.Current.RequestContext.RequestMessage.Properties.TryGetValue(HttpRequestMessageProperty.Name, out httpRequestProperty);
				var header = (HttpRequestMessageProperty)httpRequestProperty;

				var IDSitzung = header.Headers["IDSitzung"];
				var sitzung = beginProc(IDSitzung, "uploadFile");

				sitzung.checkNurLesenMeldung("Datei hochladen");
				if (sitzung.actUser.istKundenportalBenutzer()) throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um Dateien hochzuladen!");

				var fileName = ModulDatentypen.nzStr(HttpUtility.UrlDecode(header.Headers["Filename"]));

				fileName = "userdata\\" + fileName;

				string webTouchOrdner = ModulServerInterfaceHtml.getWebTouchOrdner(ModulServiceEx.actService.actIsDebug);
				string filePath = webTouchOrdner + "\\" + fileName;
				// Runs before anything is deleted or written, so a name like "..\x" that resolves
				// outside userdata is refused without touching the disk.
				checkPfadInOrdner(webTouchOrdner + "\\userdata", filePath);

				if (ModulDatei.existDatei(filePath)) ModulDatei.deleteFile(filePath);

				ModulDatei.saveStream(filePath, fileByteStream);

				return fileName;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		internal static void checkPfadInOrdner(string ordner, string pfad) {
			// Mono (MONO_IOMAP) liefert je nach Pfad '/' oder '\': beide Seiten mit '\' vergleichen
			string basis = Path.GetFullPath(ordner).Replace('/', '\\').TrimEnd('\\') + "\\";
			string voll = Path.GetFullPath(pfad).Replace('/', '\\');
			if (!voll.StartsWith(basis, StringComparison.OrdinalIgnoreCase) || voll.Length <= basis.Length) {
				throw new ClassHttpException("Ungültiger Dateiname.", HttpStatusCode.BadRequest);
			}
		}

		/// <summary>
		/// The portal licence is checked before the session, so without it every caller gets 503.
		/// After that the user needs the actKundenportalBenutzerAnlegen right.
		/// </summary>
		public object /*string or record with {"Success":undefined, "Errors":""}*/kupoBenutzerAnlegenSperren(string IDSitzung, string IDAdresse, bool sperren) {
			try {
				if (!ModulServiceEx.actService.hatKundenportalLizenz())
					throw new ClassHttpException("Das Kundenportal ist nicht freigeschaltet. Bitte setzen Sie sich mit dem Hersteller in Verbindung.", HttpStatusCode.ServiceUnavailable);

				var sitzung = beginProc(IDSitzung, "kupoBenutzerAnlegenSperren");
				if (!sitzung.actUser.actKundenportalBenutzerAnlegen) throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um einen Kunden für das Kundenportal freizugeben bzw. zu sperren!");

				return ModulRegistration.kupoBenutzerAnlegenSperrenEx(sitzung.actService, sitzung.actUser, IDAdresse, sperren);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		/// <summary>
		/// Opens a read-only session as a portal user built in memory for the given address, so an
		/// employee can see what that customer sees. The address must be active and visible to the
		/// caller. The caller also needs read rights on the listed objects, except in the
		/// application compared below.
		/// </summary>
		public object kupoTempLogin(string IDSitzung, string IDAdresse) {
			try {
				ClassSitzung sitzung = beginProc(IDSitzung, "kupoTempLogin");

				ClassDbRecord recUser = null;
				ClassDbRecord rec;
				ClassUser user;
				string vorname, name;

				var recs = ModulData.loadRecordsEx(sitzung.actUser, ModulData.IDObjektStandardadressen, "name,vorname,webUser", "system_id=" + ModulDatenbank.sqlStringKonstEx(IDAdresse, "'", false, false), "", 1, false, false, false, archivAuswahl.nurAktive);
				// No record means the address is unknown or not visible to the caller, and both
				// cases are reported as missing rights.
				if (recs.Count == 0) {
					throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um den Kundenportal-Login anzulegen");
				}

				string[] objektRechtePrüfung = new string[]{
					"1067356201",
					"96357322",
					"1548325768",
					"1067417396",
					"1067934670",
					"-7",
					"-8",
					"-57",
					"-54346245"
				};

				// For every application id other than the one compared here, the caller needs read
				// rights on each listed object, or the call fails.
				if (sitzung.actDatenordner.actIDApplikation != "3745") {
					foreach (string id in objektRechtePrüfung) {
						var obj = sitzung.actDatenordner.getObject(id, true);
						if (!ModulObjectRight.getObjectRight(sitzung.actUser, obj, ClassRight.typRechteTyp.read).istErlaubt()) {
							throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um den Kundenportal-Login anzulegen");
						}
					}
				}

				rec = recs.getRecord(0);
				name = ModulDatentypen.nzStr(rec.getValue("name"));
				vorname = ModulDatentypen.nzStr(rec.getValue("vorname"));
				// The display name is "<vorname> <name>": vorname "A" and name "B" give "A B", and
				// an empty vorname leaves just "B".
				if (!string.IsNullOrEmpty(vorname)) name = vorname + " " + name;

				var email = ModulDatentypen.nzStr(rec.getValue("webUser"));
				recUser = new ClassDbRecord();
				// The user id is "kupo_" plus the address id. The record puts the user in the
				// kundenportal group with the address filter on and an empty password.
				recUser.setValue("system_id", "kupo_" + IDAdresse);
				recUser.setValue("name", name);
				recUser.setValue("email", email);
				recUser.setValue("IDAdresse", IDAdresse);
				recUser.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);
				recUser.setValue("statusdatum", DateTime.Now);
				recUser.setValue("keinbenutzerfilter", true);
				recUser.setValue("useAdressFilter", true);
				recUser.setValue("touchVollversion", false);
				recUser.setValue("showrecordswithoutuser", false);
				recUser.setValue("password", "");
				recUser.setValue("IDparent_user_group", "kundenportal");


				user = new ClassUser(sitzung.actDatenordner, ModulDatentypen.nzStr(recUser.getValue("system_id")), recUser);
				// A new data folder access for the same folder id is passed to the new session,
				// and sitzung is reassigned to it, so the record returned is the simulated user's.
				var dnz = ModulServiceEx.actService.getDatenordnerZugriff(sitzung.actDatenordner.actID);
				sitzung = ModulServiceEx.actService.createSitzung(dnz, user, "", true, "Kundenportal-Simulation");
				return sitzung.getSitzungsRecord();
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object checkSubscription(string IDSitzung, string subscription, string /*Filename*/IDDevice) {
			try {
				var sitzung = beginProc(IDSitzung, "checkSubscription");
				//die Überprüfung von IDDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				// The result of checkSubscriptionEx is returned unchanged as the response.
				return ModulWebPush.checkSubscriptionEx(sitzung.actUser, subscription, IDDevice);
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object subscribe(string IDSitzung, string subscription, string /*Filename*/IDDevice) {
			try {
				var sitzung = beginProc(IDSitzung, "subscribe");
				//die Überprüfung von IDDevice ist plausible, da der Parameter ja auch für den Zugriff auf ein Verzeichnis verwendet wird.
				checkIdDevice(IDDevice);

				// The subscription is stored for the session's user and the checked device id;
				// success returns null.
				ModulWebPush.subscribeEx(sitzung.actUser, subscription, IDDevice);
				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object unsubscribe(string IDSitzung, string subscription) {
			try {
				var sitzung = beginProc(IDSitzung, "unsubscribe");

				// Unlike subscribe, no device id is taken here; only the subscription string is
				// passed on.
				ModulWebPush.unsubscribeEx(sitzung.actUser, subscription);
				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}

		public object sendPushNotification(string IDSitzung, string IDAdresse, string message, string title) {
			try {
				var sitzung = beginProc(IDSitzung, "sendPushNotification");

				// The service's external URL is passed along with the message and title.
				ModulWebPush.sendPushNotificationEx(sitzung.actUser, IDAdresse, message, title, sitzung.actService.getExternURL());
				return null;
			} catch (Exception e) {
				return ModulService.setErrorResponse(e);
			}
		}
	}
}
