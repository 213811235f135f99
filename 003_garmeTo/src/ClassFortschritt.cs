/*
 * Shows progress text and a position/maximum pair on a WPF label and progress bar owned by a
 * window, and passes the same values to optional subscriber delegates. Each update is sent
 * synchronously to the window's Dispatcher at Background priority, so a caller on a worker thread
 * waits until the control has been set. A public cancel flag is kept alongside and is written
 * through setAbbruch.
 */
using System;
using System.Windows.Controls;

namespace garmeTo
{
    using System.Windows;
    using System.Windows.Threading;
    public class ClassFortschritt
    {
        // Die Felder sind ohne WPF-Typen deklariert, damit die Klasse auch dort geladen werden kann, wo es kein WPF gibt (Mono).
        private DispatcherObject actWindow;
        private object actInfoLbl;
        private object actProgbar;

        public delegate void FortschrittInfoUpdatedEventHandler(string info);
        public delegate void FortschrittUpdatedEventHandler(long pos, long anzahl);

        public bool actAbbruch = false;

        public FortschrittInfoUpdatedEventHandler FortschrittInfoUpdated;
        public FortschrittUpdatedEventHandler FortschrittPositionUpdated;

        public ClassFortschritt(System.Windows.Window win, Label lbl, ProgressBar progbar)
        {
            actWindow = win;
            actInfoLbl = lbl;
            actProgbar = progbar;
        }

        public void reset()
        {
            updateInfo("");
            updateProgbar(0, 0);
        }
        /// <summary>
        /// This method takes the position before the count, while updateProgbar takes the count
        /// first, so keep the argument order in mind when calling either.
        /// </summary>
        public void update(long pos, long anzahl, String info)
        {
            updateInfo(info);
            updateProgbar(anzahl, pos);
        }

        public void updateInfo(String info)
        {
            // Without a label nothing happens, not even the FortschrittInfoUpdated callback, so
            // subscribers only hear about updates that also reach the UI.
            if (actInfoLbl == null) { return; }
            actWindow.Dispatcher.Invoke(new Action<String>(doUpdateInfo),
              System.Windows.Threading.DispatcherPriority.Background,
              new object[] { info });
            FortschrittInfoUpdated?.Invoke(info);
        }
        private void doUpdateInfo(String info)
        {
            ((Label)actInfoLbl).Content = info;
        }
        public void updateProgbar(long anzahl, long pos)
        {
            // The same rule holds here: with no progress bar, FortschrittPositionUpdated is never
            // raised.
            if (actProgbar == null) { return; }
            actWindow.Dispatcher.Invoke(new Action<long,long>(doUpdateProgbar),
              System.Windows.Threading.DispatcherPriority.Background,
              new object[] { anzahl, pos });
            FortschrittPositionUpdated?.Invoke(pos, anzahl);
        }
        /// <summary>
        /// Maximum is set before Value, and each property is written only when it differs from the
        /// requested value.
        /// </summary>
        private void doUpdateProgbar(long anzahl, long pos)
        {
            ProgressBar progbar = (ProgressBar)actProgbar;
            if (progbar.Maximum != anzahl)
            {
                progbar.Maximum = anzahl;
            }
            if (progbar.Value != pos)
            {
                progbar.Value = pos;
            }
        }

        public void setAbbruch(bool abbruch)
        {
            actAbbruch = abbruch;
        }
    }
}
