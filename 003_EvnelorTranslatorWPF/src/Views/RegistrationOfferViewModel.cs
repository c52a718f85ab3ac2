/*
 * Backs the registration offer dialog: the register command records an event, closes the dialog
 * with a true result and opens the settings window on the Account tab in create mode.
 */
namespace Evnelor.Translator.WPF.Views
{
    using System.Windows;
    using Common;

    public class RegistrationOfferViewModel : ViewModelBase
    {
        private readonly IAnalyticsService _analyticsService;

        public RegistrationOfferViewModel()
        {
            _analyticsService = GSP.Get<IAnalyticsService>();
            RegisterCommand = new RelayCommand(_ => Register());
        }

        public RelayCommand RegisterCommand { get; }
        public Window View { get; set; }

        private void Register()
        {
            _analyticsService?.RecordEvent("Register Offer screen", "Click Register");
            // View must already be set, as the view's constructor does; setting DialogResult
            // throws unless the window was shown with ShowDialog.
            View.DialogResult = true;
            SettingsWindow.ShowSettingsWindow(SettingsTabs.Account, AccountTabModes.Create);
        }
    }
}
