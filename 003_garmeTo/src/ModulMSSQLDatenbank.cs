using System;
using System.Data.SqlClient;

namespace garmeTo
{
    /// <summary>
    /// Enthält alle Funktionen im Zusammenhang mit dem Arbeiten mit einer externen Datenbank.
    /// </summary>
    public static class ModulMSSQLDatenbank
    {
        public enum typAuthentifizierung { sqlServer, windows };

        public static SqlConnection openVerbindungSQL(int timeout, ClassDbAnmeldung anmeldung)
        {
            SqlConnection connection = new SqlConnection(getVerbindungSQLNet(timeout, anmeldung));
            connection.Open();
            return connection;
        }

        public static void endVerbindungSql(ref SqlConnection cnn)
        {
            if (cnn == null)
            {
                return;
            }
            cnn.Close();
            // Clearing the pool really ends the server session instead of returning it to the
            // pool.
            SqlConnection.ClearPool(cnn);
            cnn = null;
        }



        /// <summary>
        /// Liefert die für eine dll notwendige Anmeldeinformation, welche bei Erfolg zurückgegeben wird.
        /// Damit später einfach auf eine sql-App-Varaiable umgestellt werden kann werden alle 
        /// Aufrufe über diese Funktion geleitet.
        /// </summary>
        /// <returns></returns>
        public static string getVerbindungSQLNet(int timeout, ClassDbAnmeldung anmeldung)
        {
            string strSql;
            // The workstation id carries the machine name so sessions can be told apart on the
            // server.
            strSql = "data source=" + anmeldung.server + ";packet size=4096;Connect Timeout=" + timeout + ";" +
                    "workstation id=touch_" + Environment.MachineName + ";";

            if (!string.IsNullOrEmpty(anmeldung.database))
            {
                strSql = strSql + "initial catalog=" + anmeldung.database + ";";
            }
            switch (anmeldung.authentication)
            {
                // Doubling single quotes keeps values in quotes from ending the value early.
                case typAuthentifizierung.sqlServer:
                    // Password und user escapen über '' ist okay, da sie in quotes stehen.
                    strSql = strSql + "password='" + anmeldung.password?.Replace("'", "''") +
                            "';user id='" + anmeldung.user?.Replace("'", "''") + "'";
                    break;
                case typAuthentifizierung.windows:
                    strSql += "Integrated Security=SSPI";
                    break;
            }
            return strSql;
        }
    }
}
