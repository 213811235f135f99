/*
 * Turns rights records into SQL filters for one user and one object. ClassObjectRight wraps one
 * group's right record on an object: read/write/delete rights, an optional value list on one
 * property, and an extra filter with user placeholders. ClassObjectRightGesamt collects such
 * rights into two OR-combined filters, allowed and prohibited. Its getSelektion builds the final
 * condition from these filters plus the object, address, owner, deletion and archive conditions.
 * ClassPropertyRight holds the same three rights for a single property.
 */
using System;
using System.Text.RegularExpressions;

namespace garmeTo
{
    /// <summary>
    /// Both filters start as ModulDatenbank.leereSelektion, which appendRechteSel treats as
    /// matching nothing, while an empty string stands for no restriction. An empty prohibited
    /// filter therefore means every row is prohibited.
    /// </summary>
    public class ClassObjectRightGesamt
    {
        public ClassUser actBenutzer;
        public ClassObject actObjekt;
        public ClassRight.typRechteTyp actRechtAuswahl;
        public string actSelektionErlaubt = ModulDatenbank.leereSelektion;
        public string actSelektionVerboten = ModulDatenbank.leereSelektion;

        public ClassObjectRightGesamt(ClassUser benutzer, ClassObject objekt, ClassRight.typRechteTyp rechtAuswahl)
        {
            actBenutzer = benutzer;
            actObjekt = objekt;
            actRechtAuswahl = rechtAuswahl;
        }

        /// <summary>
        /// Only verboten and erlaubt change anything; any other right value for the chosen type is
        /// ignored. The right's selection is OR-ed into the matching filter, and an empty selection
        /// widens that filter to all rows.
        /// </summary>
        public void add(ClassObjectRight groupObjRecht, bool inclObjFilter)
        {
            string selektion;
            ClassRight.typRecht recht = groupObjRecht.getRecht(actRechtAuswahl);

            selektion = groupObjRecht.getSelektion(actBenutzer, inclObjFilter);

            switch (recht)
            {
                case ClassRight.typRecht.verboten:
                    actSelektionVerboten = ModulObjectRight.appendRechteSel(actSelektionVerboten, selektion);
                    break;
                case ClassRight.typRecht.erlaubt:
                    actSelektionErlaubt = ModulObjectRight.appendRechteSel(actSelektionErlaubt, selektion);
                    break;
            }
        }

        /// <summary>
        /// Returns leereSelektion when nothing is allowed. Otherwise the result is: allowed AND
        /// NOT(prohibited) AND the object ID filter, plus the address filter (when the object has
        /// an address field and no opt-out), the owner filter (unless actNoUserFilter is set),
        /// non-deleted rows, and the archive rule.
        /// </summary>
        private string getSelEinzeln(archivAuswahl arcAuswahl = archivAuswahl.nurAktive)
        {
            // gesamte selektion erstellen
            if (!istErlaubt())
            {
                return ModulDatenbank.leereSelektion;
            }
            else
            {
                // NOT(...) is added only when a prohibition exists; leereSelektion in the
                // prohibited filter means nothing is prohibited.
                string selektion = actSelektionErlaubt;

                // Verbotene Selektion abziehen
                if (actSelektionVerboten != ModulDatenbank.leereSelektion)
                {
                    selektion = ModulDatenbank.appendBedingung(selektion, "NOT (" + actSelektionVerboten + ")", "AND");
                }

                // Objektselektion
                selektion = ModulDatenbank.appendBedingung(selektion, actObjekt.getIDObjektSelektion(), "AND");

                // Adressfilter
                if (!string.IsNullOrEmpty(actObjekt.actAddressField) && !actObjekt.actNoAdressFilter)
                {
                    selektion = ModulDatenbank.appendBedingung(selektion, actBenutzer.getAdressFilter(actObjekt.actAddressField), "AND");
                }

                // sichtbare Besitzer
                if (!actObjekt.actNoUserFilter)
                {
                    selektion = ModulDatenbank.appendBedingung(selektion, ModulRechtebrimeVex.getBesitzerSelektion(actBenutzer), "AND");
                }

                // gelöschete Datensätze nicht anzeigen
                selektion = ModulDatenbank.appendBedingung(selektion, "system_delete_at IS NULL", "AND");

                // Customer-portal users get the stricter archive handling on every object except
                // active contracts and documents.
                bool istPortalBenutzer = actBenutzer.istKundenportalBenutzer() && actObjekt.actID != ClassObject.IDObjektVerträgeAktive
                    && actObjekt.actID != ClassObject.IDObjektDokumente;
                // nurAktive keeps rows with no archive date or one in the future. aktiveUndArchiv
                // has no archive limit, except that portal users still see only active rows.
                // nurArchiv gives portal users nothing and gives others the rows archived up to
                // now.
                switch (arcAuswahl)
                {
                    case archivAuswahl.nurAktive:
                        // archivierte Datensätze nicht anzeigen
                        selektion = ModulDatenbank.appendBedingung(selektion, "system_ArchivDatum IS NULL OR system_ArchivDatum>getDate()", "AND");
                        break;
                    case archivAuswahl.aktiveUndArchiv:
                        if (istPortalBenutzer)
                        {
                            // archivierte Datensätze nicht anzeigen
                            selektion = ModulDatenbank.appendBedingung(selektion, "system_ArchivDatum IS NULL OR system_ArchivDatum>getDate()", "AND");
                        }
                        break;
                    case archivAuswahl.nurArchiv:
                        if (istPortalBenutzer)
                        {
                            selektion = ModulDatenbank.leereSelektion;
                        }
                        else if (!istPortalBenutzer)
                        {
                            selektion = ModulDatenbank.appendBedingung(selektion, "system_ArchivDatum<=getDate()", "AND");
                        }
                        break;
                }
                return selektion;
            }
        }

