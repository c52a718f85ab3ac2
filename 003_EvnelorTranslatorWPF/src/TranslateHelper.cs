using System;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// The purchase flow and the checks around an online translation, shared by the main window,
    /// the popup and the settings.
    /// </summary>
    public static class TranslateHelper
    {
        /// <summary>
        /// Offers the paid version when the program is not paid and returns whether it is paid
        /// afterwards. linkClick (the Activate and Purchases buttons) opens the purchases window,
        /// needDemo (a feature the user reached) the slider showing the paid features, neither the
        /// plain proposition. "Buy" opens the remote config's store link, "Activate" the activation
        /// dialog.
        /// </summary>
        public static async Task<bool> PurchaseFullVersion1(bool linkClick, bool needDemo)
        {
            var settingsService = GSP.Get<ISettingsService>();
            if (await settingsService.GetIsPaidVersion())
                return true;

            bool buy, activate;
            if (linkClick)
            {
                var window = ShowDialog(new PurchasesWindow());
                buy = window.YearClicked;
                activate = window.MonthClicked;
            }
            else if (needDemo)
            {
                var window = ShowDialog(new PurchaseSliderWindow());
                buy = window.RedClicked;
                activate = window.BlueClicked;
            }
            else
            {
                var window = ShowDialog(new PropositionWindow());
                buy = window.RedClicked;
                activate = window.BlueClicked;
            }

            var storeLink = GSP.Get<IMainWindow>()?.BackensterConfig?.OurSiteStoreLink;
            if (buy && !string.IsNullOrWhiteSpace(storeLink))
                await ShellHelper.LaunchUrlAsync(storeLink);
            else if (activate)
                await ActivationHelper.ActivateApp();

            return await settingsService.GetIsPaidVersion();
        }

        /// <summary>
        /// Refuses an online request whose text is longer than the remote config allows: the paid
        /// limit for a paid program, the free one otherwise. The user is told and the refusal is
        /// returned; null means within the limit (or no config, or no limit set).
        /// </summary>
        public static Task<Exception> CheckLimits(BackensterConfig config, string text, string from, string to, bool fullVersion)
        {
            var limit = config == null ? 0 : fullVersion ? config.CharacterCountRequestLimitPaid : config.CharacterCountRequestLimitFree;
            if (limit <= 0 || (text?.Length ?? 0) <= limit)
                return Task.FromResult<Exception>(null);

            GSP.Get<IAnalyticsService>()?.RecordLimit("characters", from, to, text.Length.ToString());
            var message = string.Format($"{Application.Current.TryFindResource("msgCharactersLimit")}", limit);
            MessageBox.Show(Application.Current.MainWindow, message, $"{Application.Current.TryFindResource("msgWarningTitle")}", MessageBoxButton.OK, MessageBoxImage.Warning);
            return Task.FromResult<Exception>(new TranslateException(message));
        }

        /// <summary>
        /// Counts an online translation's source characters and records it in analytics; offline
        /// translations are not counted, as with files and images.
        /// </summary>
        public static Task ProcessTranslateResponse(TranslateResponse response, BackensterConfig config)
        {
            if (response != null && !response.IsOffline)
            {
                var source = response.Source is object[] rows ? string.Join(" ", rows) : response.Source?.ToString() ?? string.Empty;
                GSP.Get<ICountingService>()?.IncrementTranslation(source);
                GSP.Get<IAnalyticsService>()?.RecordTranslate("text", response.From, response.To, source.Length);
            }
            return Task.CompletedTask;
        }

        private static T ShowDialog<T>(T window) where T : Window
        {
            // A minimized owner would hide the dialog with it.
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null && mainWindow != window && mainWindow.IsVisible && mainWindow.WindowState != WindowState.Minimized)
            {
                window.Owner = mainWindow;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ShowDialog();
            return window;
        }
    }
}
