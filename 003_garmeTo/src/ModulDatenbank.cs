/*
 * Static helpers for building and checking SQL text and for simple lookups. String and bool values
 * become SQL literals, and conditions are joined with brackets. dLookup runs a one-value query on
 * a ClassDatenbank recordset; countRecords, sumRecords and existRecords wrap it with their own
 * defaults. JSON arrays and objects are mapped onto ClassDbRecord values. parseSql scans free SQL
 * text character by character and rejects comments, stray statements and unknown characters.
 * getDatenbank picks the SQL Server or SQLite class for a login, and failing queries carry their
 * SQL text in the exception's Data.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace garmeTo
{
	public static class ModulDatenbank
	{
		public const string systemID = "system_id";
		public const string systemIDObject = "system_idobject";
		public const string systemChangeAt = "system_last_change_at";
		public const string systemChangesField = "system_changes";
		public const string systemCreatedIduser = "system_created_iduser";
		public const string systemCreatedAt = "system_created_at";
		public const string systemIdReplication = "system_id_replication";
		public const string systemLastChangeIDUser = "system_last_change_IDUser";
		public const string systemIDUserGroupOwner = "system_IDUserGroupOwner";
		public const string systemPortalGesperrtAm = "system_portalGesperrtAm";
		public const string systemRecordTyp = "system_recordTyp";
		public const string systemDeleteAt = "system_delete_at";
		public const string systemArchivDatum = "system_ArchivDatum";
		public const string systemLastChangeInfo = "system_last_change_info";

		/// <summary>
		/// Default seconds for getDatenbank's timeoutSekunden; StandardTimeoutWartung is passed
		/// there as the second timeout.
		/// </summary>
		public const int StandardTimeout = 120;
		public const int StandardTimeoutWartung = 6000;

		//leere Selektion (statt: "")
		public const string leereSelektion = "1=0";

		//füge zwei Bedingungen mit Klammern zusammen:
		public static string appendBedingung(string bed1, string bed2, string verknüpfung = "AND")
		{
			//vereinfachung für leere/NULL-Bedingungen:
			if (string.IsNullOrEmpty(bed1))
			{
				// An empty side drops out without brackets; if both sides are empty the result is
				// bed2, empty or null.
				return bed2;
			}
			if (string.IsNullOrEmpty(bed2))
			{
				return bed1;
			}
			// Each side is bracketed so its own AND/OR keeps its precedence: ("a=1 OR b=2", "c=3")
			// gives "(a=1 OR b=2) AND (c=3)".
			return "(" + bed1 + ") " + verknüpfung + " (" + bed2 + ")";
		}

		//erzeugt ein Null-wertiges Objekt des angegebenen Datentyps:
		public static object initNullObj(Type typ)
		{
			// Matches on the full type name, so nullable, enum and unlisted types fall to null.
			switch (typ.ToString()) {
				case "System.Boolean":
					return false;
				case "System.UInt16":
				case "System.UInt32":
				case "System.Int16":
				case "System.Int32":
					return 0;
				case "System.Int64":
					return (long)0;
				case "System.Double":
					return (double)0;
				case "System.DateTime":
					return null;
				case "System.String":
					return "";
				default:
					return null;
			}
		}

		public static bool isNullObj(object obj)
		{
			if (obj == null)
			{
				return true;
			}
			// Enums are tested before the switch, whose type names would not match them; value 0,
			// such as RecordTyp.user, counts as empty.
			if (obj.GetType().IsEnum)
			{
				return Convert.ToInt32(obj) == 0;
			}
			switch (obj.GetType().ToString()) {
				case "System.Boolean":
					// A bool is never treated as empty, whether true or false.
					return false;
				case "System.UInt16":
				case "System.UInt32":
				case "System.Int16":
				case "System.Int32":
					return Convert.ToInt32(obj) == 0;
				case "System.Int64":
					return Convert.ToInt64(obj) == 0;
				case "System.Single":
					return Convert.ToSingle(obj) == 0;
				case "System.Double":
					return Convert.ToDouble(obj) == 0;
				case "System.DateTime":
					// Only zero ticks, i.e. DateTime.MinValue, counts as empty.
					return Convert.ToDateTime(obj).Ticks == 0;
				case "System.String":
					return string.IsNullOrEmpty(Convert.ToString(obj));
				default:
					// Types outside this list, such as decimal or Guid, throw instead of
					// answering.
					throw new System.InvalidOperationException ("Ungültiger Datentyp");
			}
			
		}

		public enum RecordTyp {
			user=0, system=1, brimeVex=2,initial=3
		}


		/// <summary>
		/// erzeugt einen SQL-Ausdruck für einen konstanten Textwert
		/// </summary>
		/// <param name="str">Text</param>
		/// <param name="strChar">Begrenzungszeichen</param>
		/// <param name="leerAsNull">leeren Text als null liefern</param>
		/// <param name="nVarChar">als Unicode-Konstante (N'...') liefern</param>
		/// <returns>SQL-Ausdruck</returns>
		public static string sqlStringKonstEx (string str, string strChar = "'", bool leerAsNull = false, bool nVarChar = false)
		{
			// With leerAsNull, null and "" both give the SQL word null; without it, null becomes
			// an empty literal.
			if (string.IsNullOrEmpty (str) & leerAsNull) {
				return "null";
			}
			if (str == null) {
				str = string.Empty;
			}

			// Delimiters inside the text are doubled: O'Brien becomes 'O''Brien'.
			str = strChar + str.Replace (strChar, strChar + strChar) + strChar;


			if (nVarChar) {
				// SQL Server liest \Newline in einer Textkonstante als Fortsetzungszeile: 'Temp\' muss zu 'Temp' + Char(92) + N''
				// (nach dem Verdoppeln der Begrenzungszeichen; SQLite liest den Text, wie er ist)
				str = "N" + str.Replace("\\" + Environment.NewLine, strChar + " + Char(92) + N" + strChar + Environment.NewLine);
			}

			return str;
		}

		/// <summary>
		/// erzeugt aus einem Boolean-Wert einen SQL-Ausdruck
		/// </summary>
		/// <param name="flag">Wert</param>
		/// <returns>SQL-Ausdruck</returns>
		public static string sqlBoolKonst (bool flag)
		{
			if (flag) {
				return "1";
			} else {
				return "0";
			}
		}

		/// <summary>
		/// schnelle Lookup-Methode
		/// liefert das Defaultergebnis, wenn kein Datensatz gefunden wird.
		/// </summary>
		/// <param name="db">Datenbankconnection</param>
		/// <param name="tabelle">Tabelle</param>
		/// <param name="ausdruck">Ausdruck</param>
		/// <param name="selektion">Selektion</param>
		/// <param name="defaultErg">Defaultergebnis</param>
		/// <returns>erster Wert im Recordset</returns>
		public static object dLookup (ClassDatenbank db, string tabelle, string ausdruck, 
			string selektion, object defaultErg)
		{
			ClassRecordset rst;
			// The expression is aliased Ergebnis so the value can be read by that name whatever
			// the expression was.
			string sql = db.getSQL (tabelle, selektion, ausdruck + " AS Ergebnis", "", 1);
			object retVal;

			rst = db.createRst (sql);
			try {
				rst.open (); 
				// Only a missing row gives defaultErg; a row whose value is NULL is returned as
				// read.
				if (rst.count () == 0) {
					retVal = defaultErg;
				} else {
					retVal = rst.getRow (1).getValue ("Ergebnis");
				}
			} catch (SqlException ex)
			{
				addSqlCommand(ex, sql);
				throw;
			}
			finally {
				rst.close ();
			}
			return retVal;
		}

		//übliche Anzahlmethode:
		public static int countRecords (ClassDatenbank db, string tabelle, string feld, string selektion)
		{
			// The default 0 covers the no-row case; count(feld) skips rows where feld is NULL, as
			// SQL defines.
			return ModulDatentypen.nzInt(dLookup(db, tabelle, "count(" + feld + ")", selektion, 0));
		}

		//übliche Summenmethode:
		public static double sumRecords (ClassDatenbank db, string tabelle, string feld, string selektion)
		{
			// In SQL, sum over no matching rows still returns one row holding NULL, so the value
			// read can be NULL instead of the default 0.
			return ModulDatentypen.nzDbl(dLookup(db, tabelle, "sum(" + feld + ")", selektion, 0));
		}

		//gibt es irgendwelche Records:
		public static bool existRecords (ClassDatenbank db, string tabelle, string IDFeld, string selektion)
		{
			// True when the first row's IDFeld converts to a non-empty string; no row yields null
			// and so false.
			return !string.IsNullOrEmpty(ModulDatentypen.nzStr(dLookup(db, tabelle, IDFeld, selektion, null)));
		}

		//wandelt ein JSON-Array in eine Liste von Records:
		public static ClassDbRecordList jsonToRecords(string json)
		{
			ClassDbRecordList liste = new ClassDbRecordList();
			// The text must be a JSON array of flat objects: each element is cast to JObject and
			// each property value to JValue, so nested objects or arrays throw
			// InvalidCastException.
			JArray array = (JArray)JsonConvert.DeserializeObject(json);
			foreach (JToken eintrag in array)
			{
				ClassDbRecord record = jsonToRecord((JObject)eintrag);
				liste.Add(record);
			}
			return liste;
		}

		//wandelt ein JSON-Objekt in einen Record:
		public static ClassDbRecord jsonToRecord(string json)
		{
			return jsonToRecord((JObject)JsonConvert.DeserializeObject(json));
		}

		private static ClassDbRecord jsonToRecord(JObject json)
		{
			ClassDbRecord record = new ClassDbRecord();
			foreach (JProperty eigenschaft in json.Properties())
			{
				JValue wert = (JValue)eigenschaft.Value;
				record.setValue(eigenschaft.Name, wert.Value);
			}
			return record;
		}

		//wandelt einen Record in JSON:
		public static string recordToJson(ClassDbRecord record)
		{
			return JsonConvert.SerializeObject(record);
		}

		//prüft einen SQL-String auf unzulässige Anweisungen und Zeichen:
		public static void parseSql(string sqlStr, bool createErlaubt)
		{
			// klammerTiefe counts open brackets and may not drop below zero; ersteAnweisung stays
			// true only until the first word, the one place data-changing keywords are allowed.
			int klammerTiefe = 0;
			char zeichen, nächstesZeichen;
			bool ersteAnweisung = true;
			StringReader reader = new StringReader(sqlStr);
			while (reader.Peek() >= 0)
			{
				int next;
				string wort = "";
				zeichen = (char)reader.Read();
				next = reader.Peek();
				if (next >= 0)
				{
					// "--" is caught here before the switch, so it is rejected outside text
					// constants; inside quotes the literal loop consumes it unchecked.
					nächstesZeichen = (char)next;
					//Kommentare sind nicht erlaubt:
					if (zeichen == '-' && nächstesZeichen == '-')
					{
						throw new InvalidOperationException("Ungültiger SQL-String");
					}
				}
				switch (zeichen)
				{
					case '\'':
						//Textkonstante bis zum schließenden Hochkomma überspringen:
						while (true)
						{
							// Reads to the closing quote; a doubled '' is an escaped quote and is
							// consumed, so 'it''s' is one constant. End of text before the close
							// throws.
							next = reader.Read();
							if (next < 0)
							{
								throw new InvalidOperationException("Ungültiger Text");
							}
							zeichen = (char)next;
							if (zeichen == '\'')
							{
								next = reader.Peek();
								if (next < 0 || next != '\'')
								{
									break;
								}
								reader.Read();
							}
						}
						break;
					case '[':
						//Feldname bis zur schließenden Klammer überspringen:
						do
						{
							// Bracketed names are skipped whole, so keywords or signs inside [ ]
							// are not checked.
							next = reader.Read();
							if (next < 0)
							{
								throw new InvalidOperationException("Ungültiges Feld");
							}
							zeichen = (char)next;
						} while (zeichen != ']');
						break;
					case '(':
						klammerTiefe++;
						break;
					case ')':
						if (klammerTiefe == 0)
						{
							throw new InvalidOperationException("Ungültige Klammerung");
						}
						klammerTiefe--;
						break;
					// Double quotes and semicolons are refused anywhere outside text constants and
					// bracketed names.
					case '"':
					case ';':
						throw new InvalidOperationException("Ungültiges Zeichen");
					case '\n':
					case '\r':
					case ' ':
					case '*':
					case '+':
					case ',':
					case '-':
					case '.':
					case '/':
					case '<':
					case '=':
					case '>':
						break;
					default:
						// A digit followed by digits and dots is skipped as one number, so 12.5
						// never becomes a word.
						if (char.IsDigit(zeichen))
						{
							//Zahl überspringen:
							while (true)
							{
								next = reader.Peek();
								if (next < 0)
								{
									break;
								}
								zeichen = (char)next;
								if (!char.IsDigit(zeichen) && zeichen != '.')
								{
									break;
								}
								reader.Read();
							}
						}
						else if (char.IsLetter(zeichen))
						{
							// StringReader exposes no position, so its private _pos field is read;
							// one is subtracted because the first letter is already consumed,
							// giving the word's offset in sqlStr.
							int wortStart = (int)reader.GetType().GetField("_pos", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reader) - 1;
							wort += zeichen.ToString();
							while (true)
							{
								next = reader.Peek();
								if (next < 0)
								{
									break;
								}
								zeichen = (char)next;
								if (!char.IsLetterOrDigit(zeichen) && zeichen != '_')
								{
									break;
								}
								reader.Read();
								wort += zeichen.ToString();
							}
							switch (wort.ToLower())
							{
								case "create":
								case "drop":
								case "alter":
									if (!createErlaubt)
									{
										throw new InvalidOperationException("Ungültige Anweisung");
									}
									break;
								case "select":
									//Unterabfragen nur in bekannten Formen:
									if (!ersteAnweisung)
									{
										// A later select passes only when the text from it onward
										// starts with one of three fixed lowercase forms, so
										// "(SELECT system_id FROM apiobjectrights WHERE x=1)" is
										// accepted while any other spacing is not.
										string rest = sqlStr.Substring(wortStart).ToLower();
										if (!rest.StartsWith("select top 1 system_id from data_terminteilnehmer where") && !rest.StartsWith("select system_id from apiobjectrights where") && !rest.StartsWith("select count(system_id) from"))
										{
											throw new InvalidOperationException("Ungültige Anweisung");
										}
									}
									break;
								case "delete":
								case "insert":
								case "update":
								case "exec":
								case "union":
								case "go":
									// These may only be the first word: "delete from t where a=1"
									// passes, but "select a from t union select b from u" throws
									// at union.
									if (!ersteAnweisung)
									{
										throw new InvalidOperationException("Ungültige Anweisung");
									}
									break;
							}
							// Any word, keyword or not, ends the first-statement state.
							ersteAnweisung = false;
						}
						else
						{
							// Any other character, such as @, % or !, is refused.
							throw new InvalidOperationException("Ungültiger Ausdruck");
						}
						break;
				}
			}
		}

		public static void checkDbAnpassung(string info)
		{
			if (ModulString.getOption(ModulSystem.getCmdLine(), "checkDbAnpassung") != "true")
			{
				return;
			}
		}

		//liefert die Datenbank zur Anmeldung:
		public static ClassDatenbank getDatenbank(ClassDbAnmeldung anmeldung, int timeoutSekunden = StandardTimeout)
		{
			switch (anmeldung.typ)
			{
				case ClassDbAnmeldung.typAnmeldung.sql:
					// Both types get the same maintenance timeout; SQLite receives a file path
					// built from the effective data path and the database name, plus the password.
					return new ClassMSSQLDatenbank(timeoutSekunden, StandardTimeoutWartung, anmeldung);
				case ClassDbAnmeldung.typAnmeldung.sqlite:
					return new ClassSQLiteDatenbank(timeoutSekunden, StandardTimeoutWartung, Path.Combine(anmeldung.datapathEffektiv(""), anmeldung.database), anmeldung.password);
				default:
					throw new Exception("Ungültiger Datenbank-Typ");
			}
		}

		//hängt das SQL-Kommando an die Exception:
		public static Exception addSqlCommand(Exception exception, string command)
		{
			// Exception.Data.Add throws ArgumentException if "sqlcommand" is already present, so
			// an exception can take only one command.
			exception.Data.Add("sqlcommand", command);
			return exception;
		}

	}
}
