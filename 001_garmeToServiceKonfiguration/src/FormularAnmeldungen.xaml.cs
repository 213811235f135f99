/*
 * Loads a list of sessions from an administration service via getSitzungen and shows it without
 * blocking the window. Rendering the window or clicking refresh calls aktualisieren, which starts
 * a BackgroundWorker. On the worker thread, the JSON answer is parsed and mapped to
 * ClassListenEintrag rows. The completed handler then runs on the UI thread, binds the rows to
 * lstSitzungen, reports any error and restores the cursor. The anmeldungen field hands the result
 * from one thread to the other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using garmeTo;
using System.ServiceModel;


namespace garmeToServiceKonfiguration
{
    public partial class FormularAnmeldungen : Window
    {

        private BackgroundWorker worker;

        private List<ClassListenEintrag> anmeldungen;

        public FormularAnmeldungen()
        {
            InitializeComponent();

            worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            string js;
            ClassDbRecordList rl = null;
            ClassListenEintrag le;

            using (ChannelFactory<InterfaceApiAdmin> cf = ModulService.getNamedPipesClientFactory<InterfaceApiAdmin>("administration"))
            {
                js = (string)cf.CreateChannel().getSitzungen("");
                try
                {
                    rl = ModulDatenbank.jsonToRecords(js);
                }
                catch (Exception)
                {
                    // If the answer cannot be parsed, the raw text becomes the exception message,
                    // so an error text sent by the service reaches the user; the exception leaves
                    // DoWork and arrives as e.Error.
                    throw new Exception(js);
                }
            }

            // Built on the worker thread and only handed to the field once complete; the completed
            // handler reads it on the UI thread after DoWork returns.
            var liste = new List<ClassListenEintrag>();

            foreach(ClassDbRecord r in rl)
            {
                le = new ClassListenEintrag();

                le.id = r.getValue("id").nzStr() ;
                le.Benutzer = r.getValue("benutzer").nzStr();
                // Convert.ToDateTime throws for values it cannot convert, and that exception also
                // ends up in e.Error.
                le.LoginAt = Convert.ToDateTime(r.getValue("loginAt"));
                le.LetzterZugriff = Convert.ToDateTime(r.getValue("letzterZugriff"));
                le.adresse = r.getValue("adresse").nzStr();

                liste.Add(le);
            }
            // Skipped when anything above throws, so a failed refresh leaves the previously loaded
            // list in place.
            anmeldungen = liste;

        }

        private void Worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Runs before the error check, so after a failure lstSitzungen still shows the
                // last successful list, or null before the first one.
                lstSitzungen.ItemsSource = anmeldungen;
                if (e.Error != null) { handleException(e.Error); }
            }
            catch (Exception ex) { handleException(ex); }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        private void aktualisieren()
        {
            // RunWorkerAsync throws while the worker is still running, so a click during a load is
            // ignored.
            if (worker.IsBusy) { return; }
            worker.RunWorkerAsync();
            // Set back to the arrow in the completed handler's finally block, whether the load
            // succeeded or not.
            this.Cursor = System.Windows.Input.Cursors.Wait;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try { aktualisieren(); }
            catch (Exception ex) { handleException(ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            try { Close(); }
            catch (Exception ex) { handleException(ex); }
        }


        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            try { aktualisieren(); }
            catch (Exception ex) { handleException(ex); }
        }

        private void handleException(Exception ex)
        {
            // Shows only the message text, with an empty caption.
            MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// One row of the session list, with public properties that WPF bindings can read.
    /// </summary>
    public class ClassListenEintrag
    {
        public string Benutzer { get; set; }

        public DateTime LoginAt { get; set; }

        public DateTime LetzterZugriff { get; set; }

        public string id { get; set; }

        public string adresse { get; set; }

        public ClassListenEintrag() { }

        public ClassListenEintrag(string id, string benutzer, DateTime loginAt, DateTime letzterZugriff, string adresse)
        {
            this.Benutzer = benutzer;
            this.LoginAt = loginAt;
            this.LetzterZugriff = letzterZugriff;
            this.id = id;
            this.adresse = adresse;
        }
    }
}
