/*
 * Dialog that shows one cross-promotion item bound as its data context and, on OK, opens the
 * item's store link with the default handler before closing.
 */
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for CrossPromoItemWindow.xaml
    /// </summary>
    public partial class CrossPromoItemWindow : Window
    {
        public CrossPromoItemWindow(CrossPromotionItem item)
        {
            InitializeComponent();
            this.DataContext = item;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // An empty link is skipped but still counts as OK. If starting the process throws, the
            // exception is swallowed and the window closes without DialogResult set to true.
            try
            {
                var url = ((CrossPromotionItem)this.DataContext).PlayMarketUrl;
                if (!string.IsNullOrWhiteSpace(url))
                    System.Diagnostics.Process.Start(url);
                this.DialogResult = true;
            }
            catch
            { }
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
