/*
 * Converts values to and from text for the field types in dbFeldTyp, and adds null-tolerant casts
 * and date helpers. initData supplies each type's empty value, which stringToData, konvertData and
 * the catch paths fall back to; isNull tests for those values so dataToString can hide them. There
 * are two text forms. dataToString and stringToData follow display and current-culture rules,
 * while dataToStringNeutral writes dd.MM.yyyy dates and 1/0 flags that stringToDataNeutral reads
 * back with the de-DE culture in datumsFormat. konvertData routes between types through these
 * methods, and getObjektTyp maps .NET types onto dbFeldTyp.
 */
using System;

namespace garmeTo
{
public static class ModulDatentypen
    {


    #region "Implementierte Datentypen"

    public enum dbFeldTyp
        {
        typUnbekannt,
        typText,
        typGanzeZahl,
        typDezimalzahl,
        typDatum,
        typJaNein,
        typMemo,
        typUhrzeit,
        /// <summary>
        /// The members above take 0 to 7 in order; this one is fixed at 9, so no member has the
        /// value 8. Inserting or reordering members above changes their numbers but not this one.
        /// </summary>
        typDatumUhrzeit = 9
        }
    #endregion

    /// <summary>
    /// Numbers get boxed zeros (int 0, double 0.0), flags get false, and text and memo get an empty
    /// string. The date types and typUnbekannt get null, so callers must expect null for them.
    /// </summary>
    public static object initData(dbFeldTyp Datentyp)
        {
        //gibt den Initialwert für den Datentyp zurück
        switch (Datentyp)
            {
            case dbFeldTyp.typGanzeZahl:
                return 0;
            case dbFeldTyp.typDezimalzahl:
                return 0.0;
            case dbFeldTyp.typJaNein:
                return false;
            case dbFeldTyp.typDatum:
                return null;
            case dbFeldTyp.typUhrzeit:
                return null;
            case dbFeldTyp.typDatumUhrzeit:
                return null;
            case dbFeldTyp.typText:
                return "";
            case dbFeldTyp.typMemo:
                return "";
            default:
                return null;
            }
        }

    /// <summary>
    /// Tests against each type's empty value, not only against null. Conversion can round before
    /// the test: 0.4 as typGanzeZahl becomes Convert.ToInt32(0.4) = 0 and counts as empty. For
    /// typUhrzeit only the time is compared, so any value at 00:00:00 is empty whatever its date.
    /// Text made only of spaces is empty too. Values that Convert cannot handle throw.
    /// </summary>
    public static bool isNull(object Daten, dbFeldTyp Datentyp)
        {
        //gibt True zurück wenn der Wert der Initwert des Datentypes ist.
        if (Daten == null)
            {
            return true;
            }

        switch (Datentyp)
            {
            case dbFeldTyp.typGanzeZahl:
                return Convert.ToInt32(Daten) == 0;
            case dbFeldTyp.typDezimalzahl:
                return Convert.ToDouble(Daten) == 0.0;
            case dbFeldTyp.typDatum:
                return Convert.ToDateTime(Daten).Ticks == DateTime.MinValue.Ticks;
            case dbFeldTyp.typUhrzeit:
                return Convert.ToDateTime(Daten).TimeOfDay.Ticks == DateTime.MinValue.TimeOfDay.Ticks;
            case dbFeldTyp.typDatumUhrzeit:
                return Convert.ToDateTime(Daten).Ticks == DateTime.MinValue.Ticks;
            case dbFeldTyp.typJaNein:
                return !(Convert.ToBoolean(Daten));
            default:
                return string.IsNullOrEmpty(Convert.ToString(Daten).Trim());
            }
        }

