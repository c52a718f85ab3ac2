/*
 * Backs the business offer dialog. The learn-more command records an analytics event, closes the
 * dialog with a true result and then opens the configured offer URL, if one is set.
 */
namespace Evnelor.Translator.WPF.Views
{
    using System.Threading.Tasks;
    using System.Windows;
    using Common;

    public class BusinessOfferViewModel : ViewModelBase
    {
        private readonly IAnalyticsService _analyticsService;
        private readonly BackensterConfig _backensterConfig;

        public BusinessOfferViewModel()
        {
            // Read once at construction; later config changes are not seen.
            _backensterConfig = GSP.Get<IActivationService>()?.GetBackensterConfig()?.Config;
            _analyticsService = GSP.Get<IAnalyticsService>();
            LearnMoreCommand = new RelayCommand(async _ => await Register());
        }

        public RelayCommand LearnMoreCommand { get; }
        public Window View { get; set; }

        private async Task Register()
        {
            _analyticsService?.RecordEvent("Business Offer screen", "Click Learn More");
            // Setting DialogResult closes the window, and throws if the window was not opened with
            // ShowDialog.
            View.DialogResult = true;
            // A blank or missing URL closes the dialog without opening anything.
            if (!string.IsNullOrWhiteSpace(_backensterConfig?.BusinessOfferURL))
            {
                await ShellHelper.LaunchUrlAsync(_backensterConfig.BusinessOfferURL);
            }
        }
    }
}
