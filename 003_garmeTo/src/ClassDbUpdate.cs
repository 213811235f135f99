/*
 * Brings a database table in line with an object definition: it creates the table if needed, then
 * adds or alters one column per property. updateTabelle skips definitions without a table or whose
 * stored database version equals the object version. After processing the properties it writes the
 * new version_database into APIObjects, so the work runs again only after the version changes.
 * doUpdateFeld decides, per column, between adding it, rebuilding it when the type or nullability
 * differs, widening text, and resetting defaults and indexes, using the two static type-comparison
 * helpers.
 */
using static garmeTo.ModulDatentypen;
using static garmeTo.ModulDatenbank;
using System.Data;
using System;
using System.Collections.Generic;

namespace garmeTo
{
    public class ClassDbUpdate
    {
        private ClassDatenbank db;

        public ClassDbUpdate(ClassDatenbank db)
        {
            this.db = db;
        }

        /// <summary>
        /// When getProperties returns null the version is not stored, so the next call tries again.
        /// A false result from doUpdateFeld does not stop the loop or the version update.
        /// </summary>
        public void updateTabelle(ClassObject def)
        {
            if (def.actDbSource == "")
            {
                return;
            }
            if (compareDates(def.actVersionObject, def.actVersionDatabase, true, false) == 0)
            {
                return;
            }
            // A new table starts with the columns system_id and system_changes; the properties are
            // added afterwards.
            if (!this.db.checkTabelleVorhanden(def.actDbSource))
            {
                db.createTable(def.actDbSource, "system_id", "system_changes");
            }
            Dictionary<string, ClassProperty> eigenschaften = def.getProperties(null);
            if (eigenschaften == null)
            {
                return;
            }
            foreach (var kv in eigenschaften)
            {
                doUpdateFeld(def, kv.Value);
            }
            def.actVersionDatabase = def.actVersionObject;
            ClassDbRecord rec = new ClassDbRecord();
            rec.setValue("system_id", def.actID);
            rec.setValue("version_database", def.actVersionDatabase);
            db.update("APIObjects", "system_id", rec, false);
        }

        /// <summary>
        /// Returns false only when the existing column's type is unknown, or when the primary key
        /// on system_id cannot be dropped for widening. All other paths return true.
        /// </summary>
        private bool doUpdateFeld(ClassObject def, ClassProperty eigenschaft)
        {
            string quoteOpen = "";
            string quoteClose = "";
            string sqlTyp;
            int feldlaenge;

            string defaultWert = "";
            bool changeNullableUrsprünglichTrue = false;

            db.getQuote(ref quoteOpen, ref quoteClose);
            // Yes/No columns and system_id get the flag set, and Yes/No columns also get the
            // default "((0))". This flag is passed to addColumn and changeColumn and compared with
            // checkNullable.
            if (eigenschaft.actDatatypeDb == dbFeldTyp.typJaNein)
            {
                changeNullableUrsprünglichTrue = true;
                defaultWert = "((0))";
            }
            else if (eigenschaft.actDbSource == "system_id")
            {
                changeNullableUrsprünglichTrue = true;
            }

            sqlTyp = db.getSQLDatentyp(eigenschaft.actDatatypeDb, eigenschaft.actFeldlänge);
            DataTable data = db.getColumnSchemaData(def.actDbSource, eigenschaft.actDbSource);
            if (!db.checkFeldVorhanden(data))
            {
                db.addColumn(def.actDbSource, eigenschaft.actDbSource, sqlTyp, changeNullableUrsprünglichTrue, defaultWert);
            }
            else
            {
                // Datentyp prüfen
                dbFeldTyp altTyp = db.getFeldDatentyp(data);
                // An existing column of unknown type is left completely unchanged.
                if (altTyp == dbFeldTyp.typUnbekannt)
                {
                    return false;
                }
                bool neuerDatentyp = datentypenUnterschiedlich(eigenschaft.actDatatypeDb, altTyp);

                // NULL bearbeiten
                bool nullableOK = db.checkNullable(def.actDbSource, eigenschaft.actDbSource) == changeNullableUrsprünglichTrue;
                bool spalteGeändert = false;
                if (eigenschaft.actDbSource != "system_id")
                {
                    // & binds tighter than ||, so a column is rebuilt either when its type is
                    // unchanged and its nullability already matches the flag, or when its type
                    // changed and datentypUmstellungOhneVerlustMöglich allows the conversion. The
                    // system_id column is never rebuilt here.
                    if (!neuerDatentyp & nullableOK || (neuerDatentyp && datentypUmstellungOhneVerlustMöglich(altTyp, eigenschaft.actDatatypeDb)))
                    {
                        // Index löschen
                        db.dropIndex(def.actDbSource, eigenschaft.actDbSource, "");
                        // Defaultwerte löschen
                        db.dropDefaultValues(def.actDbSource, eigenschaft.actDbSource);
                        // Nullable-Wert umsetzen
                        if (nullableOK & changeNullableUrsprünglichTrue)
                        {
                            // Nicht Null-Felder überschreiben
                            string initWert = quoteOpen + eigenschaft.actDbSource + quoteClose + "=" + this.db.objToSqlConst(initData(eigenschaft.actDatatypeDb));
                            // Existing NULL values are overwritten with initData's value for the
                            // type before the column is changed with the flag set.
                            db.update(def.actDbSource, initWert, eigenschaft.actDbSource + " IS NULL");
                        }
                        // The column's index and defaults were dropped just before this step. The
                        // index is recreated at the end of the method if the property is indexed,
                        // and the default is added again below.
                        db.changeColumn(def.actDbSource, eigenschaft.actDbSource, sqlTyp, changeNullableUrsprünglichTrue);
                        spalteGeändert = true;
                    }
                }

                // Länge bearbeiten
                if (!spalteGeändert && eigenschaft.actDatatypeDb == dbFeldTyp.typText)
                {
                    feldlaenge = db.getFeldlänge(data);
                    // Text columns are only widened, never shortened: a stored length of 50 with a
                    // property length of 100 is changed, while 100 against 50 is left alone.
                    if (eigenschaft.actFeldlänge > feldlaenge)
                    {
                        // getestet: funktioniert auch mit SystemID
                        if (eigenschaft.actDbSource == "system_id" && !db.dropPKConstraints(def.actDbSource, eigenschaft.actDbSource))
                        {
                            return false;
                        }
                        db.changeColumn(def.actDbSource, eigenschaft.actDbSource, sqlTyp, changeNullableUrsprünglichTrue);
                        if (eigenschaft.actDbSource == "system_id")
                        {
                            db.createPrimaryKey(def.actDbSource, eigenschaft.actDbSource);
                        }
                    }
                }
                // Only Yes/No fields keep a default ("((0))"); every other existing column has its
                // defaults removed.
                if (!string.IsNullOrEmpty(defaultWert))
                {
                    db.addDefaultWert(def.actDbSource, eigenschaft.actDbSource, defaultWert);
                }
                else
                {
                    db.dropDefaultValues(def.actDbSource, eigenschaft.actDbSource);
                }
            }

            if (eigenschaft.actIstIndiziert && !db.checkIndexVorhanden(def.actDbSource, eigenschaft.actDbSource))
            {
                db.createIndex(def.actDbSource, eigenschaft.actDbSource, "", true, false, false);
            }
            return true;
        }

