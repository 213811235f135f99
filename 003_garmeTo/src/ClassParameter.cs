/*
 * Holds INI-style settings as section/field/value entries and converts them to and from text.
 * Entries are keyed case-insensitively by section and field. newParams parses text line by line: a
 * bracketed line starts a section, a line with "=" adds a field to the current section, and any
 * other line is ignored. getPara and setPara convert values through ModulDatentypen's neutral
 * string form. For text and memo values they also call ModulString.returnsKodieren, with its first
 * flag true when reading and false when writing. getParaString writes the entries back grouped by
 * section, and savePara and loadPara move that text through ModulDatei with a password.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeTo
{
    /// <summary>
    /// actAbschnitt and actFeld keep their original spelling; only the dictionary key is
    /// lowercased.
    /// </summary>
    public class ClassParameterEintrag
    {
        public String actAbschnitt;
        public String actFeld;
        public String actDaten;

        public ClassParameterEintrag(String abschnitt, String feld, String daten)
        {
            actAbschnitt = abschnitt;
            actFeld = feld;
            actDaten = daten;
        }
    }

    public class ClassParameter
    {
        /// <summary>
        /// The key comes from getKey. For example, field "Name" under "[Allg]" is stored as
        /// "allg/name".
        /// </summary>
        public Dictionary<string, ClassParameterEintrag> actParameter = new Dictionary<string, ClassParameterEintrag>();
        /// <summary>
        /// Used both for splitting and for writing. Text whose line ends differ from
        /// Environment.NewLine is read as one long line.
        /// </summary>
        private string actUmbruchZeichen = Environment.NewLine;

        #region Konstruktoren
        public ClassParameter() { }

        public ClassParameter(string paraString)
        {
            newParams(paraString);
        }

        private void newParams(string paraString)
        {
            int Index;
            String Zeile;
            String Abschnitt = "";

            // Parsing replaces every earlier entry. Fields that come before any section line go
            // into the section "".
            actParameter.Clear();
            while (!String.IsNullOrEmpty(paraString))
            {
                Index = paraString.IndexOf(actUmbruchZeichen);
                if (Index == -1)
                {
                    Zeile = paraString;
                    paraString = "";
                }
                else
                {
                    Zeile = paraString.Substring(0, Index);
                    paraString = paraString.Substring(Index + actUmbruchZeichen.Length);
                }
                if (!String.IsNullOrEmpty(Zeile))
                {
                    // The line must start with "[" and end with "]" exactly, with no surrounding
                    // spaces. "[]" selects the empty section.
                    if ((Zeile.Substring(0, 1) == "[") && (Zeile.Substring(Zeile.Length - 1, 1) == "]"))
                    {
                        Abschnitt = Zeile.Substring(1, Zeile.Length - 2);
                    }
                    else
                    {
                        // The line is split at the first "=", so "a=b=c" gives field "a" and value
                        // "b=c". Neither part is trimmed.
                        Index = Zeile.IndexOf("=");
                        if (Index != -1)
                        {
                            ClassParameterEintrag Eintrag;
                            String Feld = Zeile.Substring(0, Index);
                            String Daten = Zeile.Substring(Index + 1);
                            string Key = getKey(Abschnitt, Feld);
                            // If a key appears twice, including spellings that differ only in
                            // case, the first occurrence is kept.
                            if (!actParameter.ContainsKey(Key))
                            {
                                Eintrag = new ClassParameterEintrag(Abschnitt, Feld, Daten);
                                actParameter.Add(Key, Eintrag);
                            }
                        }
                    }
                }
            }
        }
        #endregion
        private string getKey(string abschnitt, string feld)
        {
            return (abschnitt.ToLower() + "/" + feld.ToLower());
        }
        #region Parameter-Methoden
        public bool existPara(String abschnitt, String feld)
        {
            string Key = getKey(abschnitt, feld);
            return actParameter.ContainsKey(Key);
        }
        public void removePara(String abschnitt, String feld)
        {
            string Key = getKey(abschnitt, feld);
            // Removing an entry that does not exist does nothing.
            if (actParameter.ContainsKey(Key))
            {
                actParameter.Remove(Key);
            }
        }

        public object getPara(String abschnitt, String feld, ModulDatentypen.dbFeldTyp typ, object standard = null, bool ommitTypeErrors = false)
        {
            string Key = getKey(abschnitt, feld);
            if (!actParameter.ContainsKey(Key))
            {
                // A missing entry returns standard as given, without any conversion.
                return standard;
            }
            String Daten = actParameter[Key].actDaten;
            if ((typ == ModulDatentypen.dbFeldTyp.typText) || (typ == ModulDatentypen.dbFeldTyp.typMemo))
            {
                ModulString.returnsKodieren(ref Daten, true, false);
            }
            try
            {
                return ModulDatentypen.stringToDataNeutral(Daten, typ);
            }
            catch(Exception)
            {
                if (ommitTypeErrors)
                {
                    return standard;
                }
                else
                {
                    throw;
                }
            }
        }

        public void setPara(String abschnitt, String feld, ModulDatentypen.dbFeldTyp typ, Object obj)
        {
            ClassParameterEintrag Eintrag;
            String Daten = ModulDatentypen.dataToStringNeutral(obj, typ);
            if ((typ == ModulDatentypen.dbFeldTyp.typText) || (typ == ModulDatentypen.dbFeldTyp.typMemo))
            {
                ModulString.returnsKodieren(ref Daten, false, false);
            }

            string Key = getKey(abschnitt, feld);
            // An existing entry keeps its stored section and field spelling; only the value is
            // replaced.
            if (actParameter.ContainsKey(Key))
            {
                Eintrag = actParameter[Key];
                Eintrag.actDaten = Daten;
            }
            else
            {
                Eintrag = new ClassParameterEintrag(abschnitt, feld, Daten);
                actParameter.Add(Key, Eintrag);
            }
        }
        #endregion
        public String getParaString()
        {
            String Ergebnis = "";
            String Abschnitt = "";
            // Entries are sorted only by section name. Within one section they follow the
            // dictionary's enumeration order.
            var sortiert = actParameter.OrderBy(keyValue => keyValue.Value.actAbschnitt).Select(keyValue => keyValue.Value);
            foreach (var paraEintrag in sortiert)
            {
                // Abschnitt starts as "", so entries of section "" are written before any header
                // and without brackets. newParams reads them back into section "".
                if (paraEintrag.actAbschnitt != Abschnitt)
                {
                    // Sections are separated by a blank line. For example, x=1 in A and y=2 in B
                    // give "[A]", "x=1", "", "[B]", "y=2" as lines.
                    if (!String.IsNullOrEmpty(Ergebnis)) { Ergebnis += actUmbruchZeichen + actUmbruchZeichen; }
                    Ergebnis += "[" + paraEintrag.actAbschnitt + "]";
                    Abschnitt = paraEintrag.actAbschnitt;
                }
                // Also puts a line break between a section header and its first field.
                if (!String.IsNullOrEmpty(Ergebnis)) { Ergebnis += actUmbruchZeichen; }
                Ergebnis += paraEintrag.actFeld + "=" + paraEintrag.actDaten;
            }
            return Ergebnis;
        }
        public void savePara(String datei, String password)
        {
            ModulDatei.saveText(datei, getParaString(), password);
        }

        public void loadPara(String datei, String password)
        {
            String Daten = ModulDatei.loadText(datei, password);
            // The loaded text replaces every current entry.
            newParams(Daten);
        }
    }
}
