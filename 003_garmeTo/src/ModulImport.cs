/*
 * Copies record fields between CRM records and builds the SQL filter that decides which objects
 * and fields an import considers. delOldRecords then removes rows of one record type whose
 * last-change time is older than a given timestamp, so a run that stamps every row it writes can
 * purge the rows it did not touch. The class also finds a data folder through its options file and
 * the registry, and checks whether a database carries an API version stamp. Options are read from
 * and written to the preferences table, keyed by userId, section and field joined with a
 * backslash.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Win32;

namespace garmeTo
{
    /// <summary>
    /// Copies object and field definitions from the CRM tables into the API metadata tables and
    /// manages stored options; every entry written by the import is marked with RecordTyp.brimeVex
    /// so that later runs touch only those rows.
    /// </summary>
    public static class ModulImport
    {
        /// <summary>
        /// getbrimeVexObjSelektion lists the Favoriten, Textbausteine, Besitzerlisten,
        /// BesitzerlistenEinträge, Abfragen and AbfragenFormulare IDs, so those objects are
        /// selected whatever their application.
        /// </summary>
        public const string IDObjektFavoriten = "-111994576";
        public const string IDObjektTextbausteine = "065c3579-5633-4636-ba97-f7fa83a20205";
        public const string IDObjektAbfragen = "1f4a60cb-66dd-4b09-98fe-7ddc142a5324";
        public const string IDObjektAbfragenFormulare = "304a09f0-b306-4861-ab37-5d050dd8db23";
        public const string IDObjektObjRechte = "546121324";
        public const string IDObjektFeldRechte = "7798dd2f-a973-434d-bc35-4f5d37948398";
        public const string IDObjektBesitzerlisten = "1b37439f-8c90-41b9-a4ce-d1ec2f322dc1";
        public const string IDObjektBesitzerlistenEinträge = "eb8a7e9d-2f77-41df-a1a5-628704c60904";
        /// <summary>
        /// An empty or omitted nachFeld writes the value under the source field name. With
        /// isBoolean the value passes through nzBool before it is set, so the target never receives
        /// the raw source value.
        /// </summary>
        public static void copyFeld(ClassDbRecord von, ClassDbRecord nach, string vonFeld, string nachFeld = "", bool isBoolean = false)
        {
            if (string.IsNullOrEmpty(nachFeld))
            {
                nachFeld = vonFeld;
            }
            var value = von.getValue(vonFeld);
            if (isBoolean)
            {
                value = value.nzBool();
            }
            nach.setValue(nachFeld, value);
        }
        /// <summary>
        /// system_idobject is set to the given target name instead of being copied. The eight
        /// system_* fields keep their names, so the new row keeps the source system_id, which the
        /// import later uses to find the row again.
        /// </summary>
        public static void copySystemFelder(ClassDbRecord von, ClassDbRecord nach, string nachIDObjekt)
        {
            nach.setValue("system_idobject", nachIDObjekt);
            copyFeld(von, nach, "system_id");
            copyFeld(von, nach, "system_created_at");
            copyFeld(von, nach, "system_created_iduser");
            copyFeld(von, nach, "system_last_change_at");
            copyFeld(von, nach, "system_last_change_IDUser");
            copyFeld(von, nach, "system_changes");
            copyFeld(von, nach, "system_delete_at");
            copyFeld(von, nach, "system_ArchivDatum");
        }

        /// <summary>
        /// Builds a WHERE fragment. With inklVersionsFilter a row must cover patch 18: vonVersion
        /// 17 with a null bisVersion passes, and vonVersion 19 fails. A row is selected when
        /// IDapplication is null or in the application list, or when objektFeld holds one of the
        /// six fixed object IDs.
        /// </summary>
        public static string getbrimeVexObjSelektion(string IDApplikation, string objektFeld, bool inklVersionsFilter, bool inklSystem)
        {
            double ab18PatchNummer = 18;
            string app;
            string applikationsIdsin;
            string versionsFilter = "";
            if (inklVersionsFilter)
            {
                versionsFilter = "(vonVersion IS NULL OR vonVersion<=" + ab18PatchNummer.ToString() + ") AND (bisVersion IS NULL OR bisVersion>=" + ab18PatchNummer.ToString() + ")";
            }

            applikationsIdsin = "'" + IDObjektFavoriten + "','" + IDObjektTextbausteine + "','" + IDObjektBesitzerlisten + "','" + IDObjektBesitzerlistenEinträge + "','" + IDObjektAbfragen + "','" + IDObjektAbfragenFormulare + "'";
            app = "'1', '250'";
            // A given IDApplikation is added, quoted by sqlStringKonstEx, instead of the fixed
            // fallback list. For example, an empty IDApplikation with inklSystem false gives "'1',
            // '250','15','16','600','3745'".
            if (!string.IsNullOrEmpty(IDApplikation))
            {
                app = app + "," + ModulDatenbank.sqlStringKonstEx(IDApplikation, "'", false, false);
            }
            else
            {
                app = app + ",'15','16','600','3745'";
            }
            if (inklSystem)
            {
                app = app + ",'4'";
            }
            return versionsFilter.appendBedingung("((IDapplication is null OR IDapplication IN (" + app + ")) OR " + objektFeld + " IN (" + applikationsIdsin + "))");
        }
        public static void delOldRecords(ClassDatenbank db, string tabelle, DateTime datum, ModulDatenbank.RecordTyp recordTyp, string zusatzSel = "")
        {
            // {4:D} writes the enum as its integer. The comparison is a strict "<", so rows
            // stamped with exactly datum survive and rows with a null change time are deleted.
            // zusatzSel narrows the delete, for example to one IDobject.
            string sel = string.Format("({0} is null or {1}<{2}) AND {3}={4:D}",
                                        "system_last_change_at",
                                        "system_last_change_at",
                                        db.sqlDateTime(datum),
                                        "system_recordTyp",
                                        recordTyp);
            sel = sel.appendBedingung(zusatzSel, "AND");
            db.deleteRecords(tabelle, sel);
        }
        /// <summary>
        /// A folder counts as a data folder only if it contains aBOptions.ini.
        /// </summary>
        public static bool istDorbenexDatenordner(string brimeVexDatenordner)
        {
            return Path.Combine(brimeVexDatenordner, "aBOptions.ini").existDatei();
        }
        /// <summary>
        /// Looks for LastDataPath under the current user first, then under each profile in
        /// HKEY_USERS. The first non-empty value wins, lookup errors are ignored, and the method
        /// returns "" when no profile has a value.
        /// </summary>
        public static string getLetztenDatenordnerAusRegistry()
        {
            string subKey = @"Software\VB and VBA Program Settings\valranor14\Options\System";
            string path;

            try
            {
                path = ModulRegistry.getValue(RegistryHive.CurrentUser, subKey, "LastDataPath").nzStr();
                if (path != "")
                {
                    return path;
                }
            }
            catch (Exception)
            {
                // Kann vorkommen, wenn das Programm noch nie gestartet wurde.
            }

            foreach (string userId in Registry.Users.GetSubKeyNames())
            {
                // Keys ending in "_classes" are class-registration hives, not user profiles.
                if (!userId.EndsWith("_classes"))
                {
                    try
                    {
                        path = ModulRegistry.getValue(RegistryHive.Users, userId + @"\" + subKey, "LastDataPath").nzStr();
                        if (path != "")
                        {
                            return path;
                        }
                    }
                    catch (Exception)
                    {
                        // Kann vorkommen, wenn das Programm noch nie gestartet wurde.
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Throws when the folder is not a data folder. Otherwise it opens the database, checks it,
        /// and disposes it through using.
        /// </summary>
        public static bool istInitialisiert(string datenordnerPfad)
        {
            ClassDbAnmeldung anmeldung = new ClassDbAnmeldung(datenordnerPfad);
            if (!anmeldung.istDorbenexDatenordner)
            {
                throw new Exception("'" + datenordnerPfad + "' ist kein brimeVex Datenordner");
            }
            using (var brimeVexDb = ModulDatenbank.getDatenbank(anmeldung))
            {
                brimeVexDb.open();
                return istInitialisiert(brimeVexDb);
            }
        }
        /// <summary>
        /// A database counts as initialised once info.garmeToVersion exists and holds a value.
        /// </summary>
        public static bool istInitialisiert(ClassDatenbank brimevexDatenbank)
        {
            return getApiVersion(brimevexDatenbank) != null;
        }


        /// <summary>
        /// The column check comes first, so a database without info.garmeToVersion yields null
        /// instead of a failing lookup. A stored value is converted with Convert.ToDateTime.
        /// </summary>
        public static DateTime? getApiVersion(ClassDatenbank datenbank)
        {
            DataTable tbl = datenbank.getColumnSchemaData("info", "garmeToVersion");
            if (datenbank.checkFeldVorhanden(tbl))
            {
                object v = datenbank.dLookup("info", "garmeToVersion", "1");
                if (v != null)
                {
                    return Convert.ToDateTime(v);
                }
            }
            return null;
        }

        /// <summary>
        /// Any existing entry with the same ID is deleted, then the record is written with the true
        /// flag that importObjects passes as istNeu for rows not yet present. A second call
        /// therefore replaces the value.
        /// </summary>
        public static void setOption(ClassDatenbank dorbenexDb, string abschnitt, string feld, object wert, string userId = "")
        {
            string id = ModulString.stringsVerketten(@"\", new string[] { userId, abschnitt, feld });
            ClassDbRecord r = new ClassDbRecord();
            r.setValue("ID", id);
            r.setValue("Value", wert);
            dorbenexDb.deleteRecords("preferences", "ID=" + dorbenexDb.objToSqlConst(id));
            dorbenexDb.update("preferences", "ID", r, true);
        }
        /// <summary>
        /// Looks up the value column of preferences by its ID column, using the same
        /// backslash-joined key as setOption. defaultValue is passed to dLookup.
        /// </summary>
        public static object getOption(ClassDatenbank dorbenexDb, string abschnitt, string feld, object defaultValue, string userId = "")
        {
            string id = ModulString.stringsVerketten(@"\", new string[] { userId, abschnitt, feld });
            return dorbenexDb.dLookup("preferences", "value", id, defaultValue, "ID");
        }
    }
}
