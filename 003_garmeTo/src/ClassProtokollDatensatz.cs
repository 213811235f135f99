/*
 * Keeps a per-record change log: a list of save events (time, user, info, extended-rights flag)
 * and, for each bound field name, a newest-first list of the texts that field held at those saves.
 * ClassProtokollDatensatz parses the tab-separated text form in its constructor, is updated
 * through addSave and addChange, and writes itself back with getChangeList, which assigns the
 * 1-based save numbers that field lines refer to. Changes hold references to saves in actSaves, so
 * a save must be parsed or added before any change that points at it.
 * ClassStaticProtokoll.loadProtokoll reads a record's stored log and turns it into one display
 * record per logged property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SslCertBinding.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace garmeTo
{
    /// <summary>
    /// One save event; several field changes may reference the same instance.
    /// </summary>
    public class ClassProtokollSave
    {
        public DateTime actDatum;
        public int actMillisekunden;
        public string actIDBenutzer;
        public bool actErweiterteRechte;
        public string actInfo;
        /// <summary>
        /// Scratch value for getChangeList: -2 means unused, -1 means referenced by a written
        /// change, and 0 or more is the 0-based position among the written saves; parsing sets it
        /// to 0.
        /// </summary>
        public int actIndex;
    }

	/// <summary>
	/// Pairs a field's text with the save at which it was recorded.
	/// </summary>
	public class ClassProtokollChange
	{
		public ClassProtokollSave actSave;
		public string actText;
	}

    public class ClassProtokollFeld
    {
        public string actGebundenesFeld;
        /// <summary>
        /// Number of older changes dropped from the list; getChangeList adds trimmed changes to it,
        /// and loadProtokoll reports it as delCount.
        /// </summary>
        public int actCountDel;
        /// <summary>
        /// Kept newest first by addChange; getLastText reads index 0.
        /// </summary>
        public List<ClassProtokollChange> actÄnderungen = new List<ClassProtokollChange>();

        public ClassProtokollFeld(string gebundenAn)
        {
            actGebundenesFeld = gebundenAn;
        }
    }

    public class ClassProtokollDatensatz
    {
        /// <summary>
        /// Format version written by getChangeList; the parser accepts any version from 0 up to
        /// this value.
        /// </summary>
        private const int actProtokollVersion = 3;

        /// <summary>
        /// Order matters: written save numbers follow this list's order, and addSave puts new saves
        /// at the front.
        /// </summary>
        public List<ClassProtokollSave> actSaves = new List<ClassProtokollSave>();
        /// <summary>
        /// Keys read by the constructor are lowercased, while addChange stores gebundenAn as given;
        /// the default dictionary comparer makes lookups case-sensitive.
        /// </summary>
        public Dictionary<string, ClassProtokollFeld> actFelder = new Dictionary<string, ClassProtokollFeld>();

        /// <summary>
        /// Expected layout: a version line, one line per save, an empty line, then one line per
        /// field holding the name, the deleted count (from version 1), and pairs of 1-based save
        /// number and encoded text, all tab-separated. An empty string yields an empty log; a
        /// non-numeric or out-of-range version throws.
        /// </summary>
        public ClassProtokollDatensatz(string liste)
        {
            if (liste == "") return;

            string wert;
            int pos;
            string part;
            int saveNr;
            ClassProtokollFeld lastFeld = null;
            ClassProtokollChange change;
            string gebundenAn;
            int version;


            StringReader l = new StringReader(liste);
            wert = l.ReadLine();
            if (!ModulString.IsNumeric(wert))
            {
                throw new Exception("Ungültiger Protokoll-Eintrag");
            }

            version = Convert.ToInt32(wert);
            if (version < 0 | version > actProtokollVersion)
            {
                throw new Exception("Ungültige Protokoll-Version");
            }

            // Before version 3 a bare "\n" belonged to a value rather than ending a line, so it
            // becomes "¶" while "\r\n" is kept, and ReadLine no longer splits such a value.
            // Example: "a\nb\r\n" becomes "a¶b\r\n". The reader is then recreated and the version
            // line skipped again.
            if (version < 3)
            {
                //alte Version
                string sep = "</n>";
                liste = liste.Replace("\r\n", sep);
                liste = liste.Replace("\n", "¶");
                liste = liste.Replace(sep, "\r\n");
                l = new StringReader(liste);
                wert = l.ReadLine();
            }


            // Save section, ending at the first empty line or at the end of the text. A line
            // missing a required tab ends the whole constructor, leaving actFelder empty.
            for (; ; )
            {
                wert = l.ReadLine();
                if (string.IsNullOrEmpty(wert)) break;
                ClassProtokollSave save = new ClassProtokollSave();

                save.actIndex = 0;

                // A position of 0 means no tab was found; Left(pos - 1) takes the text before the
                // tab and Mid(pos + 1) the rest after it.
                pos = ModulString.StringsInStr(wert, "\t");
                if (pos == 0) return;
                part = ModulString.StringsLeft(wert, pos - 1);
                wert = ModulString.StringsMid(wert, pos + 1);

                save.actDatum = (DateTime)ModulDatentypen.stringToDataNeutral(part, ModulDatentypen.dbFeldTyp.typDatumUhrzeit);

                // Version 0 lines have no millisecond column, so actMillisekunden stays 0.
                if (version >= 1)
                {
                    pos = ModulString.StringsInStr(wert, "\t");
                    if (pos == 0) return;
                    part = ModulString.StringsLeft(wert, pos - 1);
                    wert = ModulString.StringsMid(wert, pos + 1);

                    save.actMillisekunden = Convert.ToInt32(part);
                }

                pos = ModulString.StringsInStr(wert, "\t");
                if (pos == 0) return;
                part = ModulString.StringsLeft(wert, pos - 1);
                wert = ModulString.StringsMid(wert, pos + 1);

                save.actIDBenutzer = part;

                // The info column may be the last one: with no further tab it takes the rest, and
                // the rights flag is then parsed from an empty string.
                pos = ModulString.StringsInStr(wert, "\t");
                if (pos == 0)
                {
                    part = wert;
                    wert = "";
                }
                else
                {
                    part = ModulString.StringsLeft(wert, pos - 1);
                    wert = ModulString.StringsMid(wert, pos + 1);
                }

                save.actInfo = part;

                save.actErweiterteRechte = Convert.ToBoolean(ModulDatentypen.stringToDataNeutral(wert, ModulDatentypen.dbFeldTyp.typJaNein));
                actSaves.Add(save);
            }

            // Field section, one line per field. Lines without a tab are skipped. Lines whose
            // deleted count is missing or non-numeric are skipped via continue, but their field
            // has already been created in actFelder.
            while (l.Peek() != -1)
            {
                wert = l.ReadLine();
                if (wert != "")
                {
                    pos = ModulString.StringsInStr(wert, "\t");
                    if (pos != 0)
                    {
                        // The key is lowercased, and a repeated name appends to the existing
                        // field.
                        gebundenAn = ModulString.StringsLeft(wert, pos - 1).ToLower();
                        wert = ModulString.StringsMid(wert, pos + 1);

                        if (actFelder.ContainsKey(gebundenAn))
                        {
                            lastFeld = actFelder[gebundenAn];
                        }
                        else
                        {
                            lastFeld = new ClassProtokollFeld(gebundenAn);
                            actFelder.Add(gebundenAn, lastFeld);
                        }
                        if (version >= 1)
                        {
                            pos = ModulString.StringsInStr(wert, "\t");
                            if (pos == 0) continue;
                            part = ModulString.StringsLeft(wert, pos - 1);
                            wert = ModulString.StringsMid(wert, pos + 1);

                            if (!ModulString.IsNumeric(part)) continue;
                            lastFeld.actCountDel = Convert.ToInt32(part);
                        }

                        // Reads save-number/text pairs until the line is used up; a missing tab or
                        // a non-numeric number ends the line.
                        while (wert != "")
                        {
                            change = new ClassProtokollChange();
                            pos = ModulString.StringsInStr(wert, "\t");
                            if (pos == 0) break;
                            part = ModulString.StringsLeft(wert, pos - 1);
                            wert = ModulString.StringsMid(wert, pos + 1);

                            if (!ModulString.IsNumeric(part)) break;
                            saveNr = Convert.ToInt32(part);
                            // Save numbers are 1-based positions in actSaves as read above,
                            // matching the index + 1 written by getChangeList.
                            change.actSave = actSaves[saveNr - 1];

                            // Versions 0 and 1 carry an extra column per change, which is read and
                            // discarded.
                            if (version < 2)
                            {
                                pos = ModulString.StringsInStr(wert, "\t");
                                if (pos == 0) break;
                                part = ModulString.StringsLeft(wert, pos - 1);
                                wert = ModulString.StringsMid(wert, pos + 1);
                            }

                            pos = ModulString.StringsInStr(wert, "\t");
                            if (pos == 0)
                            {
                                part = wert;
                                wert = "";
                            }
                            else
                            {
                                part = ModulString.StringsLeft(wert, pos - 1);
                                wert = ModulString.StringsMid(wert, pos + 1);
                            }


                            // Turns the stored text form back into the field value; getChangeList
                            // calls the same routine with false as the second argument when
                            // writing.
                            ModulString.returnsKodieren(ref part, true, true);
                            change.actText = part;

                            lastFeld.actÄnderungen.Add(change);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Creates a save and puts it at position 0 of actSaves, so the newest save comes first;
        /// both branches give the same result. Callers pass the returned save to addChange.
        /// </summary>
        public ClassProtokollSave addSave(DateTime datum, int millisekunden, string IDBenutzer, string info, bool erweiterteRechte)
        {
            ClassProtokollSave save = new ClassProtokollSave();
            save.actDatum = datum;
            save.actMillisekunden = millisekunden;
            save.actIDBenutzer = IDBenutzer;
            save.actErweiterteRechte = erweiterteRechte;
            save.actInfo = info;


            if (actSaves.Count == 0)
            {
                actSaves.Add(save);
            }
            else
            {
                actSaves.Insert(0, save);
            }
            return save;
        }

		/// <summary>
		/// Records text for gebundenAn at the given save, creating the field if needed. When the
		/// field has no changes yet and oldText is not empty, the old value is first stored under a
		/// new save dated DateTime.MinValue, so the log shows what the field held before its first
		/// logged change.
		/// </summary>
		public void addChange(ClassProtokollSave save, string gebundenAn, string text, string oldText = "")
		{
			ClassProtokollFeld thisFeld = findFeld(gebundenAn);
			if (thisFeld == null)
			{
				thisFeld = new ClassProtokollFeld(gebundenAn);
				actFelder.Add(gebundenAn, thisFeld);
			}

            if (thisFeld.actÄnderungen.Count == 0 && oldText!="")
            {
                ClassProtokollSave nottimeSave = addSave(DateTime.MinValue, 0, "", "", false);
                ClassProtokollChange nottimeChange = new ClassProtokollChange();

                nottimeChange.actSave = nottimeSave;
                nottimeChange.actText = oldText;
                thisFeld.actÄnderungen.Add(nottimeChange);

            }

            ClassProtokollChange newChange= new ClassProtokollChange();
            newChange.actSave = save;
            newChange.actText = text;

            //nach Zeit sortiert einfügen
            int i = 0;
            // Finds the first change strictly older than the new save (an earlier date, or an
            // equal date with fewer milliseconds) and inserts before it, keeping newest-first
            // order; changes with equal timestamps stay ahead of the new one. Example: with
            // changes at 10:05 and 10:00 and a new save at 10:03, the scan stops at i = 1 and the
            // change goes between them.
            foreach (ClassProtokollChange change in thisFeld.actÄnderungen)
            {
                if (change.actSave.actDatum<save.actDatum)
                {
                    break;
                }
                if (change.actSave.actDatum== save.actDatum & change.actSave.actMillisekunden < save.actMillisekunden)
                {
                    break;
                }

                i++;
            }
            // i equals Count when no older change exists, including when the list is empty, so the
            // change is appended.
            if (i >= thisFeld.actÄnderungen.Count)
            {
                thisFeld.actÄnderungen.Add(newChange);
            }
            else
            {
                thisFeld.actÄnderungen.Insert(i, newChange);
            }

		}
		/// <summary>
		/// Returns null for a null or empty name or an unknown key; the lookup is case-sensitive.
		/// </summary>
		public ClassProtokollFeld findFeld(string gebundenAn)
		{
			if (string.IsNullOrEmpty(gebundenAn)) return null;
			if (!actFelder.ContainsKey(gebundenAn)) return null;
			return actFelder[gebundenAn];
		}


        public string getLastText(string gebundenAn)
        {
            ClassProtokollFeld thisFeld = findFeld(gebundenAn);
            if (thisFeld == null) return ""; //Protokoll-Einträge gibt es nicht
            if (thisFeld.actÄnderungen.Count == 0) return ""; //das Feld hat nie einen Wert gehabt

            // Index 0 is the newest change, given the order kept by addChange.
            return thisFeld.actÄnderungen[0].actText;
        }

		/// <summary>
		/// Serializes the log at version 3 in the format the constructor reads. With maxHistorie
		/// above 0, only the newest maxHistorie changes of each field are written, along with only
		/// the saves they reference; 0 or less writes everything.
		/// </summary>
		public string getChangeList(int maxHistorie)
		{
			StringWriter protokollListe = new StringWriter();

			protokollListe.WriteLine(Convert.ToString(actProtokollVersion));
			// Pass one resets every save to -2 (unused).
			foreach (ClassProtokollSave saveE in actSaves)
			{
				saveE.actIndex = -2;
			}
			maxHistorie = getMaxHistorie(maxHistorie);


			// Pass two marks the saves of each field's first maxHistorie changes with -1. Example:
			// with maxHistorie 2 and three changes, count reaches 2 after the second change and
			// the loop stops, so two saves are marked.
			foreach (KeyValuePair<string, ClassProtokollFeld> pair in actFelder)
			{
				int count = 0;
				int historie=maxHistorie;
				foreach (ClassProtokollChange change in pair.Value.actÄnderungen)
				{
					change.actSave.actIndex = -1;

					count++;
					if (historie > 0 & count >= historie)
					{
						break;
					}
				}
			}
			// Pass three numbers the marked saves 0, 1, 2 and so on in actSaves order; each number
			// plus one is what field lines write.
			int counter = 0;
			foreach (ClassProtokollSave saveE in actSaves)
			{
				if (saveE.actIndex == -1)
				{
					saveE.actIndex = counter++;
				}
			}

			//alle Save-Änderungen werden gespeichert
			foreach (ClassProtokollSave save in actSaves)
			{
				if (save.actIndex >= 0)
				{
					string tmp;
					// Writes the date in neutral form, then milliseconds, user, info, and the flag
					// as bool.ToString() text.
					tmp = ModulDatentypen.dataToStringNeutral(save.actDatum, ModulDatentypen.dbFeldTyp.typDatumUhrzeit)+"\t"+ save.actMillisekunden.ToString();
					protokollListe.WriteLine(tmp + "\t" + save.actIDBenutzer + "\t" + save.actInfo + "\t" + save.actErweiterteRechte);
				}
			}
			// The empty line ends the save section for the parser.
			protokollListe.WriteLine();


			//alle weiteren Änderungen werden gespeichert
			foreach (KeyValuePair<string, ClassProtokollFeld> pair in actFelder)
			{
				ClassProtokollFeld feldE = pair.Value;
				int count = 0;
				int historie=maxHistorie;
				// The changes beyond the limit are added to actCountDel on the field object
				// itself, so the object changes, not only the output. Example: with five changes
				// and maxHistorie 3, actCountDel grows by 2.
				if (historie > 0 & feldE.actÄnderungen.Count > historie)
				{
					feldE.actCountDel += feldE.actÄnderungen.Count - historie;
				}
				protokollListe.Write(feldE.actGebundenesFeld + "\t" + feldE.actCountDel.ToString());
				foreach (ClassProtokollChange change in feldE.actÄnderungen)
				{
					string text = change.actText;
					ModulString.returnsKodieren(ref text,false,true);
					// Writes the 1-based save number, matching actSaves[saveNr - 1] in the parser.
					protokollListe.Write("\t" + (change.actSave.actIndex + 1).ToString() + "\t" + text);

					count++;
					if (historie > 0 & count >= historie)
					{
						break;
					}
				}
				protokollListe.WriteLine();
			}

			return protokollListe.ToString();
		}
        /// <summary>
        /// Returns the passed value unchanged.
        /// </summary>
        private int getMaxHistorie(int standardWert)
        {
            return standardWert;
        }

    }

    public static class ClassStaticProtokoll
    {
        /// <summary>
        /// Builds one display record per property of object IDObjekt that has log entries for the
        /// instance IDInstanz. Returns an empty list when benutzer.istKundenportalBenutzer() is
        /// true.
        /// </summary>
        public static ClassDbRecordList loadProtokoll(ClassUser benutzer, string IDObjekt, string IDInstanz)
        {
            ClassProtokollDatensatz protokoll;
            ClassObject def;
            ClassDbRecord info;
            ClassProtokollFeld protokollFeld;
            ClassDbRecord userRecord;
            Dictionary<string, string> userlist = new Dictionary<string, string>();
            int maxHistorie = benutzer.actDatenordner.actMaxHistorie;
            ClassDbRecordList protokollListe = new ClassDbRecordList();
            if (benutzer.istKundenportalBenutzer()  ) return protokollListe;
            ClassObject defUsers = benutzer.actDatenordner.getObject("users", true);
            def = benutzer.actDatenordner.getObject(IDObjekt, true);

            Dictionary<string, ClassProperty> properties = def.getProperties(benutzer);

            // Reads the system_changes column of the row whose system_id is IDInstanz and parses
            // it.
            protokoll = new ClassProtokollDatensatz((string)benutzer.actDatenordner.actDb.dLookup(def.actDbSource, "system_changes", IDInstanz, "", "system_id"));

            foreach (KeyValuePair<string, ClassProperty> pair in properties)
            {
                ClassProperty propertyE = pair.Value;
                // Looks the field up by the property's actDbSource exactly as given.
                protokollFeld = protokoll.findFeld(propertyE.actDbSource);
                if (protokollFeld != null)
                {
                    info = new ClassDbRecord();
                    info.setValue("info", propertyE.actName);
                    info.setValue("gebundenAn", propertyE.actDbSource);
                    // anzahl is the full count, even when fewer changes are listed because of
                    // maxHistorie.
                    info.setValue("anzahl", protokollFeld.actÄnderungen.Count);
                    info.setValue("delCount", protokollFeld.actCountDel);
                    int num = 1;
                    foreach (ClassProtokollChange change in protokollFeld.actÄnderungen)
                    {
                        object v = ModulDatentypen.stringToData(change.actText, propertyE.actDatatypeUser);
                        // For memo properties with format "html", the value is passed through
                        // RtfToHtml.
                        if (propertyE.actDatatypeUser == ModulDatentypen.dbFeldTyp.typMemo & propertyE.actFormat == "html")
                        {
                            v = ModulConvert.RtfToHtml(v.ToString());
                        }

                        string user;
                        // Author names are cached per user ID; the extended-rights suffix is
                        // added per change.
                        if (userlist.ContainsKey(change.actSave.actIDBenutzer))
                        {
                            user = userlist[change.actSave.actIDBenutzer];
                        }
                        else
                        {
                            userRecord = benutzer.actDatenordner.actDb.loadRecord(defUsers.actDbSource, change.actSave.actIDBenutzer, "*", "system_id");
                            // When no user record is found, the raw user ID is shown and cached.
                            if (userRecord == null)
                            {
                                user = change.actSave.actIDBenutzer;
                            }
                            else
                            {
                                user = ModulData.getKurzinfo(defUsers.getProperties(benutzer), userRecord);
                            }
                            userlist.Add(change.actSave.actIDBenutzer, user);
                        }
                        if (change.actSave.actErweiterteRechte)
                        {
                            user += " (erweiterte Rechte)";
                        }
                        info.setValue("daten" + num.ToString(), v);
                        info.setValue("datentyp" + num.ToString(), propertyE.actDatatypeUser);
                        info.setValue("datum" + num.ToString(), change.actSave.actDatum);
                        info.setValue("benutzer" + num.ToString(), user);
                        info.setValue("info" + num.ToString(), change.actSave.actInfo);
                        num++;
                        // num names the next slot, so after slot maxHistorie is written it exceeds
                        // the limit and the loop stops; with maxHistorie 3, slots 1 to 3 are
                        // filled. A limit of 0 or less lists all changes.
                        if (maxHistorie > 0 & num > maxHistorie)
                        {
                            break;
                        }
                    }
                    protokollListe.Add(info);
                }
            }

            return protokollListe;
        }
    }
}
