/*
 * Shows a purchase dialog whose two buttons each record an analytics event, set their own public
 * flag and close the window through DialogResult. The constructor counts every opening of the
 * window. The privacy, restore and close actions only record analytics events, and the privacy
 * action also opens the policy page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public partial class PurchasesWindow
    {
        /// <summary>
        /// Set together with DialogResult in btnYear_Click, so a caller can tell after the dialog
        /// returns whether this button closed it.
        /// </summary>
        public bool YearClicked { get; private set; } = false;

        public bool MonthClicked { get; private set; } = false;

        private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();

        private readonly string PrivacyURL = "https://translator-app.example/privacy-policy/";

        public PurchasesWindow()
        {
            this.CanScale = true;
            InitializeComponent();
            btnYear.Content = Application.Current.TryFindResource("_loc_purchase_buy");
            btnMonth.Content = Application.Current.TryFindResource("_loc_purchase_activate_programm");

            // Counts every construction of this window, not only the times it is shown.
            var analytics = GSP.Get<ICountingService>();
            analytics.IncrementPurchasesWindow();
        }

        /// <summary>
        /// The cast truncates toward zero, so 9.99m gives "9" and -2.5m gives "-2". Invariant
        /// culture keeps the output free of culture-specific formatting.
        /// </summary>
        private static string FormatDecimalAsInt(decimal value)
        {
            return ((int)value).ToString(CultureInfo.InvariantCulture);
        }

        private void btnPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from analytics or from starting the page is swallowed, so a failure to
            // open the page leaves the dialog running.
            try
            {
                var analyticsService = GSP.Get<IAnalyticsService>();
                analyticsService?.RecordEvent("App Purchase screen", "Click Privacy Policy");
                Process.Start(PrivacyURL);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closing is raised for every close, including those caused by setting DialogResult, so
        /// "Click Close" is also recorded after a Year or Month click.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            var analyticsService = GSP.Get<IAnalyticsService>();
            analyticsService?.RecordEvent("App Purchase screen", "Click Close");
            base.OnClosing(e);
        }

        private void btnYear_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Buy Web");
            DialogResult = YearClicked = true;
        }

        private void btnMonth_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Activation");
            DialogResult = MonthClicked = true;
        }

        /// <summary>
        /// Only records the event; nothing else happens here.
        /// </summary>
        private void btnRestorePurchases_Click(object sender, RoutedEventArgs e)
        {
            var analyticsService = GSP.Get<IAnalyticsService>();
            analyticsService?.RecordEvent("App Purchase screen", "Click Restore purchases");
        }
    }
}
