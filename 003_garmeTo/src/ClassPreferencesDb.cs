/*
 * Reads and writes the database registrations held in the "databases" table of the config database
 * passed in. Each registration is a record keyed by system_id, with a datapath and a typ. Lookups
 * load the whole table and filter it in memory. saveDb writes a record only when a field differs
 * from the stored one.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using garmeTo;

#endregion

namespace garmeTo
{
    public class ClassPreferencesDb
    {
        public ClassDatenbank configDb { get; private set; }

        public ClassPreferencesDb(ClassDatenbank configDb)
        {
            this.configDb = configDb;
        }

        public int getDbCount()
        {
            return configDb.loadRecords("databases", "", "*", "", 0).Count;
        }

        public string[] getDatenbankIds()
        {
            return configDb.loadRecords("databases", "", "*", "", 0).Select(record => ModulDatentypen.nzStr(record.getValue("system_id"))).ToArray();
        }

        public ClassDbAnmeldung getDatenbank(string id)
        {
            // With a null or empty id the predicate matches any record, so the first registration
            // in the table is returned. Otherwise system_id is compared ignoring case, e.g. "Main"
            // finds "MAIN".
            var record = configDb.loadRecords("databases", "", "*", "", 0).Find(r => string.IsNullOrEmpty(id) || ModulDatentypen.nzStr(r.getValue("system_id")).Equals(id, StringComparison.InvariantCultureIgnoreCase));
            if (record == null)
                throw new KeyNotFoundException("Datenbank '" + id + "' nicht gefunden");

            return new ClassDbAnmeldung(ModulDatentypen.nzStr(record.getValue("datapath")), (ClassDbAnmeldung.typAnmeldung)record.getValue("typ"), ModulDatentypen.nzStr(record.getValue("system_id")));
        }

        public bool saveDb(ClassDbAnmeldung db)
        {
            var änderung = false;
            var neuAnzulegen = false;

            var record = configDb.loadRecord("databases", db.ID, "*", "system_id");
            if (record == null)
            {
                neuAnzulegen = true;
                record = new ClassDbRecord();
                record.setValue("system_id", db.ID);
                änderung = true;
            }

            if (ModulDatentypen.nzStr(record.getValue("datapath")) != db.datapath)
            {
                record.setValue("datapath", db.datapath);
                änderung = true;
            }

            // The stored typ is read through nzInt and compared with the numeric value of the
            // enum.
            if (ModulDatentypen.nzInt(record.getValue("typ")) != (int)db.typ)
            {
                record.setValue("typ", db.typ);
                änderung = true;
            }

            // neuAnzulegen tells update whether the record was created here rather than loaded.
            if (änderung)
                configDb.update("databases", "system_id", record, neuAnzulegen);

            return änderung;
        }
    }
}
