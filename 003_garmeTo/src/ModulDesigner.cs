using System.Collections.Generic;

namespace garmeTo
{
    /// <summary>
    /// Funktionen für den Designer (Objektrechte, Eigenschaften und Relationen eines Objekts)
    /// </summary>
    public static class ModulDesigner
    {
        /// <summary>
        /// fügt die Objektrechte des Benutzers als Spalten in den Datensatz ein
        /// </summary>
        /// <param name="schreibschutz">wenn gegeben (zB im Such-Editor) wird Schreiben / Löschen nicht erlaubt</param>
        public static void objektRechteEinfügen(ClassUser benutzer, garmeTo.ClassObject def, ClassDbRecord objekt, bool schreibschutz)
        {
            ClassObjectRightGesamt recht = ModulObjectRight.getObjectRight(benutzer, def, ClassRight.typRechteTyp.read);
            objekt.setValue("read_right", recht.istErlaubt());

            recht = ModulObjectRight.getObjectRight(benutzer, def, ClassRight.typRechteTyp.write);
            objekt.setValue("write_right", !schreibschutz && recht.istErlaubt());

            recht = ModulObjectRight.getObjectRight(benutzer, def, ClassRight.typRechteTyp.delete);
            objekt.setValue("delete_right", !schreibschutz && recht.istErlaubt());
        }

        /// <summary>
        /// gibt die Eigenschaften eines Objekts inkl. Schreibschutz für den Benutzer zurück.
        /// </summary>
        /// <param name="benutzer">der Benutzer selbst</param>
        /// <param name="IDObject">das Objekt für das die Properties geliefert werden sollen</param>
        public static ClassDbRecordList getPropertiesEx(garmeTo.ClassUser benutzer, string IDObject)
        {
            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            Dictionary<string, ClassProperty> pars = objekt.getProperties(benutzer);

            ClassDbRecordList output = new ClassDbRecordList();
            foreach (KeyValuePair<string, ClassProperty> eintrag in pars)
            {
                ClassProperty par = eintrag.Value;
                ClassDbRecord sendPar = par.actRecord.copy();

                ClassRight.typRecht recht = ModulPropertyRight.getPropertyRight(benutzer, objekt, par, ClassRight.typRechteTyp.write);
                sendPar.setValue("schreibschutz", recht != ClassRight.typRecht.erlaubt);

                output.Add(sendPar);
            }
            return output;
        }

        /// <summary>
        /// gibt die Relationen eines Objekts sortiert nach Name zurück.
        /// </summary>
        /// <param name="benutzer">der Benutzer selbst</param>
        /// <param name="IDObject">das Objekt für das die Relationsbeschreibung geliefert werden soll</param>
        public static ClassDbRecordList getRelationsEx(garmeTo.ClassUser benutzer, string IDObject)
        {
            SortedDictionary<string, ClassRelation> relationen = new SortedDictionary<string, ClassRelation>();
            foreach (KeyValuePair<string, ClassRelation> eintrag in benutzer.actDatenordner.getObject(IDObject, true).getRelations(benutzer))
            {
                ClassRelation rel = eintrag.Value;
                relationen.Add(rel.actName + "," + rel.actID, rel);
            }

            ClassDbRecordList output = new ClassDbRecordList();
            foreach (ClassRelation relation in relationen.Values)
            {
                output.Add(relation.getRecord());
            }
            return output;
        }
    }
}
