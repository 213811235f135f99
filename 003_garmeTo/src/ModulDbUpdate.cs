/*
 * Brings a target database's system tables up to date from an init folder. First the tables for
 * the object and property definitions and for every record-type object are created or altered.
 * Then their system and initial records are copied, with a version check, an application filter
 * and the deletion of rows not written in this run. Progress is reported throughout, and a cancel
 * request throws ClassAbbruchException. garmeToSonderUpdatesVorher derives the two flags the table
 * update takes. garmeToSonderUpdatesNachher runs one-off data migrations gated by the stored API
 * version, and garmeToVersionSetzen stores a new version in info.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeTo
{
	public static class ModulDbUpdate
	{
		/// <summary>
		/// Builds a condition for rows with no application or with the given application or any of
		/// its ancestors. An empty ID gives an empty string, meaning no restriction. Example: X
		/// whose parent is Y, where Y has no parent, gives "IDapplication is null OR IDapplication
		/// IN ('4',X,Y)", with X and Y as SQL constants.
		/// </summary>
		private static string getApplSel(string IDApplikation, ClassDatenbank initDb)
		{
			if (String.IsNullOrEmpty(IDApplikation))
				return "";
			else
			{
				string ApplAbleitungenList = "'4'";
				string sel = IDApplikation;
				do
				{
					ApplAbleitungenList += "," + ModulDatenbank.sqlStringKonstEx(sel, "'", false, false);
					sel = ModulDatentypen.nzStr(initDb.dLookup("apiapplications", "idparent_application", sel, "", "system_id"));
				}
				while (sel != "");
				return "IDapplication is null OR IDapplication IN (" + ApplAbleitungenList + ")";
			}
		}

		public static void garmeToInitTabellenAktualisieren(garmeTo.ClassDatenbank ziel, ClassDatenordner init, garmeTo.ClassFortschritt fortschritt, bool inklRecordTypDorbenex, bool objektVersionBerücksichtigen, bool versionDatabaseReset)
		{
			string ziel_idApplication = "";
			DateTime jetzt = DateTime.Now;
			List<string> neueTabellen = new List<string>();

			// A missing info table leaves ziel_idApplication empty, so the object copy below is
			// not limited by application.
			if (ziel.checkTabelleVorhanden("info"))
			{
				if (ModulDatentypen.nzStr(ziel.dLookup("info", "id_data", "1", "", "id")) == ModulKonstanten.idDataCloudApi)
					throw new Exception("Die Systemtabellen dürfen im \"CloupApi\" Datenordner nicht aktualisiert werden!");
				ziel_idApplication = ModulDatentypen.nzStr(ziel.dLookup("info", "idapplication", "1", "", "id"));

			}

			fortschritt?.updateInfo("System-Objekte ermitteln...");

			ClassObject systemObjects = init.getObject("objects", true);
			ClassObject systemObjectProperties = init.getObject("properties", true);

			// Only one ClassObject is kept per ID.
			Dictionary<string, ClassObject> recordTypeObjects = new Dictionary<string, ClassObject>();
			// Objects with a property bound on system_recordTyp, plus all their derivations.
			// objects and properties are left out because they are imported separately. A
			// derivation reached from two such objects is kept once.
			foreach (ClassDbRecord record in init.actDb.loadRecords("SELECT DISTINCT idObject FROM apiproperties WHERE bound_on='system_recordTyp' AND system_delete_at IS NULL"))
			{
				ClassObject recordTypeObject = init.getObject(ModulDatentypen.nzStr(record.getValue("idobject")), true);
				foreach (ClassObject ableitung in recordTypeObject.getAlleAbleitungen().Values)
				{
					if (ableitung.actID != "objects" && ableitung.actID != "properties")
						recordTypeObjects[ableitung.actID] = ableitung;
				}
			}

			ClassDbUpdate updateer = new ClassDbUpdate(ziel);
			// Union also drops duplicates if a record-type derivation is one of the two system
			// objects.
			foreach (ClassObject Object in new ClassObject[] { systemObjects, systemObjectProperties}.Union(recordTypeObjects.Values))
			{
				fortschritt?.update(0, 0, "Importiere Objektdefinition: '" + Object.actName + "'");
				if (fortschritt?.actAbbruch ?? false)
					throw new ClassAbbruchException();

				// A table missing before updateTabelle creates it is noted, so copyRecords skips
				// the per-row lookup there and inserts every row.
				if (!ziel.checkTabelleVorhanden(Object.actDbSource))
					neueTabellen.Add(Object.actDbSource);
				Object.actVersionDatabase = null;
				updateer.updateTabelle(Object);
			}

			// Objects are copied with the application filter. With versions respected, a row is
			// copied only when its version_object is newer than the target's.
			// Convert.ToDateTime(null) yields DateTime.MinValue, so a row absent from the target
			// always counts as newer. After each object is written, its properties are copied in
			// their own transaction, and stale properties of that object are deleted.
			copyRecords(init.actDb, ziel, systemObjects, inklRecordTypDorbenex, getApplSel(ziel_idApplication, init.actDb), !objektVersionBerücksichtigen, jetzt, neueTabellen,
				fortschritt, true, false, (quellRecord, zielRecord) =>
					!objektVersionBerücksichtigen || Convert.ToDateTime(quellRecord.getValue("version_object")) > Convert.ToDateTime(zielRecord?.getValue("version_object")),
				"version_object", (r) =>
				{
					copyRecords(init.actDb, ziel, systemObjectProperties, inklRecordTypDorbenex, "idobject=" + ModulDatenbank.sqlStringKonstEx(ModulDatentypen.nzStr(r.getValue("system_id")), "'", false, false), true, jetzt, neueTabellen,
						fortschritt, false, true, null, "", null, versionDatabaseReset);
				}, versionDatabaseReset);

			// These tables now have rows, so later passes must look up existing records instead of
			// assuming inserts.
			neueTabellen.Remove(systemObjects.actDbSource);
			neueTabellen.Remove(systemObjectProperties.actDbSource);

			// When versions are ignored, every object and property row is rewritten with the run's
			// timestamp. delOldRecords gets that same timestamp.
			if (!objektVersionBerücksichtigen)
			{
				ModulImport.delOldRecords(ziel, systemObjects.actDbSource, jetzt, ModulDatenbank.RecordTyp.system);
				ModulImport.delOldRecords(ziel, systemObjectProperties.actDbSource, jetzt, ModulDatenbank.RecordTyp.system);
			}

			// Record-type objects are copied without the application filter, each in a
			// transaction, with stale rows removed.
			foreach (var recordTypeObject in recordTypeObjects.Values)
			{
				copyRecords(init.actDb, ziel, recordTypeObject, inklRecordTypDorbenex, "", true, jetzt, neueTabellen,
					fortschritt, true, true, null, "", null, versionDatabaseReset);
				neueTabellen.Remove(recordTypeObject.actDbSource);
			}

			fortschritt?.reset();
		}

		/// <summary>
		/// The init database is wrapped in a folder with the sqlite login type, so its object
		/// definitions can be read.
		/// </summary>
		public static void garmeToSystemTabellenAktualisieren(ClassDatenbank zielDatenbank, ClassDatenbank initDatenbank, ClassFortschritt fortschritt, bool inklRecordTypDorbenex, bool objektVersionBerücksichtigen, bool versionDatabaseReset)
		{
			ClassDatenordner initaBAPI = new ClassDatenordner("", initDatenbank, ClassDbAnmeldung.typAnmeldung.sqlite, "", false);
			garmeToInitTabellenAktualisieren(zielDatenbank, initaBAPI, fortschritt, inklRecordTypDorbenex, objektVersionBerücksichtigen, versionDatabaseReset);
		}

		/// <summary>
		/// By default brimeVex records are excluded and version_object is respected. A missing
		/// stored version compares as false, so it keeps these defaults.
		/// </summary>
		public static void garmeToSonderUpdatesVorher(ClassDatenbank zielDatenbank, ClassDatenbank initDatenbank, out bool inklRecordTypDorbenex, out bool objektVersionBerücksichtigen)
		{
			DateTime? vorhandeneAPIVersion = ModulImport.getApiVersion(zielDatenbank);
			inklRecordTypDorbenex = false;
			objektVersionBerücksichtigen = true;

			if (vorhandeneAPIVersion < new DateTime(2021, 2, 22))
			{
				// Older folders also take brimeVex records and overwrite objects regardless of
				// version_object.
				inklRecordTypDorbenex = true;
				objektVersionBerücksichtigen = false;
			}
		}

		/// <summary>
		/// Each block runs only when the stored API version is older than its cutoff. A missing
		/// version compares as false and skips every block.
		/// </summary>
		public static void garmeToSonderUpdatesNachher(ClassDatenbank zielDatenbank, ClassDatenbank initDatenbank, ModulDatenordner.typTouch typTouch)
		{
			DateTime? vorhandeneAPIVersion = ModulImport.getApiVersion(zielDatenbank);

			if (vorhandeneAPIVersion < new DateTime(2019, 12, 17) && typTouch == ModulDatenordner.typTouch.touchNurLesen)
			{
				// Default-Vorlagen müssen bei fehlender, aktiver Doku-Verwaltung bleiben
				foreach (var vorlage in initDatenbank.loadRecords("apivorlagen", string.Format("{0}={1:D}", ClassDbRecord.feldBez_systemRecordTyp, ModulDatenbank.RecordTyp.initial)))
				{
					bool vorhanden = zielDatenbank.dLookup("apivorlagen", "system_id", ModulDatentypen.nzStr(vorlage.getValue("system_id"))) != null;
					zielDatenbank.update("apivorlagen", "system_id", vorlage, !vorhanden);
				}
			}

			if (vorhandeneAPIVersion < new DateTime(2021, 2, 22))
			{
				ModulObjectImport.syncObjects(zielDatenbank, null, true, initDatenbank);
			}

			if (vorhandeneAPIVersion < new DateTime(2021, 2, 24)) // Issue #20210223#1
			{
				// With update(table, set, where), as used below, each call sets bezugidobjekt to
				// the first value on rows that hold the second.
				zielDatenbank.update("data_chats", "[bezugidobjekt]='-54346245'", "[bezugidobjekt]='-5'");
				zielDatenbank.update("data_chats", "[bezugidobjekt]='-674684324'", "[bezugidobjekt]='-674684323'");
				zielDatenbank.update("data_chats", "[bezugidobjekt]='-674684326'", "[bezugidobjekt]='-674684322'");
				zielDatenbank.update("data_chats", "[bezugidobjekt]='676573'", "[bezugidobjekt]='-61'");
			}

			if (vorhandeneAPIVersion < new DateTime(2021, 7, 6))
			{
				// Selects kundenportal property rights with read set and write unset that carry no
				// record type.
				foreach (var groupProp in zielDatenbank.loadRecords("apipropertyrights", "system_recordtyp is null AND idgroup='kundenportal' AND rightread=1 AND rightwrite IS NULL", "system_id,idproperty"))
				{
					var idProperty = (string)groupProp.getValue("idproperty");
					var prop = zielDatenbank.loadRecord("apiproperties", idProperty, "groupwrite");
					// Portalgruppe soll nur schreiben dürfen, wenn auch der Groupwrite der Property auf "root" steht
					if ((string)prop?.getValue("groupwrite") == "root") {
						zielDatenbank.update("apipropertyrights", "rightwrite=1", $"system_id={zielDatenbank.objToSqlConst(groupProp.getValue("system_id"))}");
					}
				}
			}
		}

		/// <summary>
		/// The garmeToVersion column is added to info first if missing, then set on the row whose
		/// id is '1'.
		/// </summary>
		public static void garmeToVersionSetzen(ClassDatenbank brimeVexDb, DateTime apiVersion)
		{
			if (!brimeVexDb.checkFeldVorhanden(brimeVexDb.getColumnSchemaData("info", "garmeToVersion")))
				brimeVexDb.addColumn("info", "garmeToVersion", "datetime", false, "");

			brimeVexDb.execute("update info set garmeToVersion=" + brimeVexDb.objToSqlConst(apiVersion) + " where id='1'", false);
		}

		/// <summary>
		/// Copies the source rows of one object into the target, optionally inside one transaction
		/// that is rolled back and rethrown on any error. Each row is inserted or updated, stamped
		/// with jetzt and handed to afterUpdate. Rows not written in this run can then be deleted.
		/// </summary>
		private static void copyRecords(garmeTo.ClassDatenbank quelle, ClassDatenbank ziel, ClassObject def, bool inklRecordTypDorbenex, string zusatzSel, bool alteLöschen, DateTime jetzt, List<string> neueTabellen,
			garmeTo.ClassFortschritt fortschritt, bool fortschrittAktualisieren, bool useTransaction, Func<ClassDbRecord, ClassDbRecord, bool> kopierenJaNein, string felderZielRecord, Action<ClassDbRecord> afterUpdate, bool versionDatabaseReset)
		{
			System.Data.Common.DbTransaction transaction = null;
			// System and initial records, optionally brimeVex records, then narrowed by zusatzSel.
			string sel = string.Format("{0} IN ({1:D},{2:D})", ClassDbRecord.feldBez_systemRecordTyp, ModulDatenbank.RecordTyp.system, ModulDatenbank.RecordTyp.initial);
			// brimeVex leerer Owner
			if (inklRecordTypDorbenex)
				sel = ModulDatenbank.appendBedingung(sel, string.Format("{0}={1:D}", ClassDbRecord.feldBez_systemRecordTyp, ModulDatenbank.RecordTyp.brimeVex), "OR");

			sel = ModulDatenbank.appendBedingung(sel, zusatzSel, "AND");

			// Only the columns that are properties of the definition are loaded from the source.
			var properties = def.getProperties(null).Keys;
			var props = string.Join(",", properties);

			ClassDbRecordList src = quelle.loadRecords(def.actDbSource, sel, props);
			// The target lookup loads only the ID, record type and delete mark, plus
			// felderZielRecord; the objects pass uses this for version_object.
			string zielSel = ModulString.stringsVerketten(",", new string[] { ClassDbRecord.feldBez_id, ClassDbRecord.feldBez_systemRecordTyp, ClassDbRecord.feldBez_deleteAt, felderZielRecord });
			try
			{
				transaction = useTransaction ? ziel.beginTransaction(System.Data.IsolationLevel.Unspecified) : null;

				for (int i = 0; i < src.Count; i++)
				{
					ClassDbRecord record = src[i];
					if (fortschrittAktualisieren)
						fortschritt?.update(i, src.Count, "Importiere touch-Objekt: " + def.actName);

					if (fortschritt?.actAbbruch ?? false) // hier ist eine null-Prüfung notwendig, wenn beim ersten Aufruf Abbruch kommt ist das ding inizalisiert, aber eben null
						throw new ClassAbbruchException();

					string id = ModulDatentypen.nzStr(record.getValue("system_id"));
					ClassDbRecord zielRecord = null;
					if (!neueTabellen.Contains(def.actDbSource))
						zielRecord = ziel.loadRecord(def.actDbSource, id, zielSel, "system_id");

					// initiale Datensätze nicht überschreiben, außer es sind Phantome / Löschkandidaten oder echte Systemdatensaätze
					if (zielRecord == null || (ModulDatenbank.RecordTyp)record.getValue(ClassDbRecord.feldBez_systemRecordTyp) != ModulDatenbank.RecordTyp.initial ||
							zielRecord.getValue(ClassDbRecord.feldBez_deleteAt) != null || (ModulDatenbank.RecordTyp)zielRecord.getValue(ClassDbRecord.feldBez_systemRecordTyp) == ModulDatenbank.RecordTyp.system)
					{
						// Example: a source row of type system is always written. A source row of
						// type initial whose target row exists, is not marked deleted and is not a
						// system row is skipped. When the predicate is null, every row passing the
						// rule is written.
						if (kopierenJaNein?.Invoke(record, zielRecord) ?? true)
						{
							// Only for the objects table with the reset flag is version_database
							// taken out, so that column is not taken from the source.
							if (versionDatabaseReset && def.actID == "objects")
								record.removeFeld("version_database");
							// This stamp is what the later delOldRecords compares against jetzt.
							record.setValue("system_last_change_at", jetzt);
							// Inserts when no target row was found, which is every row for a newly
							// created table.
							ziel.update(def.actDbSource, ClassDbRecord.feldBez_id, record, (zielRecord == null));
							afterUpdate?.Invoke(record);
						}
					}
				}

				transaction?.Commit();
			}
			catch (Exception e)
			{
				transaction?.Rollback();
				throw;
			}

			// Runs after the commit and outside the transaction, limited by the same zusatzSel.
			if (alteLöschen)
			{
				ModulImport.delOldRecords(ziel, def.actDbSource, jetzt, ModulDatenbank.RecordTyp.system, zusatzSel);
			}

			fortschritt?.updateProgbar(src.Count, src.Count);
		}
	}
}
