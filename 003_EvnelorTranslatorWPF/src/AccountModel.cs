/*
 * Holds account form fields for a bound view. Each setter stores the value, reruns that field's
 * check through the base class's ClearErrors and AddError, and then raises the property change, so
 * the errors are already current when listeners read the new value. Error texts are looked up in
 * application resources by key.
 */
using System.Windows;
using System;
using System.Linq;

namespace Evnelor.Translator.WPF
{
    public class AccountModel : ViewModelBase
    {
        private string _email;
        private string _password;
        private string _username;


        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                ValidateUserName();
                NotifyPropertyChanged("Username");
            }
        }
        public string Email
        {
            get { return _email; }
            set
            {
                _email = value;
                ValidateEmail();
                NotifyPropertyChanged("Email");
            }
        }
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                ValidatePassword();
                NotifyPropertyChanged("Password");
            }
        }

        #region Error validate private methods 

        private void ValidateUserName()
        {
            ClearErrors("Username");

            // A blank value, or one shorter than five characters, fails. "abcd" is rejected, while
            // "  abc  " passes because the spaces count toward the length.
            if (string.IsNullOrWhiteSpace(Username) || Username.Length < 5)
            {
                AddError("Username", $"{Application.Current.TryFindResource("ValidationErrorUsername")}");
            }

        }
        private void ValidatePassword()
        {
            ClearErrors("Password");

            if (string.IsNullOrWhiteSpace(Password) || Password.Length < 2)
            {
                AddError("Password", $"{Application.Current.TryFindResource("ValidationErrorPassword")}");
            }

        }
        private void ValidateEmail()
        {
            ClearErrors("Email");
            // At most one email error is added per call. A non-blank value without "@" gets the
            // first message; anything else, blank values included, goes to IsValidEmailAddress.
            if (!string.IsNullOrWhiteSpace(Email) && !Email.Contains("@"))
            {
                AddError("Email", $"{Application.Current.TryFindResource("settings_EmailError")}");
            }
            else if (!Extensions.IsValidEmailAddress(Email))
            {
                AddError("Email", $"{Application.Current.TryFindResource("_loc_support_request_correct")}");
            }
        }

        #endregion
    }
}
