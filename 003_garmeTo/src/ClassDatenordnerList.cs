/*
 * Keeps one open data folder per database ID and hands out fresh access wrappers around it.
 * getDatenordnerZugriff turns an empty ID into the "db_standarddb" preference, looks the ID up in
 * the dictionary and, if it is missing, calls getDatenordnerEx to open the database, run the
 * update steps and build the folder. The dictionary is only touched under lock(this). The opened
 * event fires only for the caller that actually opened the folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeTo {
	public class ClassDatenordnerList {
		private ClassServiceEinstellungen actSystemPreferences;
		private ClassDatenbank actInitDatenbank;
		private ModulDatenordner.typTouch actTypTouch;

		public event GenericEventHandler onDatenordnerGeöffnet;
		public event FehlerEventHandler fehler;
		public delegate void GenericEventHandler(ClassDatenordnerZugriff datenordner);
		public delegate void FehlerEventHandler(Exception exception);

		/// <summary>
		/// Maps each database ID to its shared open folder; callers get separate
		/// ClassDatenordnerZugriff wrappers around the same entry.
		/// </summary>
		protected Dictionary<string, ClassDatenordner> actDatenordnerList = new Dictionary<string, ClassDatenordner>();

		public ClassDatenordnerList(ClassServiceEinstellungen preferences, ClassDatenbank initDb, ModulDatenordner.typTouch typTouch) {
			this.actSystemPreferences = preferences;
			this.actInitDatenbank = initDb;
			this.actTypTouch = typTouch;
		}

		public void closeAllDatenordner() {
			lock (this) {
				foreach (var daten in this.actDatenordnerList.Values) {
					// Each folder is closed before the dictionary is cleared, so no entry is
					// dropped while still open.
					daten.close();
				}
				this.actDatenordnerList.Clear();
			}
		}

		public void closeDatenordner(ClassDatenordner datenordner) {
			lock (this) {
				datenordner.close();
				// nur entfernen, wenn unter der ID noch dieser Datenordner eingetragen ist
				if (this.findDatenordner(datenordner.actID) == datenordner)
					this.actDatenordnerList.Remove(datenordner.actID);
			}
		}

		public void raiseFehlerEvent(Exception ex) {
			fehler?.Invoke(ex);
		}

		public ClassDatenordnerZugriff getDatenordnerZugriff(string IDDatabase) {
			bool noetigeInitialisierung = false;
			ClassDatenordner actDao = null;

			if (string.IsNullOrEmpty(IDDatabase)) {
				IDDatabase = (string) this.actSystemPreferences.getPreference("db_standarddb");
			}

			ClassDatenordnerZugriff result;

			lock (this) {
				actDao = this.findDatenordner(IDDatabase);

				if (actDao == null) {
					actDao = this.getDatenordnerEx(IDDatabase);
					// A null result is not cached, so the next request for this ID tries to open
					// it again.
					if (actDao == null) {
						return null;
					}
					this.actDatenordnerList[IDDatabase] = actDao;
					noetigeInitialisierung = true;
				}

				result = new ClassDatenordnerZugriff(this, actDao);
			}

			// The event is raised after the lock is released, so handlers run without holding it,
			// and only when this call added the entry.
			if (noetigeInitialisierung) {
				onDatenordnerGeöffnet?.Invoke(result);
			}

			return result;
		}

		public IEnumerable<ClassDatenordnerZugriff> getOffeneDatenordner() {
			lock (this) {
				// ToList builds the snapshot inside the lock, so later enumeration does not read
				// the dictionary while another thread changes it.
				return this.actDatenordnerList.Values.Select(dao => new ClassDatenordnerZugriff(this, dao)).ToList();
			}
		}

		private ClassDatenordner findDatenordner(string IDDatabase) {
			// A null or empty ID is treated as not found rather than passed to the dictionary,
			// which would throw on a null key.
			if (string.IsNullOrEmpty(IDDatabase)) {
				return null;
			}
			if (!this.actDatenordnerList.ContainsKey(IDDatabase)) {
				return null;
			}
			return this.actDatenordnerList[IDDatabase];
		}

		private ClassDatenordner getDatenordnerEx(string IDDatabase) {
			ClassDatenbank actDb = null;
			ClassDatenordner daten = null;

			try {
				ClassDbAnmeldung actDbIn = this.actSystemPreferences.getDatenbank(IDDatabase);
				if (actDbIn == null) {
					throw new KeyNotFoundException("Ungültige Datenbank '" + IDDatabase + "'");
				}

				actDb = ModulDatenbank.getDatenbank(actDbIn, ModulDatenbank.StandardTimeout);
				actDb.open(10);

				// Databases whose data ID equals idDataCloudApi skip reinitialisation and the
				// update steps but are still wrapped as a folder.
				if (ModulDatenordner.getIdData(actDb) != ModulKonstanten.idDataCloudApi) {
					if (actDbIn.istDorbenexDatenordner && !ModulImport.istInitialisiert(actDb)) {
						ModulDatenordner.datenordnerReinitialisieren(actDb, this.actInitDatenbank, actDbIn.datapathEffektiv(""), null);
					}

					// Datenbankupdate:
					DateTime? dbVersion = ModulImport.getApiVersion(actDb);
					DateTime? actVersion = ModulImport.getApiVersion(this.actInitDatenbank);
					// zur Sicherheit: Datenbankupgrades werden immer ausgeführt, wenn die Versionen sich unterscheiden:
					if (ModulDatentypen.compareDates(dbVersion, actVersion, true, true) != 0) {
						// The update runs whenever the stored and reference API versions differ;
						// if the reference version is null, the stored version becomes
						// DateTime.MinValue.
						ModulDbUpdate.garmeToSonderUpdatesVorher(actDb, this.actInitDatenbank, out bool hatTempTabelle, out bool hatTempTabelleType);
						// API-System-Tabellen immer aktualisieren:
						ModulDbUpdate.garmeToSystemTabellenAktualisieren(actDb, this.actInitDatenbank, null, hatTempTabelle, hatTempTabelleType, true);
						ModulDbUpdate.garmeToSonderUpdatesNachher(actDb, this.actInitDatenbank, this.actTypTouch);

						// garmeTo-Version setzen:
						ModulDbUpdate.garmeToVersionSetzen(actDb, actVersion ?? DateTime.MinValue);
					}
				}

				daten = new ClassDatenordner(actDbIn.ID, actDb, actDbIn.typ, actDbIn.datapathEffektiv(""), actDbIn.istDorbenexDatenordner);
				return daten;
			}
			catch (Exception) {
				if (actDb != null) {
					actDb.close();
				}
				daten?.close();
				throw;
			}
		}
	}
}
