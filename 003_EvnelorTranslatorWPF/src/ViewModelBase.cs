/*
 * Gives view models property-change notification and per-property validation errors for WPF
 * binding. Errors are kept as a set of messages per property name. Adding or clearing errors
 * raises ErrorsChanged for that property and then PropertyChanged for HasErrors, so bound controls
 * refresh both their error display and anything bound to HasErrors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Evnelor.Translator.WPF
{
    public abstract class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Keys ignore case under the invariant culture, so "Name" and "name" share one set. The
        /// sets use the same comparison, so repeated messages collapse into one.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _errors =
            new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Sets are only created when a non-empty message is added and are removed whole, so any
        /// key present means at least one error.
        /// </summary>
        public bool HasErrors => _errors.Count > 0;

        public virtual IEnumerable GetErrors(string propertyName)
        {
            // TryGetValue leaves errors as null when the property has none, so this returns null.
            _errors.TryGetValue(propertyName, out HashSet<string> errors);

            return errors;
        }

        protected IEnumerable<string> GetPropertyErrors(string propertyName)
        {
            _errors.TryGetValue(propertyName, out HashSet<string> errors);
            // Returns an empty sequence instead of null, so callers can enumerate the result
            // directly.
            return errors ?? Enumerable.Empty<string>();
        }

        protected IEnumerable<string> GetErrors()
        {
            // Flattens the messages of every property into one sequence; the order follows the
            // dictionary and is not defined.
            return _errors.Values.SelectMany(x => x);
        }

        protected void AddError(string propertyName, string error)
        {
            // Null or empty messages are ignored and raise no event.
            if (string.IsNullOrEmpty(error))
            {
                return;
            }

            if (!_errors.TryGetValue(propertyName, out HashSet<string> errors))
            {
                errors = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                _errors[propertyName] = errors;
            }

            // A duplicate message is not stored again, but the change events below are still
            // raised.
            errors.Add(error);
            OnErrorsChanged(propertyName);
        }

        protected void ClearErrors(string propertyName)
        {
            // Events fire only when the property actually had errors.
            if (_errors.Remove(propertyName))
            {
                OnErrorsChanged(propertyName);
            }
        }

        protected void ClearErrors()
        {
            if (_errors.Count > 0)
            {
                // The keys are copied before Clear so each one can still be reported. The events
                // come after clearing, so handlers already see no errors.
                var propertyNames = _errors.Keys.ToArray();
                _errors.Clear();
                foreach (string propertyName in propertyNames)
                {
                    OnErrorsChanged(propertyName);
                }
            }
        }

        private void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            // Raised once per changed property, so ClearErrors() with three keys notifies
            // HasErrors three times.
            NotifyPropertyChanged(nameof(HasErrors));
        }

        public void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
