/*
 * Modal WPF dialog that asks for a user name and password. BtnOk and BtnCancel set DialogResult,
 * which closes the window, and the two read-only properties hand out the typed values only when
 * that result is true. passwordPrompt handles the whole exchange: it builds the dialog with the
 * given caption, shows it modally and returns the values through out parameters.
 */
using System;
using System.Windows;

namespace velveMex
{
    public partial class FormularPassword : Window
    {
        /// <summary>
        /// Returns an empty string unless the dialog ended with OK, so a cancelled or still-open
        /// dialog does not hand out what was typed; actPassword follows the same rule.
        /// </summary>
        public string actUser
        {
            get
            {
                if (DialogResult.HasValue && DialogResult.Value)
                    return txtUser.Text;
                return "";
            }
        }

        public string actPassword
        {
            get
            {
                if (DialogResult.HasValue && DialogResult.Value)
                    return txtPassword.Password;
                return "";
            }

        }
        /// <summary>
        /// The parameterless form uses a fixed German prompt as the window title.
        /// </summary>
        public FormularPassword() : this("Geben Sie Benutzername und Kennwort ein")
        {
        }
        public FormularPassword(String title)
        {
            InitializeComponent();
            Title = title;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = true;
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }
        private void handleException(Exception ex)
        {
            MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!DialogResult.HasValue)
            {
                DialogResult = false;
            }
        }

        public static bool passwordPrompt(String caption, out string user, out string password)
        {
            FormularPassword f = new FormularPassword(caption);
            // On false both out values are set to empty strings, so callers get non-null outputs
            // either way.
            if (f.ShowDialog().Value)
            {
                user = f.actUser;
                password = f.actPassword;
                return true;
            }
            else
            {
                user = "";
                password = "";
                return false;
            }
        }
    }
}
