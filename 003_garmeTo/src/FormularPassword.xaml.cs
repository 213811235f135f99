using System;
using System.Windows;
using System.Windows.Controls;

namespace garmeTo
{
    /// <summary>
    /// Interaction logic for FormularPassword.xaml
    /// </summary>
    public partial class FormularPassword : Window
    {
        public ClassKennwortKriterien kennwortKriterien;
        private string altesKennwort;
        private bool erlaubeLeeresKennwort;
        /// <summary>
        /// Returns "" unless the dialog ended with OK, so cancelled input is never handed out.
        /// </summary>
        public string actUser
        {
            get
            {
                if (!this.DialogResult.HasValue || !this.DialogResult.Value)
                    return "";
                else
                    return this.txtUser.Text;
            }
        }

        /// <summary>
        /// Same rule as actUser: the password is only returned after OK.
        /// </summary>
        public string actPassword
        {
            get
            {
                if (!this.DialogResult.HasValue || !this.DialogResult.Value)
                    return "";
                else
                    return this.txtPassword.Password;
            }
        }

        /// <summary>
        /// Variant without an old password: that field is hidden and altesKennwort stays null, so
        /// the old-password check in BtnOk_Click is skipped.
        /// </summary>
        public FormularPassword(string title, bool inklUser, bool kennwortBestätigen, bool leeresKennwortErlaubt)
        {
            InitializeComponent();

            this.Title = title;
            this.txtUser.Visibility = (inklUser ? Visibility.Visible : Visibility.Collapsed);
            this.lblUser.Visibility = this.txtUser.Visibility;
            this.lblAltesPassword.Visibility = Visibility.Collapsed;
            this.txtAltesPassword.Visibility = Visibility.Collapsed;
            this.lblBestätigung.Visibility = (kennwortBestätigen ? Visibility.Visible : Visibility.Collapsed);
            this.txtBestätigung.Visibility = this.lblBestätigung.Visibility;
            this.erlaubeLeeresKennwort = leeresKennwortErlaubt;
        }

        /// <summary>
        /// alterKennwortHash is compared against the SHA-512 hash of the typed old password, so it
        /// must be produced by ModulString.sha512HashBerechnen.
        /// </summary>
        public FormularPassword(string title, string alterKennwortHash, bool inklUser, bool kennwortBestätigen, bool leeresKennwortErlaubt)
        {
            InitializeComponent();

            this.Title = title;
            this.txtUser.Visibility = (inklUser ? Visibility.Visible : Visibility.Collapsed);
            this.lblUser.Visibility = this.txtUser.Visibility;
            this.lblAltesPassword.Visibility = Visibility.Visible;
            this.txtAltesPassword.Visibility = Visibility.Visible;
            this.lblBestätigung.Visibility = (kennwortBestätigen ? Visibility.Visible : Visibility.Collapsed);
            this.txtBestätigung.Visibility = this.lblBestätigung.Visibility;
            this.altesKennwort = alterKennwortHash;
            this.erlaubeLeeresKennwort = leeresKennwortErlaubt;
        }

        /// <summary>
        /// Checks run in order old password, empty password, criteria, confirmation; the first
        /// failure shows a message and keeps the dialog open.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.altesKennwort != null && this.altesKennwort != ModulString.sha512HashBerechnen(this.txtAltesPassword.Password))
                {
                    MessageBox.Show("Das alte Kennwort ist nicht korrekt.");
                    return;
                }
                // When empty passwords are allowed, an empty one still goes through
                // kennwortKriterien if criteria are set.
                if (!this.erlaubeLeeresKennwort && string.IsNullOrEmpty(this.txtPassword.Password))
                {
                    MessageBox.Show("Es wurde kein Kennwort angegeben.");
                    return;
                }
                if (this.kennwortKriterien != null)
                {
                    try
                    {
                        this.kennwortKriterien.kennwortValidieren(this.txtPassword.Password);
                    }
                    catch (ClassKennwortKriterien.SchlechtesKennwortException ex)
                    {
                        MessageBox.Show(ex.Message);
                        return;
                    }
                }
                
                // Confirmation is compared only when that field is shown.
                if (this.txtBestätigung.Visibility == Visibility.Visible && this.txtPassword.Password != this.txtBestätigung.Password)
                {
                    MessageBox.Show("Kennwort und Kennwortbestätigung sind nicht identisch.");
                    return;
                }
                // Setting DialogResult closes the modal dialog.
                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                this.handleException(ex);
            }
        }

        private void handleException(Exception ex)
        {
            MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Closing by the window frame sets DialogResult to false, so ShowDialog().Value in
        /// passwordPrompt never meets a null.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if(!this.DialogResult.HasValue)
                this.DialogResult = false;
        }

        /// <summary>
        /// Hiding Cancel does not stop the window from being closed by its frame.
        /// </summary>
        public bool DialogAbbrechbar {
            get { return this.btnCancel.Visibility == Visibility.Visible; }
            set { this.btnCancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Returns false with an empty password when cancelled.
        /// </summary>
        public static bool passwordPrompt(Window owner, string caption, out string password, bool passwordBestätigen,  bool dialogAbbrechbar = true, bool erlaubeLeeresKennwort = false, ClassKennwortKriterien kennwortKriterien = null)
        {
            FormularPassword formularPassword = new FormularPassword(caption, false, passwordBestätigen, erlaubeLeeresKennwort);
            formularPassword.DialogAbbrechbar = dialogAbbrechbar;
            formularPassword.kennwortKriterien = kennwortKriterien;
            formularPassword.Owner = owner;
            if (formularPassword.ShowDialog().Value)
            {
                password = formularPassword.actPassword;
                return true;
            }
            password = "";
            return false;
        }

        /// <summary>
        /// Variant with user name; confirmation is always off here.
        /// </summary>
        public static bool passwordPrompt(Window owner, string caption, out string user, out string password, bool erlaubeLeeresKennwort = false, ClassKennwortKriterien kennwortKriterien = null)
        {
            FormularPassword formularPassword = new FormularPassword(caption, true, false, erlaubeLeeresKennwort);
            formularPassword.kennwortKriterien = kennwortKriterien;
            formularPassword.Owner = owner;
            if (formularPassword.ShowDialog().Value)
            {
                user = formularPassword.actUser;
                password = formularPassword.actPassword;
                return true;
            }
            user = "";
            password = "";
            return false;
        }
    }
}
