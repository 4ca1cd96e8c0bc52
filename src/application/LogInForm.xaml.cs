/*
 * A sign-in panel that hands the typed username and password to LogInAttempted listeners; its
 * owner fills the fields with the setters, reports a failure through SetErrorMessage and resets
 * the form with Clear.
 */
using System.Windows;
using System.Windows.Controls;

namespace application
{
    public partial class LogInForm : UserControl
    {
        public delegate void LogInAttemptedEventHandler(string username, string password);

        public event LogInAttemptedEventHandler LogInAttempted;

        public LogInForm() {
            InitializeComponent();
        }

        public void SetUsername(string username) {
            txtUsername.Text = username;
        }

        public void SetPassword(string password) {
            pwdPassword.Password = password;
        }

        /// <summary>
        /// Each flag clears only its own field, while the error text is emptied either way.
        /// </summary>
        public void Clear(bool clearUsername, bool clearPassword) {
            if (clearUsername) txtUsername.Clear();
            if (clearPassword) pwdPassword.Clear();
            lblError.Text = "";
        }

        public void SetErrorMessage(string message) {
            lblError.Text = message;
        }

        private void btnSignIn_Click(object sender, RoutedEventArgs e) {
            lblError.Text = "";
            // With no listener, the click only clears the error text.
            if (LogInAttempted != null) LogInAttempted(txtUsername.Text, pwdPassword.Password);
        }
    }
}