        /// <summary>
        /// Lists conversions that keep the data: any type to text or memo, Yes/No to integer,
        /// Yes/No or integer to decimal, and date or time to date-time. Everything else, for
        /// example decimal to integer, returns false.
        /// </summary>
        private static bool datentypUmstellungOhneVerlustMöglich(dbFeldTyp datentypDbVon, dbFeldTyp datentypDbNach)
        {
            switch (datentypDbNach)
            {
                case dbFeldTyp.typText:
                case dbFeldTyp.typMemo:
                    return true;
                case dbFeldTyp.typGanzeZahl:
                    return datentypDbVon == dbFeldTyp.typJaNein;
                case dbFeldTyp.typDezimalzahl:
                    return ((datentypDbVon == dbFeldTyp.typJaNein) | (datentypDbVon == dbFeldTyp.typGanzeZahl));
                case dbFeldTyp.typDatumUhrzeit:
                    return ((datentypDbVon == dbFeldTyp.typDatum) | (datentypDbVon == dbFeldTyp.typUhrzeit));
                default:
                    return false;
            }
        }

        /// <summary>
        /// The date, time and date-time types count as the same, so typDatum against
        /// typDatumUhrzeit is not different. An unknown first type matches only text, and all other
        /// types must be equal.
        /// </summary>
        private static bool datentypenUnterschiedlich(dbFeldTyp datentyp1, dbFeldTyp datentyp2)
        {
            bool unterschiedlich = false;
            switch (datentyp1)
            {
                case dbFeldTyp.typDatum:
                case dbFeldTyp.typUhrzeit:
                case dbFeldTyp.typDatumUhrzeit:
                    unterschiedlich = !(datentyp2 == dbFeldTyp.typDatum || datentyp2 == dbFeldTyp.typDatumUhrzeit || datentyp2 == dbFeldTyp.typUhrzeit);
                    break;
                case dbFeldTyp.typUnbekannt:
                    unterschiedlich = datentyp2 != dbFeldTyp.typText;
                    break;
                default:
                    unterschiedlich = datentyp1 != datentyp2;
                    break;
            }
            return unterschiedlich;
        }
    }
}
