using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Enthält alle Funktionen im Zusammenhang mit dem Arbeiten mit einer externen Datenbank.
    /// </summary>
    public static class ModulSQLiteDatenbank
    {
        public static SQLiteConnection openVerbindungSQLite(int actTimeout, String actDatenbank, String actKennwort)
        {
            SQLiteConnection connection;
            // Checked first because opening a missing file would create an empty database.
            if (!ModulDatei.existDatei(actDatenbank))
            {
                throw new FileNotFoundException($"Die SQLite-Datenbank '{actDatenbank}' wurde nicht gefunden.", actDatenbank);
            }
            connection = new SQLiteConnection(getVerbindungSQLite(actTimeout, actDatenbank, actKennwort));
            connection.Open();
            // SQLite kennt kein getdate() (SQL Server), die SQL-Texte der Anwendung verwenden es: Ortszeit im Format von sqlDateTime.
            connection.BindFunction(new SQLiteFunctionAttribute("getdate", 0, FunctionType.Scalar),
                new SQLiteInvokeDelegate((name, args) => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)), null);
            return connection;
        }

        public static string getVerbindungSQLite(int connectTimeout, string dbPfad, string databasePassword = "")
        {
            // Values are inserted unescaped; a semicolon in path or password would split the
            // string.
            return string.Format("Data Source={0};Version=3;Password={1};Connect Timeout={2}", dbPfad, databasePassword, connectTimeout);
        }

        public static void createLeereDb(string dateipfad)
        {
            // An empty file is a valid SQLite database that gets its schema on first write.
            ModulDatei.saveText(dateipfad, "", "");
        }
    }
}
