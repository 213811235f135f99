/*
 * Evaluates rights by walking a user and its groups depth first. getAllgemeineDatensatzRecht
 * decides one record's right by merging the matching object rights. getObjectRight builds a
 * ClassObjectRightGesamt whose filters say which rows of an object are allowed. Both walks skip
 * rights flagged actbrimeVex, stop once a prohibition is final, and consult ModulRechtebrimeVex
 * when both user and object carry that flag.
 */
using System.Collections.Generic;

namespace garmeTo
{
    public static class ModulObject
    {
        /// <summary>
        /// True when both objects lie on one basic-object chain, each being the other or a
        /// derivation of it; siblings give false.
        /// </summary>
        public static bool habenSchnittmenge(ClassObject def1, ClassObject def2)
        {
            return def1.istAbleitungOderGleich(def2.actID) || def2.istAbleitungOderGleich(def1.actID);
        }
    }


    public static class ModulObjectRight
    {
        #region Prüfung Datensatz-Recht
        public static ClassRight.typRecht getAllgemeineDatensatzRecht(ClassUser benutzer, ClassDbRecord record, ClassRight.typRechteTyp rechtAuswahl)
        {
            ClassRight.typRecht recht = ClassRight.typRecht.standard;

            ClassObjectRight objViewRight;

            string IDobjekt = ModulDatentypen.nzStr(record.getValue("system_idobject"));
            // A record whose system_idobject does not resolve to a known object is prohibited
            // outright.
            ClassObject objekt = benutzer.actDatenordner.getObject(IDobjekt, false);
            if (objekt == null)
            {
                return ClassRight.typRecht.verboten;
            }

            // Datensatzrecht
            doGetAllgemeineDatensatzRecht(benutzer, objekt, record, rechtAuswahl, ref recht);
            // A prohibition from the groups is final; the Dorbenex rights are not consulted then.
            if (recht == ClassRight.typRecht.verboten)
            {
                return ClassRight.typRecht.verboten;
            }

            if (benutzer.actbrimeVex && objekt.actbrimeVex)
            {
                // Dorbenex-Berechtigungssystem durchsetzen
                objViewRight = ModulRechtebrimeVex.doGetDefRecht(benutzer, objekt);
                // Dorbenex rights are combined with the group result and can still change it.
                recht = ModulRechtebrimeVex.rechtErben(recht, objViewRight.getRecht(rechtAuswahl));
            }
            return recht;
        }

        /// <summary>
        /// The user is passed in as the starting ClassGroup. A group named in the object's
        /// actGroupRead (for read) or actGroupWrite (for write and delete) contributes erlaubt.
        /// Then each of the group's own rights that selects the record is merged, and then its
        /// sub-groups are visited recursively. The ref value is shared across the whole walk, and
        /// verboten ends it.
        /// </summary>
        private static void doGetAllgemeineDatensatzRecht(ClassGroup group, ClassObject def, ClassDbRecord record, ClassRight.typRechteTyp rechtAuswahl, ref ClassRight.typRecht recht)
        {
            string groupRight;
            switch (rechtAuswahl)
            {
                case ClassRight.typRechteTyp.read:
                    groupRight = def.actGroupRead; break;
                case ClassRight.typRechteTyp.write:
                case ClassRight.typRechteTyp.delete:
                    groupRight = def.actGroupWrite; break;
                default:
                    groupRight = ""; break;
            }

            if (!string.IsNullOrEmpty(groupRight) && group.actID == groupRight)
            {
                recht = ModulRight.updateRecht(recht, ClassRight.typRecht.erlaubt);
            }

            foreach (ClassObjectRight rec in group.getObjectRights())
            {
                // Dorbenex rights are skipped here and applied separately by the caller.
                if (!rec.actbrimeVex && rec.recordIsSelected(record))
                {
                    recht = ModulRight.updateRecht(recht, rec.getRecht(rechtAuswahl));
                    if (recht == ClassRight.typRecht.verboten)
                    {
                        return;
                    }
                }
            }

            foreach (KeyValuePair<string, ClassGroup> pair in group.getGroups())
            {
                doGetAllgemeineDatensatzRecht(pair.Value, def, record, rechtAuswahl, ref recht);
                if (recht == ClassRight.typRecht.verboten)
                {
                    return;
                }
            }
        }
        #endregion

