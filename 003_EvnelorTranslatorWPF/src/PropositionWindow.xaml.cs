/*
 * Purchase prompt window that logs a page view when created and labels its two action buttons from
 * application resources. It reports the user's choice through RedClicked and BlueClicked while
 * closing the dialog.
 */
namespace Evnelor.Translator.WPF
{
    using System.Windows;
    using Evnelor.Translator.Common;

    public partial class PropositionWindow
    {
        /// <summary>
        /// The service may be null, so every call uses the null-conditional operator and analytics
        /// are then simply skipped.
        /// </summary>
        private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();

        public PropositionWindow()
        {
            _analyticsService?.RecordPageView("Promotion screen");

            CanScale = true;

            InitializeComponent();

            // TryFindResource returns null rather than throwing when a key is missing, which
            // leaves the button without content.
            btnRed.Content = Application.Current.TryFindResource("_loc_purchase_buy");
            btnBlue.Content = Application.Current.TryFindResource("_loc_purchase_activate_programm");
        }

        public bool RedClicked
        {
            get;
            private set;
        }

        public bool BlueClicked
        {
            get;
            private set;
        }

        /// <summary>
        /// Closing without setting DialogResult leaves both flags false.
        /// </summary>
        private void btnLater_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Promotion screen", "Click Skip");
            Close();
        }

        private void btnRed_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Buy Web");
            this.DialogResult = RedClicked = true;
        }

        private void btnBlue_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("App Purchase screen", "Click Activation");
            this.DialogResult = BlueClicked = true;
        }
    }
}
