/*
 * Backs a support request form. Email and Message start from application resource strings, and the
 * setters only store and notify. Validation happens on demand through IDataErrorInfo: the indexer
 * checks one property by name, and Error reports the first one that fails.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Reflection;

namespace Evnelor.Translator.WPF
{
    public class SupportRequestModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// TryFindResource yields null for a missing key, and the cast keeps it null, which the
        /// indexer then reports as empty.
        /// </summary>
        private string _message = (string)Application.Current.TryFindResource("settings_text");
        private string _email = (string)Application.Current.TryFindResource("_loc_settings_email");
        public event PropertyChangedEventHandler PropertyChanged;

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                this.OnPropertyChanged("Email");
            }
        }
        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                this.OnPropertyChanged("Message");
            }
        }


        /// <summary>
        /// Walks this type's public properties through the indexer and returns the first non-empty
        /// message, otherwise an empty string. Error itself and the indexer are skipped: reading
        /// them here would recurse or need an index.
        /// </summary>
        public string Error
        {
            get
            {
                string error = string.Empty;
                Type type = this.GetType();
                PropertyInfo[] propertyInfo = type.GetProperties();

                foreach (PropertyInfo property in propertyInfo)
                {
                    if (property.Name == nameof(Error) || property.GetIndexParameters().Length > 0)
                        continue;

                    var result = this[property.Name];

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        return result;
                    }
                }

                return error;
            }
        }

        private bool _isBusy;
        /// <summary>
        /// Error reads IsBusy as well. Its text is "True" or "False", never blank, so it always
        /// passes.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                _isBusy = value;
                this.OnPropertyChanged("IsBusy");
            }
        }

        public string this[string columnName]
        {
            get
            {
                string result = string.Empty;
                var type = this.GetType();
                // Any public property name works, because the lookup uses reflection rather than a
                // fixed list.
                var pi = type.GetProperty(columnName);
                var pv = pi.GetValue(this, null);
                // Non-string values are checked by their ToString text, and a null value counts as
                // empty.
                var pString = pv != null ? pv.ToString() : null;

                if (string.IsNullOrWhiteSpace(pString))
                {
                    result = "Can not be empty";
                }
                else if (columnName == nameof(Email) && !Extensions.IsValidEmailAddress(pString))
                {
                    result = "Should be valid e-mail address";
                }
                return result;

            }
        }


        private void OnPropertyChanged(string prop)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