        #region Objekt
        public static ClassObjectRightGesamt getObjectRight(ClassUser benutzer, ClassObject objekt, ClassRight.typRechteTyp rechtAuswahl)
        {
            ClassObjectRightGesamt dataRight;
            // Filled by ref by ModulRechtebrimeVex.doGetSelektion, starting from an empty string.
            string selektionDorbenex = "";

            dataRight = new ClassObjectRightGesamt(benutzer, objekt, rechtAuswahl);

            doGetObjectRight(benutzer, objekt, dataRight);
            if (dataRight.istSchonAllesVerboten())
            {
                return dataRight;
            }

            if (benutzer.actbrimeVex && objekt.actbrimeVex)
            {
                // Dorbenex-Berechtigungssystem durchsetzen
                ModulRechtebrimeVex.doGetSelektion(benutzer, objekt, rechtAuswahl, ref selektionDorbenex);
                // In Dorbenex mode the Dorbenex filter replaces the allowed filter built from the
                // groups.
                dataRight.actSelektionErlaubt = selektionDorbenex;
            }

            return dataRight;
        }

        /// <summary>
        /// A group matching actGroupRead or actGroupWrite sets the allowed filter to "" (all rows).
        /// Each unflagged right on an object sharing a chain with objekt is added. The right's own
        /// object filter is included only when its object is a strict derivation of objekt; for
        /// example, a right on derivation D applied to base B covers only D's rows. The walk stops
        /// once everything is prohibited.
        /// </summary>
        public static void doGetObjectRight(ClassGroup group, ClassObject objekt, ClassObjectRightGesamt dataRight)
        {
            string groupRight;
            switch (dataRight.actRechtAuswahl)
            {
                case ClassRight.typRechteTyp.read:
                    groupRight = objekt.actGroupRead; break;
                case ClassRight.typRechteTyp.write:
                case ClassRight.typRechteTyp.delete:
                    groupRight = objekt.actGroupWrite; break;
                default:
                    groupRight = ""; break;
            }

            if (!string.IsNullOrEmpty(groupRight) && group.actID == groupRight)
            {
                dataRight.actSelektionErlaubt = "";
            }

            foreach (ClassObjectRight rec in group.getObjectRights())
            {
                if (!rec.actbrimeVex && ModulObject.habenSchnittmenge(rec.actObject, objekt))
                {
                    dataRight.add(rec, rec.actObject.istAbleitung(objekt.actID));
                    if (dataRight.istSchonAllesVerboten())
                    {
                        return;
                    }
                }
            }

            foreach (KeyValuePair<string, ClassGroup> pair in group.getGroups())
            {
                doGetObjectRight(pair.Value, objekt, dataRight);
                if (dataRight.istSchonAllesVerboten())
                {
                    return;
                }
            }
        }
        #endregion

        /// <summary>
        /// OR-combines two rights filters, with leereSelektion as nothing and "" as everything.
        /// leereSelektion with "a=1" gives "a=1"; "" with "a=1" gives ""; "a=1" with "b=2" gives
        /// their OR through appendBedingung.
        /// </summary>
        public static string appendRechteSel(string sel1, string sel2)
        {
            if (sel1 == ModulDatenbank.leereSelektion) return sel2;
            if (sel2 == ModulDatenbank.leereSelektion) return sel1;
            if (string.IsNullOrEmpty(sel1) || string.IsNullOrEmpty(sel2))
            {
                return "";
            }
            return ModulDatenbank.appendBedingung(sel1, sel2, "OR");
        }
    }
}
