/*
 * Modal login dialog bound to an AccountModel whose Username is preset to "LoginUser". On Login,
 * when the window validates, it gets the IActivationService from GSP and logs in with the model's
 * email and password. If a user comes back, it is stored in UserInfo and DialogResult is set to
 * true; otherwise a localized warning is shown. Either way the window then closes. Cancel sets
 * DialogResult to false and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public UserInfo UserInfo { get; private set; }
        private readonly AccountModel _accountModel = new AccountModel { Username = "LoginUser" };
        public LoginWindow()
        {
            InitializeComponent();
            DataContext = _accountModel;
        }

        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.IsValid() && _accountModel != null)
                {
                    IActivationService activationService = GSP.Get<IActivationService>();
                    // The null-conditional reads below mean a response without Data or User counts
                    // as a failed login.
                    LoginResponse response = await activationService?.Login(_accountModel.Email, _accountModel.Password);
                    UserInfo userInfo = response?.Data?.User;
                    if (userInfo != null)
                    {
                        UserInfo = response?.Data?.User;
                        this.DialogResult = true;
                    }
                    else
                    {
                        MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("_loc_bad_username_or_pass")}",
                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    // Close runs after both outcomes, so a rejected login ends the dialog instead
                    // of letting the user try again.
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("_loc_bad_username_or_pass")}",
                                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (passwordBox != null)
            {
                // The password is copied into Tag because PasswordBox.Password is not a dependency
                // property. Bindings and styles can read Tag instead.
                passwordBox.Tag = passwordBox.Password;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
