/*
 * Represents one logged-in session of a ClassService. It is created with a user, a data folder
 * access and a read-only state, and it receives fresh ids. When created inside a WCF call, it
 * closes itself once that call's channel closes or faults. close releases the folder access,
 * removes the session from the service and raises eventClose. getSitzungsRecord turns session,
 * user, folder and service data into a ClassDbRecord, and checkNurLesenMeldung blocks writes in
 * read-only sessions.
 */
#region

using System;
using System.ServiceModel;

#endregion

namespace garmeTo
{
    public class ClassSitzung
    {
        public delegate void eventCloseEventHandler();

        public int actIdleTimeoutMin = 45;
        public event eventCloseEventHandler eventClose;
        public ClassService actService;
        public string actID;
        public string actExterneID;
        public ClassUser actUser;
        public DateTime actAnmeldeZeitpunkt;
        public DateTime actLastZugriff;
        public bool actSchreibschutz;
        public string actClientIpAdresse;
        public string actIDDevice;
        public string actSchreibschutzInfo;

        public ClassDatenordnerZugriff actDatenordnerZugriff;
        public ClassDatenordner actDatenordner;

        public IContextChannel actChannel;

        public ClassSitzung(ClassService service, ClassDatenordnerZugriff datenordnerZugriff, ClassUser benutzer,
            bool schreibschutz, string IDDevice, string schreibschutzInfo)
        {
            actService = service;
            actDatenordnerZugriff = datenordnerZugriff;
            // A null folder access leaves actDatenordner null too, and getSitzungsRecord then
            // cannot be used.
            actDatenordner = actDatenordnerZugriff != null ? actDatenordnerZugriff.actDatenordner : null;
            actID = ModulSystem.newGUID();
            // The external id is a second GUID, not derived from actID, with its hyphens removed.
            actExterneID = ModulSystem.newGUID().Replace("-", "");
            actUser = benutzer;
            actAnmeldeZeitpunkt = DateTime.Now;
            actLastZugriff = actAnmeldeZeitpunkt;
            actSchreibschutz = schreibschutz;
            // service must not be null, since it is dereferenced here before any check.
            actClientIpAdresse = actService.getIPAddress();
            actIDDevice = IDDevice;
            actSchreibschutzInfo = schreibschutzInfo;

            // OperationContext.Current is non-null only inside a WCF operation. Outside one, the
            // session has no channel and must be closed explicitly.
            if (OperationContext.Current != null)
            {
                actChannel = OperationContext.Current.Channel;
                actChannel.Closed += actChannel_Closed;
                // Faulted is handled like Closed, so a broken connection also ends the session.
                actChannel.Faulted += actChannel_Closed;
            }
            else
            {
                actChannel = null;
            }
        }

        public void close()
        {
            // actService is cleared near the end of close, so this guard makes later calls do
            // nothing, for example one coming from a second channel event.
            if (actService == null)
                return;

            if (actChannel != null)
            {
                // The handlers are removed before the channel reference is dropped, so the channel
                // no longer calls into this session.
                actChannel.Closed -= actChannel_Closed;
                actChannel.Faulted -= actChannel_Closed;
                actChannel = null;
            }

            if (actDatenordnerZugriff != null)
            {
                actDatenordnerZugriff.close();
                actDatenordnerZugriff = null;
                actDatenordner = null;
            }

            actService.removeSitzung(this);
            actService = null;

            // eventClose is raised last, after the session has already been removed from the
            // service.
            if (eventClose != null) eventClose();
        }

        private void actChannel_Closed(object sender, EventArgs e)
        {
            close();
        }

        public void initZugriff()
        {
            actLastZugriff = DateTime.Now;
        }

        public ClassDbRecord getSitzungsRecord()
        {
            var record = new ClassDbRecord();
            // actDatenordner and actUser are dereferenced without checks, so this needs a session
            // with both a folder and a user.
            record.setValue("iddatabase", actDatenordner.actID);
            record.setValue("iddata", actDatenordner.actIDData);
            record.setValue("iduser", actUser.actID);
            record.setValue("name", actUser.actName);
            record.setValue("email", actUser.actEMail);
            record.setValue("idsitzung", actID);
            record.setValue("idadresse", actUser.actIDAdresse);
            record.setValue("dbkennung", actDatenordner.actDbTyp);
            record.setValue("kundennummer", ModulDatenordner.getKundennummer(actService.actLizenz));
            record.setValue("touchtyp", actService.actTypTouch);
            record.setValue("touchaps", actService.actArbeitsplatzLizenzen);
            record.setValue("lizenznehmer", actService.getLizenzInfo());
            record.setValue("version", actService.actVersion);
            record.setValue("idapplication", actDatenordner.actIDApplikation);
            record.setValue("applicationslist", actDatenordner.getApplikationList());
            record.setValue("schreibschutz", actSchreibschutz);
            record.setValue("schreibschutzinfo", actSchreibschutzInfo);
            record.setValue("uservollversion", actUser.actTouchVollversion);
            record.setValue("valranorhosting",  actService.actvalraNorHosting);
            record.setValue("url", actService.getExternURL());
            record.setValue("ip", actClientIpAdresse);

            // idagentur and nachrichtenerlaubt are set only when the user has an agency or address
            // record. Otherwise those fields are absent from the record.
            if (actUser.actAgentur != null)
                record.setValue("idagentur", actUser.actAgentur.getValue("system_id"));

            if (actUser.actAdresse != null)
            {
                var nachrichtenerlaubt = ModulDatentypen.nzBool(actUser.actAdresse.getValue("webnachrichtenerlaubt"));
                record.setValue("nachrichtenerlaubt", nachrichtenerlaubt);
            }

            var gruppen = actUser.getGroups();
            var gruppenString = "";
            // Group ids are joined with commas and no trailing comma, e.g. groups with ids 3 and 7
            // give "3,7". No groups give an empty string.
            foreach (var gruppe in gruppen)
            {
                if (!string.IsNullOrEmpty(gruppenString)) gruppenString += ",";
                gruppenString += gruppe.Value.actID;
            }

            record.setValue("groups", gruppenString);

            return record;
        }

        public void checkNurLesenMeldung(string info)
        {
            // In a read-only session the given text starts the exception message, e.g. "Speichern"
            // yields "Speichern nicht möglich. …" with actSchreibschutzInfo in parentheses.
            // Otherwise nothing happens.
            if (actSchreibschutz)
            {
                info += " nicht möglich. Sie haben nur Lesen-Zugriff. (" + actSchreibschutzInfo + ")";
                throw new Exception(info);
            }
        }
    }
}