    /// <summary>
    /// With hideLeereDaten, every value that isNull accepts gives "", so 0 and false vanish instead
    /// of showing 0 or nein. With it off, null becomes 0 for numbers and nein for flags. Numbers
    /// use format G in the current culture; dates use getAnzeigeFormat, so typDatumUhrzeit shows no
    /// seconds.
    /// </summary>
    public static string dataToString(object Daten, dbFeldTyp Datentyp, bool hideLeereDaten = true)
        {
        //konvertiert in bel Datentyp in string

        if (hideLeereDaten)
            {
            if (isNull(Daten, Datentyp))
                {
                return "";
                }
            }

        switch (Datentyp)
            {
            case dbFeldTyp.typGanzeZahl:
                return nzInt(Daten).ToString("G");
            case dbFeldTyp.typDezimalzahl:
                return nzDbl(Daten).ToString("G");
            case dbFeldTyp.typDatum:
            case dbFeldTyp.typUhrzeit:
            case dbFeldTyp.typDatumUhrzeit:
                if (Daten == null)
                    {
                    return "";
                    }
                else
                    {
                    return Convert.ToDateTime(Daten).ToString(getAnzeigeFormat(Datentyp));
                    }

            case dbFeldTyp.typJaNein:
                if (Convert.ToBoolean(Daten ?? false))
                    {
                    return "ja";
                    }
                else
                    {
                    return "nein";
                    }

            default:
                if (Daten == null)
                    {
                    return "";
                    }
                else
                    {
                    return Convert.ToString(Daten);
                    }
            }
        }

    // die neutrale Form schreibt das Datum als dd.MM.yyyy (dataToStringNeutral): so wird es unabhängig von der Kultur des Rechners gelesen
    private static readonly System.Globalization.CultureInfo datumsFormat = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Only the exact empty string is caught up front; null reaches the switch, where Convert
    /// yields 0, DateTime.MinValue or false. Any failed conversion lands in the catch and returns
    /// initData, so "abc" as typGanzeZahl becomes 0 and "yes" as typJaNein becomes false. Numbers
    /// are parsed in the current culture.
    /// </summary>
    public static object stringToData(string Daten, dbFeldTyp Datentyp)
        {
        //konvertiert in neutralen ascii string in Datenformat
        if (Daten == "")
            {
            return initData(Datentyp);
            }

        try
            {
            switch (Datentyp)
                {
                case dbFeldTyp.typGanzeZahl:
                    return Convert.ToInt32(Daten);
                case dbFeldTyp.typDezimalzahl:
                    return Convert.ToDouble(Daten);
                case dbFeldTyp.typDatum:
                case dbFeldTyp.typUhrzeit:
                case dbFeldTyp.typDatumUhrzeit:
                    // datumsFormat is de-DE, so the day comes before the month: 01.02.2020 is read
                    // as 1 February.
                    return Convert.ToDateTime(Daten, datumsFormat);
                case dbFeldTyp.typJaNein:
                    switch (Daten)
                        {
                        case "":
                        case "0":
                        case "nein":
                            return false;
                        case "1":
                        case "ja":
                            return true;
                        default:
                            return Convert.ToBoolean(Daten);
                        }

                default:
                    return Daten;
                }
            }
        catch
            {
            return initData(Datentyp);
            }
        }

    /// <summary>
    /// Writes a form that stringToDataNeutral reads back: 1 or 0 for flags and dd.MM.yyyy for
    /// dates. A date in year 1 counts as a time only; otherwise zero hours, minutes and seconds
    /// give the date alone. Example: 31 Dec 2020 at 00:00:00 gives 31.12.2020, and at 14:05:09 it
    /// gives 31.12.2020 14:05:09. Milliseconds are dropped, and numbers use format G in the current
    /// culture.
    /// </summary>
    public static string dataToStringNeutral(object daten, dbFeldTyp datentyp)
        {
        int ivar;
        double dvar;
        DateTime datvar;


        //konvertiert text in neutralen ascii string
        if (daten == null)
            {
            return "";
            }

        switch (datentyp)
            {
            case dbFeldTyp.typGanzeZahl:
                ivar = Convert.ToInt32(daten);
                return ivar.ToString("G");
            case dbFeldTyp.typDezimalzahl:
                dvar = Convert.ToDouble(daten);
                return dvar.ToString("G");
            case dbFeldTyp.typDatum:
            case dbFeldTyp.typUhrzeit:
            case dbFeldTyp.typDatumUhrzeit:
                datvar = Convert.ToDateTime(daten);
                if (datvar.Year == DateTime.MinValue.Year)
                    {
                    //nur uhrzeit
                    return datvar.ToShortTimeString();
                    }
                else
                    {
                    if (datvar.Hour == DateTime.MinValue.Hour && datvar.Minute == DateTime.MinValue.Minute
                                                              && datvar.Second == DateTime.MinValue.Second)
                        {
                        //nur datum
                        return datvar.ToString("dd.MM.yyyy");
                        }
                    else
                        {
                        //datum + uhrzeit
                        return datvar.ToString("dd.MM.yyyy HH:mm:ss");
                        }
                    }
            case dbFeldTyp.typJaNein:
                if (Convert.ToBoolean(daten))
                    {
                    return "1";
                    }
                else
                    {
                    return "0";
                    }

            default:
                return Convert.ToString(daten);
            }
        }



