/*
 * Registration dialog. The form binds to an AccountModel, and on Create the whole window is
 * validated before the activation service from GSP registers the user. Success stores the returned
 * user in UserInfo and sets DialogResult to true, so a caller using ShowDialog should read
 * UserInfo only after a true result. A duplicate-email error instead offers password recovery for
 * the entered address, and other errors show a message and close without a user.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for CreateAccountWindow.xaml
    /// </summary>
    public partial class CreateAccountWindow : Window
    {
        /// <summary>
        /// The exact error code for an email that is already registered; compared with ==, so case
        /// matters.
        /// </summary>
        private const string REGISTRATION_DUPLICATE_ERROR = "REGISTRATION__EMAIL_ALREADY_TAKEN";

        public UserInfo UserInfo { get; private set; }

        private readonly AccountModel _accountModel = new AccountModel();

        public CreateAccountWindow()
        {
            InitializeComponent();
            DataContext = _accountModel;
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var textBox = sender as PasswordBox;
            if (textBox != null)
            {
                // PasswordBox.Password is not a dependency property, so each change is mirrored
                // into Tag, where bindings can reach it.
                textBox.Tag = textBox.Password;
            }
        }

        private async void btnCreateAcount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsValid walks the logical tree and opens the tooltip of the first invalid
                // element; when it fails, the click does nothing further.
                if (this.IsValid() && _accountModel != null)
                {
                    var activationService = GSP.Get<IActivationService>();
                    var response = await activationService?.RegisterUser(_accountModel.Username, _accountModel.Email, _accountModel.Password);
                    if (response != null)
                    {
                        if (response.ErrorCode == REGISTRATION_DUPLICATE_ERROR)
                        {
                            MessageBoxResult mbResult = MessageBox.Show(this, string.Format("{0}", Application.Current.TryFindResource("_loc_duplicate_email")), string.Format("{0}", Application.Current.TryFindResource("msgInfoTitle")), MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                            if (mbResult == MessageBoxResult.Yes)
                            {
                                await activationService.RecoverPassword(_accountModel.Email);
                                MessageBox.Show(this, string.Format("{0}", Application.Current.TryFindResource("RegistrationPasswordSent")), string.Format("{0}", Application.Current.TryFindResource("msgInfoTitle")), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }
                            else
                            {
                                // Declining recovery returns before Close, leaving the window open
                                // so the email can be changed.
                                return;
                            }
                        }
                        else if (response.ErrorCode == null && response.ErrorMessage == null)
                        {
                            // Success means both ErrorCode and ErrorMessage are null. UserInfo can
                            // still be null if the response carries no Data or User.
                            UserInfo = response?.Data?.User;
                            DialogResult = true;
                        }
                        else
                        {
                            // Any other error code or message reaches this generic error, and the
                            // window then closes with DialogResult unset and UserInfo null.
                            MessageBox.Show(this, string.Format("{0}", Application.Current.TryFindResource("RegistrationUnknownError")), string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, string.Format("{0}", Application.Current.TryFindResource("RegistrationUnknownError")), string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                    // Reached after success, after recovery, or after a null or failed response.
                    this.Close();
                }
            }
            catch (Exception)
            {
                // Any exception skips Close, so the window stays open. This message is owned by
                // the main window rather than by this one.
                MessageBox.Show(Application.Current.MainWindow, string.Format("{0}", Application.Current.TryFindResource("_loc_bad_username_or_pass")), string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")), MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
