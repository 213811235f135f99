/*
 * Defines the rights model and checks a user's right on an object or a single record. Rights
 * combine through updateRecht: verboten always wins, erlaubt only lifts an undecided standard, and
 * standard changes nothing. checkRecht loads the object and record and hands off to the
 * object-right and record-right helpers.
 */
namespace garmeTo
{
    public class ClassRight
    {
        public enum typRechteTyp
        {
            read = 1,
            write,
            delete
        }
        /// <summary>
        /// standard means no decision yet; checkDatensatzRecht grants access only for erlaubt.
        /// </summary>
        public enum typRecht
        {
            verboten = 0,
            erlaubt = 1,
            standard = 3
        }


        public ClassRight.typRecht actRead;
        public ClassRight.typRecht actWrite;
        public ClassRight.typRecht actDelete;
        public ClassRight.typRecht actInsert;
        public string actIDGroup = "";

        /// <summary>
        /// All four rights start at the same value, verboten unless another is given.
        /// </summary>
        public ClassRight(string IDGroup, typRecht standard = ClassRight.typRecht.verboten)
        {
            actIDGroup = IDGroup;

            actRead = standard;
            actWrite = standard;
            actDelete = standard;
            actInsert = standard;
        }

        /// <summary>
        /// actInsert has no typRechteTyp value, so it is never returned here; any other selector
        /// yields verboten.
        /// </summary>
        public typRecht getRecht(typRechteTyp rechtAuswahl)
        {
            switch (rechtAuswahl)
            {
                case ClassRight.typRechteTyp.read:
                    return actRead;
                case ClassRight.typRechteTyp.write:
                    return actWrite;
                case ClassRight.typRechteTyp.delete:
                    return actDelete;
                default:
                    return ClassRight.typRecht.verboten;
            }

        }
    }



    public static class ModulRight
    {
        /// <summary>
        /// Any integer is cast, including values not named in typRecht; updateRecht then leaves the
        /// current right unchanged.
        /// </summary>
        public static ClassRight.typRecht doGetRecht(ClassDbRecord right, string feld)
        {
            int wert = ModulDatentypen.nzInt(right.getValue(feld));
            return (ClassRight.typRecht)wert;
        }

        /// <summary>
        /// Example: standard with erlaubt gives erlaubt, erlaubt with verboten gives verboten, and
        /// verboten with erlaubt stays verboten.
        /// </summary>
        public static ClassRight.typRecht updateRecht(ClassRight.typRecht recht, ClassRight.typRecht zusatzRecht)
        {
            switch (zusatzRecht)
            {
                case ClassRight.typRecht.standard:
                    return recht;
                case ClassRight.typRecht.erlaubt:
                    if (recht == ClassRight.typRecht.standard)
                    {
                        return ClassRight.typRecht.erlaubt;
                    }
                    return recht;
                case ClassRight.typRecht.verboten:
                    return ClassRight.typRecht.verboten;
                default:
                    return recht;
            }

        }

        /// <summary>
        /// Returns false for an unknown object. An empty IDInstanz checks the object right;
        /// otherwise the record is loaded by system_id, and a missing record gives false.
        /// </summary>
        public static bool checkRecht(ClassUser benutzer, string IDObjekt,string IDInstanz, ClassRight.typRechteTyp rechtAuswahl)
        {
            ClassDbRecord record;
            ClassObject def = benutzer.actDatenordner.getObject(IDObjekt, false);
            if (def==null) return false;

            if (string.IsNullOrEmpty(IDInstanz))
            {
                //Objektrecht prüfen
                return ModulObjectRight.getObjectRight(benutzer, def, rechtAuswahl).istErlaubt();
            }

            //Datensatz wird geladen
            record= benutzer.actDatenordner .actDb .loadRecord (def .actDbSource ,IDInstanz ,"*","system_id" );
            if (record == null) return false;

            return checkDatensatzRecht(benutzer, record, rechtAuswahl,true);
        }

        /// <summary>
        /// The owner check runs only when inclBesitzer is true. After it, the general record right
        /// must be exactly erlaubt, so standard counts as denied.
        /// </summary>
        public static bool checkDatensatzRecht(ClassUser benutzer, ClassDbRecord record, ClassRight.typRechteTyp rechtAuswahl, bool inclBesitzer)
        {
            //Besitzer prüfen
            if (inclBesitzer && !ModulRechtebrimeVex.checkInBesitzerListe(benutzer, record))
            {
                return false;
            }
            //Datensatzrecht prüfen
            if (garmeTo.ModulObjectRight.getAllgemeineDatensatzRecht(benutzer,record,rechtAuswahl)!= garmeTo.ClassRight.typRecht .erlaubt )
            {
                return false;
            }
            return true;
        }
    }
}
