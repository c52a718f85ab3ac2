using System;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF.Views.ViewModels
{
    /// <summary>
    /// The signed-in user and the licence state shown on the Account tab.
    /// </summary>
    public class UserLicenseInfoViewModel : ViewModelBase
    {
        private UserInfo _userInfo;
        private DateTime? _expirationDate;

        public string Email => _userInfo?.Email;

        /// <summary>
        /// The licence's end date for a paid program, in the interface language; empty otherwise.
        /// </summary>
        public string LicenseText => _expirationDate == null
            ? string.Empty
            : $"{Application.Current.TryFindResource("txtLicenseExpirationDate")} {_expirationDate.Value.ToLongDateString()}";

        public async Task UpdateLicenseInfo(UserInfo userInfo)
        {
            _userInfo = userInfo;
            var settingsService = GSP.Get<ISettingsService>();
            _expirationDate = settingsService != null && await settingsService.GetIsPaidVersion()
                ? await settingsService.GetExpirationDate()
                : null;
            NotifyPropertiesChanged();
        }

        /// <summary>
        /// Makes the bound texts read again, e.g. after the interface language changed.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            NotifyPropertyChanged(nameof(Email));
            NotifyPropertyChanged(nameof(LicenseText));
        }
    }
}