    /// <summary>
    /// Unlike stringToData there is no catch, so text that int.Parse, double.Parse, DateTime.Parse
    /// or bool.Parse rejects throws to the caller. Empty or null date text gives null, as initData
    /// does for dates. bool.Parse accepts True or False in any casing.
    /// </summary>
    public static object stringToDataNeutral(string daten, dbFeldTyp datentyp)
        {
        //konvertiert in neutralen ascii string in Datenformat
        switch (datentyp)
            {
            case dbFeldTyp.typGanzeZahl:
            {
                daten = ModulString.textErsetzen(daten, " ", "");
                return CIntX(daten);
            }

            case dbFeldTyp.typDezimalzahl:
            {
                daten = ModulString.textErsetzen(daten, " ", "");
                return CDblX(daten);
            }

            case dbFeldTyp.typDatum:
            case dbFeldTyp.typUhrzeit:
            case dbFeldTyp.typDatumUhrzeit:
                if (!(string.IsNullOrEmpty(daten)))
                    {
                    return DateTime.Parse(daten, datumsFormat);
                    }
                else
                    {
                    return null;
                    }
            case dbFeldTyp.typJaNein:
                switch (daten)
                    {
                    case "":
                    case "0":
                    case "nein":
                        return false;
                    case "1":
                    case "ja":
                        return true;
                    default:
                        return bool.Parse(daten);
                    }

            default:
                return daten;
            }
        }



    /// <summary>
    /// Returns an empty string for every non-date type; dataToString only calls this for the three
    /// date types. The ':' in these patterns stands for the current culture's time separator.
    /// </summary>
    public static string getAnzeigeFormat(dbFeldTyp datentyp)
        {
        //gibt das anzeigeformat für den Datentyp zurück
        switch (datentyp)
            {
            case dbFeldTyp.typDatum:
                return "dd.MM.yyyy";
            case dbFeldTyp.typDatumUhrzeit:
                return "dd.MM.yyyy HH:mm";
            case dbFeldTyp.typUhrzeit:
                return "HH:mm";
            default:
                return "";
            }
        }



    /// <summary>
    /// Convert.ToString uses the current culture, so a double 2.5 can come back as 2,5.
    /// </summary>
    public static string nzStr(object wert)
        {
        //konvertiert object in string

        if (wert == null)
            {
            return "";
            }

        return Convert.ToString(wert);
        }

    public static int nzInt(object wert)
        {
        if (wert == null)
            {
            return 0;
            }

        return Convert.ToInt32(wert);
        }

    /// <summary>
    /// Differs from nzInt only for values whose text is empty: "" gives 0 here, while
    /// Convert.ToInt32 in nzInt throws FormatException for it. A string of spaces still throws.
    /// </summary>
    public static int nzIntEx(object wert)
        {
        if (wert == null || string.IsNullOrEmpty(nzStr(wert)))
            {
            return 0;
            }

        //geht davon aus, dass oft mit exception falsch konvertiere none schön ist, daher convert.
        return Convert.ToInt32(wert);
        }

    public static long nzLng(object wert)
        {
        if (wert == null)
            {
            return 0;
            }

        return Convert.ToInt64(wert);
        }

    /// <summary>
    /// Checks the text form for 0 and 1 before Convert.ToBoolean, so the strings "0" and "1", which
    /// Convert rejects, map to false and true. Other text such as "ja" throws.
    /// </summary>
    public static bool nzBool(object wert)
        {
        if (wert == null)
            {
            return false;
            }

        if (nzStr(wert) == "0")
            {
            return false;
            }
        else if (nzStr(wert) == "1")
            {
            return true;
            }
        else
            {
            return Convert.ToBoolean(wert);
            }
        }

    public static double nzDbl(object wert)
        {
        if (wert == null)
            {
            return 0;
            }

        return Convert.ToDouble(wert);
        }

