/*
 * View model for the activation dialog. It holds the activation code, email and password, and
 * validates them through the ViewModelBase error store. On Activate it either reuses the stored
 * user or logs in, then closes the dialog with a true result. Validation runs in each setter and
 * again in Activate, so errors are current when the command fires.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public class ActivationWindowViewModel : ViewModelBase
    {
        private readonly ActivationWindowModel _model;
        private string _activationCode;
        private string _email;
        private SecureString _securePassword;
        /// <summary>
        /// Message texts are looked up in application resources on first use; a missing resource or
        /// a non-string value gives null.
        /// </summary>
        private readonly Lazy<string> _validationErrorEmail = new Lazy<string>(() => Application.Current.TryFindResource("_loc_support_request_correct") as string);
        private readonly Lazy<string> _validationErrorPassword = new Lazy<string>(() => Application.Current.TryFindResource("ValidationErrorPassword") as string);

        public ActivationWindowViewModel(ActivationWindowModel model)
        {
            _model = model;

            // Activate can always execute; validation happens inside it rather than through
            // CanExecute.
            ActivateCommand = new RelayCommand(async _ => await Activate(), c => true);
            // Purchase is enabled only when the model has a store link.
            PurchaseLicenseCommand = new RelayCommand(c => _model.PurchaseLicense(), c => _model.CanPurchaseLicense);
        }

        public RelayCommand ActivateCommand { get; }
        public RelayCommand PurchaseLicenseCommand { get; }
        public Window View { get; set; }

        public string ActivationCode
        {
            get => _activationCode;
            set
            {
                _activationCode = value;
                NotifyPropertyChanged(nameof(ActivationCode));
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                ValidateEmail();
                NotifyPropertyChanged(nameof(Email));
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }

        public SecureString SecurePassword
        {
            get => _securePassword;
            set
            {
                _securePassword = value;
                ValidatePassword();
                NotifyPropertyChanged(nameof(SecurePassword));
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsCredentialsRequired => _model.IsCredentialsRequired;

        private void ValidateEmail()
        {
            ClearErrors(nameof(Email));
            // The email is checked only while no stored user email exists; otherwise any value,
            // including null, passes.
            if (IsCredentialsRequired && !Extensions.IsValidEmailAddress(Email))
            {
                AddError(nameof(Email), _validationErrorEmail.Value);
            }
        }

        private void ValidatePassword()
        {
            ClearErrors(nameof(SecurePassword));
            // A null password or one shorter than two characters is rejected, and this check runs
            // whether or not credentials are required.
            if (SecurePassword == null || SecurePassword.Length < 2)
            {
                AddError(nameof(SecurePassword), _validationErrorPassword.Value);
            }
        }

        private void Validate()
        {
            ValidateEmail();
            ValidatePassword();
        }

        private async Task Activate()
        {
            // Both fields are revalidated here because a setter may never have run, for example
            // when the user never typed a password.
            Validate();
            if (HasErrors)
            {
                // Only the first error is shown, and the dialog stays open.
                var error = GetErrors().FirstOrDefault();
                if (error != null)
                {
                    MessageBox.Show(View, error, (string)Application.Current.TryFindResource("msgWarningTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return;
            }

            var userInfo = _model.UserInfo;
            // Login happens only when the stored user or its email is null; a failed login shows a
            // message and leaves the dialog open for another try.
            if (userInfo?.Email == null)
            {
                userInfo = await _model.Login(Email, SecurePassword);
                if (userInfo == null)
                {
                    MessageBox.Show(View,
                        $"{Application.Current.TryFindResource("_loc_bad_username_or_pass")}",
                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (userInfo != null)
            {
                // Setting DialogResult closes the dialog and makes ShowDialog return true, which
                // lets ActivateApp go on to the activation code.
                View.DialogResult = true;
            }
        }
    }
}
