/*
 * Runs a one-shot timer that fires at a set time of day, then checks whether a newer application
 * version should be installed and, if not, installs the license again. start arms the timer,
 * UpdateTimer_Elapsed calls update, and the timer is re-armed only when update returns false or
 * throws. A started update or a successful license install therefore ends the countdown here. The
 * updateUhrzeit setter, stop and close share the timer and the geschlossen flag, and once close
 * has run, start arms nothing. Results are reported through the UpdateStartMeldung event and the
 * log file.
 */
using System;
using System.Timers;

namespace garmeTo
{
    public class ClassAutoUpdate
    {
        public String kundennummer;
        public String seriennummer;
        public bool nurLizenz;
        public DayOfWeek wochentag;
        /// <summary>
        /// Backing field, written directly in the constructor because the property setter reads
        /// updateTimer, which does not exist yet at that point.
        /// </summary>
        private DateTime m_updateUhrzeit;
        public DateTime updateUhrzeit
        {
            get { return m_updateUhrzeit; }
            set
            {
                // Remembering the running state lets a new time restart the countdown with the new
                // interval, while a stopped updater stays stopped.
                bool running = updateTimer.Enabled;
                stop();
                m_updateUhrzeit = value;
                if (running)
                {
                    start();
                }
            }
        }
        private Timer updateTimer;
        /// <summary>
        /// Set only by close; start checks it, so no later call, including the retries from the
        /// Elapsed handler, re-arms a closed updater.
        /// </summary>
        private bool geschlossen;

        /// <summary>
        /// erfolg is true when an update was started, null when it was skipped on the scheduled
        /// weekday, and false when the check threw.
        /// </summary>
        public delegate void UpdateStartMeldungHandler(String meldung, String meldungKurz, Boolean? erfolg);
        public event UpdateStartMeldungHandler UpdateStartMeldung;


        public ClassAutoUpdate(DateTime updateUhrzeit, DayOfWeek wochentag, String kundennummer, String seriennummer, bool nurLizenz)
        {
            this.kundennummer = kundennummer;
            this.seriennummer = seriennummer;
            this.nurLizenz = nurLizenz;
            this.wochentag = wochentag;
            m_updateUhrzeit = updateUhrzeit;
            updateTimer = new Timer();
            // With AutoReset off each countdown fires once; the next one is set explicitly through
            // start.
            updateTimer.AutoReset = false;
            updateTimer.Elapsed += UpdateTimer_Elapsed;
        }

        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // False means neither an update was started nor the license installed, so the next
                // countdown is set.
                if (!update())
                {
                    start();
                }
            }
            catch (Exception err)
            {
                String titel = Environment.MachineName + ": Automatisches Update für brimeVex touch / Kundenportal fehlgeschlagen.";
                String text = "Das automatische Update für brimeVex touch / Kundenportal auf " + Environment.MachineName + " konnte nicht gestartet werden: " + err.Message;
                UpdateStartMeldung?.Invoke(text, titel, false);
                ModulMsg.insertLog(text, "velveMex.log", false);
                start();
            }
        }

        /// <summary>
        /// Prüft, ob ein Update ansteht und startet es, andernfalls wird die Lizenz installiert
        /// </summary>
        private bool update()
        {
            // An update runs whenever the local version is older than the last important version,
            // or, only on the weekday in wochentag, older than the current version. Example: with
            // wochentag Monday, today Wednesday and a local version below the last important one,
            // the update starts and the message says it was brought forward. With nurLizenz the
            // version check is skipped.
            bool lizenzOK = false;
            bool updateGestartet = false;
            String titel;
            String text;

            String versionHier = ModulSystem.getAppVersion(true);

            if (!nurLizenz)
            {
                // jetzt ist Update dran, wenn ein wichtiges Update vorliegt oder am Stichtag eine neuere Version verfügbar ist
                bool isWichtig4Update = ModulSystem.compareAppVersion(versionHier, ModulSetup.getLastImportantVersion(), false) < 0;
                bool updateNoetig = isWichtig4Update || (wochentag == DateTime.Today.DayOfWeek && ModulSystem.compareAppVersion(versionHier, ModulSetup.getCurrentVersion(), true) < 0);
                if (updateNoetig)
                {
                    titel = Environment.MachineName + ": Automatisches Update für brimeVex touch / Kundenportal gestartet";
                    text = "Es ist eine neue Version von brimeVex touch / Kundenportal verfügbar. Automatisches Update wird auf " + Environment.MachineName + " gestartet.";
                    if (isWichtig4Update)
                    {
                        text += " Es handelt sich um ein wichtiges Update" + (wochentag != DateTime.Today.DayOfWeek ? ", das im Zeitplan vorgezogen wird" : "") + ".";
                    }
                    ModulMsg.insertLog(text, "velveMex.log", false);

                    // Eigentliches Update starten
                    ModulSetup.startUpdate(ModulSystem.InstallPfad(), kundennummer, seriennummer, true, true, true, true, true, "", "");

                    UpdateStartMeldung?.Invoke(text, titel, true);

                    updateGestartet = true;
                }
                else
                {
                    titel = Environment.MachineName + ": Update für brimeVex touch / Kundenportal übersprungen";
                    text = "Es ist keine neuere Version von brimeVex touch / Kundenportal verfügbar. Es wird kein automatisches Update auf " + Environment.MachineName + " durchgeführt.";
                    ModulMsg.insertLog(text, "velveMex.log", false);
                    if (wochentag == DateTime.Today.DayOfWeek)
                    {
                        // The skip event is raised only on the scheduled weekday, so checks on
                        // other days leave just the log entry.
                        UpdateStartMeldung?.Invoke(text, titel, null);
                    }
                }
            }
            if (!updateGestartet)
            {
                // Reached whenever no update was started; a successful license install triggers
                // restartAsync(500) on the service and counts as success.
                if (lizenzOK = ModulService.installiereLizenz(kundennummer, seriennummer))
                {
                    ModulServiceEx.actService.restartAsync(500);
                }
            }
            return updateGestartet || lizenzOK;
        }

        public void start()
        {
            // neuen countdown stellen - nur, wenn nicht schon einer läuft und der Updater nicht geschlossen ist
            if (updateTimer.Enabled || geschlossen)
            {
                return;
            }
            TimeSpan dauer = garmeTo.ModulDatentypen.getDauerBisUhrzeit(updateUhrzeit);
            updateTimer.Interval = dauer.TotalMilliseconds;
            updateTimer.Start();
            // Hours come from the floored total, so a wait of 26 h 30 min logs as "26 h 30 m 0 s"
            // and does not wrap at 24.
            ModulMsg.insertLog($"Nächste Update-Prüfung in {(long)Math.Floor(dauer.TotalHours)} h {dauer.Minutes} m {dauer.Seconds} s", "velveMex.log", false);
        }

        public void stop()
        {
            if (!updateTimer.Enabled)
            {
                return;
            }
            updateTimer.Stop();
            ModulMsg.insertLog("Updater gestoppt", "velveMex.log", false);
        }

        public void close()
        {
            // The flag is set first so start refuses from here on; Close then releases the timer.
            geschlossen = true;
            stop();
            updateTimer.Close();
        }
    }

}