    /// <summary>
    /// Maps DBNull.Value to null and returns every other value unchanged, including null.
    /// </summary>
    public static object nzDb(object wert)
        {
        if (Convert.IsDBNull(wert))
            {
            return null;
            }
        else
            {
            return wert;
            }
        }

    /// <summary>
    /// These three parse with the current culture and have no fallback: invalid text throws
    /// FormatException, and values out of range throw OverflowException.
    /// </summary>
    public static int CIntX(string zeichen)
        {
        return int.Parse(zeichen);
        }

    public static long CLngX(string zeichen)
        {
        return long.Parse(zeichen);
        }

    public static double CDblX(string zeichen)
        {
        return double.Parse(zeichen);
        }

    /// <summary>
    /// TimeSpan maps to text (Convert.ToDateTime cannot convert a TimeSpan), as do unknown types.
    /// </summary>
    public static dbFeldTyp getObjektTyp(Type typ)
        {
        //umwandlung von typ in feldtyp
        switch (typ.ToString())
            {
            // Matching is by full type name, so Nullable<int> (System.Nullable`1[System.Int32])
            // and enum types fall to the default and map to text.
            case "System.Boolean":
                return dbFeldTyp.typJaNein;

            case "System.Char":
            case "System.String":
            case "System.TimeSpan":
                return dbFeldTyp.typText;

            case "System.DateTime":
                return dbFeldTyp.typDatumUhrzeit;

            case "System.Byte":
            case "System.UInt16":
            case "System.UInt32":
            case "System.UInt64":
            case "System.Int16":
            case "System.Int32":
            case "System.Int64":
            case "System.SByte":
                //es werden alle integer typen gleichgesetzt
                return dbFeldTyp.typGanzeZahl;

            case "System.Decimal":
            case "System.Double":
            case "System.Single":
                return dbFeldTyp.typDezimalzahl;

            default:
                //sonst am besten den Text zurückgeben
                return dbFeldTyp.typText;
            }
        }

    /// <summary>
    /// The steps run in order. Null gives the target's empty value. Memo is treated as text. Equal
    /// types return obj itself. Text targets go through dataToString, which hides empty values, so
    /// 0 or false become "". Text sources go through stringToData, which falls back to the empty
    /// value on failure. Otherwise Convert is used, which rounds to even: 2.5 as typGanzeZahl gives
    /// 2 and 3.5 gives 4.
    /// </summary>
    public static object konvertData(object obj, dbFeldTyp objDatentyp, dbFeldTyp zielDatentyp)
        {
        if (obj == null)
            {
            return initData(zielDatentyp);
            }

        //memo wie text behandeln
        if (objDatentyp == dbFeldTyp.typMemo)
            {
            objDatentyp = dbFeldTyp.typText;
            }
        if (zielDatentyp == dbFeldTyp.typMemo)
            {
            zielDatentyp = dbFeldTyp.typText;
            }

        //1. Konvert gleicher Typ einfach zurückgeben
        if (objDatentyp == zielDatentyp)
            {
            return obj;
            }

        //2. ist objDatentyp ein text und zielDatentyp ein string
        if (zielDatentyp == dbFeldTyp.typText || zielDatentyp == dbFeldTyp.typMemo)
            {
            return dataToString(obj, objDatentyp);
            }

        //3. ist objDatentyp ein String und zieldatentyp kein string
        if (objDatentyp == dbFeldTyp.typText || objDatentyp == dbFeldTyp.typMemo)
            {
            return stringToData(Convert.ToString(obj), zielDatentyp);
            }

        //4. CType über den zielDatentyp machen (vielleicht reicht das schon aus, da Datei default .net meist schon den korrekten typ hat.
        switch (zielDatentyp)
            {
            case dbFeldTyp.typGanzeZahl:
                return Convert.ToInt32(obj);
            case dbFeldTyp.typDezimalzahl:
                return Convert.ToDouble(obj);
            case dbFeldTyp.typDatum:
            case dbFeldTyp.typUhrzeit:
            case dbFeldTyp.typDatumUhrzeit:
                return Convert.ToDateTime(obj);
            case dbFeldTyp.typJaNein:
                return Convert.ToBoolean(obj);
            default:
                //sonst am besten den Text zurückgeben
                return Convert.ToString(obj);
            }
        }

