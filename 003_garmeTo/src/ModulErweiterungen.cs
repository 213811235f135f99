namespace garmeTo
{
    /// <summary>
    /// Erweiterungsmethoden, die an die Funktionen der Module weitergeben
    /// (eigene Klasse, weil "using static" der Module keine Erweiterungsmethoden als einfache Namen einbindet)
    /// </summary>
    public static class ModulErweiterungen
    {
        public static string nzStr(this object wert) => ModulDatentypen.nzStr(wert);

        public static int nzInt(this object wert) => ModulDatentypen.nzInt(wert);

        public static bool nzBool(this object wert) => ModulDatentypen.nzBool(wert);

        public static string appendBedingung(this string bed1, string bed2, string verknüpfung = "AND") => ModulDatenbank.appendBedingung(bed1, bed2, verknüpfung);

        public static bool existDatei(this string file) => ModulDatei.existDatei(file);
    }
}