        public string getSelektion(archivAuswahl arcAuswahl = archivAuswahl.nurAktive)
        {
            return getSelEinzeln(arcAuswahl);
        }

        /// <summary>
        /// An empty prohibited filter comes from a prohibiting right without a selection, which
        /// prohibits all rows.
        /// </summary>
        public bool istSchonAllesVerboten()
        {
            return string.IsNullOrEmpty(actSelektionVerboten);
        }

        public bool istErlaubt()
        {
            return !istSchonAllesVerboten() && actSelektionErlaubt != ModulDatenbank.leereSelektion;
        }
    }

    public class ClassObjectRight
    {
        public enum typValueCompare
        {
            gleich,
        }

        public ClassObject actObject;
        public ClassRight actRecht;
        public ClassProperty actSelectionProp;
        public typValueCompare actComparer;
        public object[] actSelectionValues;

        public string actZusatzSelektion = "";
        public bool actbrimeVex;

        public ClassObjectRight()
        {
        }

        /// <summary>
        /// Every right starts as verboten for the group; without a record it stays that way and has
        /// no selection.
        /// </summary>
        public ClassObjectRight(ClassGroup group, ClassObject objekt, ClassDbRecord right)
        {
            actObject = objekt;
            actSelectionProp = null;
            actSelectionValues = null;

            actRecht = new ClassRight(group.actID, ClassRight.typRecht.verboten);
            if (right != null)
            {
                actRecht.actRead = ModulRight.doGetRecht(right, "rightRead");
                actRecht.actWrite = ModulRight.doGetRecht(right, "rightWrite");
                actRecht.actDelete = ModulRight.doGetRecht(right, "rightDelete");

                actZusatzSelektion = ModulDatentypen.nzStr(right.getValue("selection"));

                // Record type 2 marks an Dorbenex right; those are evaluated by the Dorbenex rights
                // system.
                actbrimeVex = ModulDatentypen.nzInt(right.getValue("system_recordtyp")) == (int)ModulDatenbank.RecordTyp.brimeVex;

                // With a selectionField, the right covers only rows whose field holds one of the
                // comma-separated values. Each value is parsed in the property's user datatype and
                // converted to its database type; for example, "1,2" yields two values.
                string selektionField = ModulDatentypen.nzStr(right.getValue("selectionField"));
                if (!string.IsNullOrEmpty(selektionField))
                {
                    actSelectionProp = objekt.findProperty(selektionField);
                    actComparer = (typValueCompare)ModulDatentypen.nzInt(right.getValue("selectionComparer"));
                    string[] werte = ModulDatentypen.nzStr(right.getValue("selectionValues")).Split(',');
                    actSelectionValues = new object[werte.Length];
                    int i = 0;
                    foreach (string wert in werte)
                    {
                        object val = ModulDatentypen.stringToDataNeutral(wert, actSelectionProp.actDatatypeUser);
                        val = ModulDatentypen.konvertData(val, actSelectionProp.actDatatypeUser, actSelectionProp.actDatatypeDb);
                        actSelectionValues[i++] = val;
                    }
                }
            }
        }