    /// <summary>
    /// Only the time of day of uhrzeit is used; its date is ignored. DateTime.Now is read once, so
    /// both steps see the same instant. If the time equals now exactly, the difference is 0 ticks,
    /// which is not greater than 0, so the result is a full 24 hours.
    /// </summary>
    public static TimeSpan getDauerBisUhrzeit(DateTime uhrzeit)
        {
        //gibt die dauer zurück bis in (Datum + 24h Zeit)
        DateTime nun = DateTime.Now;

        DateTime heuteUhrzeit = new DateTime(nun.Year, nun.Month, nun.Day, uhrzeit.Hour, uhrzeit.Minute, uhrzeit.Second, uhrzeit.Millisecond);

        //wann ist das negativ
        //wenn heute 19:00 und uhrzeit 15:00 ist, dann muss morgen um 15 uhr genommen werden
        //wenn heute 10:00 und uhrzeit 15:00 ist, dann muss heute um 15 uhr genommen werden
        DateTime zielUhrzeit;
        if ((heuteUhrzeit - nun).Ticks > 0)
            {
            zielUhrzeit = heuteUhrzeit;
            }
        else
            {
            zielUhrzeit = heuteUhrzeit.AddDays(1);
            }

        return zielUhrzeit - nun;
        }


    /// <summary>
    /// null sorts before any date. Without inklUhrzeit only the dates are compared and inklMillis
    /// has no effect. Without inklMillis only the millisecond part is removed, so 10:00:00.250 and
    /// 10:00:00.900 compare as equal, while ticks below one millisecond still count.
    /// </summary>
    public static int compareDates(DateTime? date1, DateTime? date2, bool inklUhrzeit = true, bool inklMillis = true)
        {
        //gibt -1 wenn date1 älter als date2 ist, 1 wenn date1 neuer als date2 und 0 wenn beide gleich sind
        if ((date1 == null) && (date2 == null))
            {
            return 0;
            }
        else if ((date1 == null) && date2 != null)
            {
            return -1;
            }
        else if (date1 != null && (date2 == null))
            {
            return 1;
            }
        else
            {
            if (!inklUhrzeit)
                {
                // Date keeps only the date part, so 31.12.2020 23:59 and 31.12.2020 00:01 compare
                // as equal here.
                date1 = date1.Value.Date;
                date2 = date2.Value.Date;
                }
            else if (!inklMillis)
                {
                //millisekunden sollen ignoriert werden, dazu werden sie manuell gelöscht
                date1 = date1.Value.Subtract(TimeSpan.FromMilliseconds(date1.Value.Millisecond));
                date2 = date2.Value.Subtract(TimeSpan.FromMilliseconds(date2.Value.Millisecond));
                }

            //das value ist auch wichtig um den Typ cast zu machen, sonst wird date1.Compare im Date?.compare Modus aufgerufen, was aber nicht
            //gleichwertig ist
            return DateTime.Compare(date1.Value, date2.Value);
            }
        }


    /// <summary>
    /// Vergleicht zwei DateTime-Werte und gibt zurück, ob sie gleich sind. Die Einheiten ohne Handlerfunktion (manuell true bzw false) werden überprüft.
    /// z.B. isDatetimeEqual(datum1, datum2, tag:=True) gibt nur den wert des vergleich vom tagen von datum1 und datum2 zurück, es wird ignoriert ob
    /// die restlichen einheiten (monat, jahr, ...) gleich sind.
    /// </summary>
    public static bool isDatetimeEqual(DateTime date1, DateTime date2, bool jahr, bool monat, bool tag, bool stunde, bool minute, bool sekunde, bool millisekunde)
        {
        // With every flag false, no component is checked and the result is true. Ticks below a
        // millisecond are never compared. Example with only monat true: 31.01.2020 and 15.01.2021
        // count as equal.
        bool returnVal = true;

        if ((jahr == true && date1.Year != date2.Year) || (monat == true && date1.Month != date2.Month) || (tag == true && date1.Day != date2.Day) || (stunde == true && date1.Hour != date2.Hour) || (minute == true && date1.Minute != date2.Minute) || (sekunde == true && date1.Second != date2.Second) || (millisekunde == true && date1.Millisecond != date2.Millisecond))
            {
            returnVal = false;
            }

        return returnVal;
        }
    }
}