        /// <summary>
        /// Starts from "" (all rows), or from "&lt;field&gt; in (v1,v2)" built from the value list.
        /// It then ANDs the extra filter, the object ID filter when inclObjFilter is set, and the
        /// object's own extra selection. An empty value list returns leereSelektion at once; an
        /// unknown comparer starts from leereSelektion.
        /// </summary>
        public string getSelektion(ClassUser benutzer, bool inclObjFilter = false)
        {
            string selektion;
            if (actSelectionProp == null)
            {
                selektion = "";
            }
            else
            {
                if (actSelectionValues.Length == 0)
                {
                    return ModulDatenbank.leereSelektion;
                }
                else
                {
                    switch (actComparer)
                    {
                        case typValueCompare.gleich:
                            string s = "";
                            foreach (object val in actSelectionValues)
                            {
                                string dbVal = benutzer.actDatenordner.actDb.objToSqlConst(val);
                                if (!string.IsNullOrEmpty(s))
                                {
                                    s += ",";
                                }
                                s += dbVal;
                            }
                            selektion = actSelectionProp.actDbSource + " in (" + s + ")";
                            break;
                        default:
                            selektion = ModulDatenbank.leereSelektion;
                            break;
                    }
                }
            }

            // Maps user placeholders to address fields before platzhalterErsetzen fills them from
            // the user's address: {benutzer.id} -> {system_id}, {benutzer.agentur} -> {idagentur},
            // any other {benutzer.x} -> {x}. The two specific rules must run before the generic
            // one, or {benutzer.id} would become {id}.
            string zusatz = Regex.Replace(actZusatzSelektion, "{benutzer\\.id}", "{system_id}", RegexOptions.IgnoreCase);
            zusatz = Regex.Replace(zusatz, "{benutzer\\.agentur}", "{idagentur}", RegexOptions.IgnoreCase);
            zusatz = Regex.Replace(zusatz, "{benutzer\\.", "{", RegexOptions.IgnoreCase);
            zusatz = zusatz.Replace("{adressList}", benutzer.getAdressList());
            zusatz = ModulDatenordner.platzhalterErsetzen(zusatz, benutzer.actAdresse, false);
            selektion = ModulDatenbank.appendBedingung(selektion, zusatz, "AND");

            if (inclObjFilter)
            {
                selektion = ModulDatenbank.appendBedingung(selektion, actObject.getIDObjektSelektion(), "AND");
            }
            selektion = ModulDatenbank.appendBedingung(selektion, actObject.actZusatzSelection, "AND");

            return selektion;
        }

        public ClassRight.typRecht getRecht(ClassRight.typRechteTyp rechtAuswahl)
        {
            return actRecht.getRecht(rechtAuswahl);
        }

        // Prüft ob die angegebene Zeile der Eigenschaft entspricht
        public bool recordIsSelected(ClassDbRecord record)
        {
            string strVal;

            // The record's object must exist and be this right's object or one of its derivations.
            // Without a selection property that is enough; otherwise the record's field value, as
            // a neutral string, must equal one of the values.
            string IDobjekt = ModulDatentypen.nzStr(record.getValue("system_idobject"));
            ClassObject objekt = actObject.actDatenordner.getObject(IDobjekt, false);
            if (objekt == null)
            {
                return false;
            }
            if (!objekt.istAbleitungOderGleich(actObject.actID))
            {
                return false;
            }

            if (actSelectionProp == null)
            {
                return true;
            }

            strVal = ModulDatentypen.dataToStringNeutral(record.getValue(actSelectionProp.actDbSource), actSelectionProp.actDatatypeDb);
            foreach (object val in actSelectionValues)
            {
                switch (actComparer)
                {
                    case typValueCompare.gleich:
                        if (ModulDatentypen.dataToStringNeutral(val, actSelectionProp.actDatatypeDb) == strVal)
                        {
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Per-property right of one group. Read, write and delete default to verboten and are taken
    /// from the record, together with the property ID, when a record is given.
    /// </summary>
    public class ClassPropertyRight
    {
        public string actIDObjekt;
        public ClassObject actObject;
        public string actIDProperty;
        public ClassRight actRecht;
        public bool actbrimeVex;

        public ClassPropertyRight(ClassGroup group, string IDObjekt, ClassObject objekt, ClassDbRecord right)
        {
            actIDObjekt = IDObjekt;
            actObject = objekt;

            actRecht = new ClassRight(group.actID, ClassRight.typRecht.verboten);
            if (right != null)
            {
                actIDProperty = ModulDatentypen.nzStr(right.getValue("IDProperty"));
                actRecht.actRead = ModulRight.doGetRecht(right, "rightRead");
                actRecht.actWrite = ModulRight.doGetRecht(right, "rightWrite");
                actRecht.actDelete = ModulRight.doGetRecht(right, "rightDelete");

                actbrimeVex = ModulDatentypen.nzInt(right.getValue("system_recordtyp")) == (int)ModulDatenbank.RecordTyp.brimeVex;
            }
        }

    }
}
