/*
 * Three-button confirmation dialog whose title, message and button captions come from the
 * constructor. OK, Cancel and the optional custom button map to true, false and null.
 */
using System.Windows;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Holds the same value assigned to DialogResult, so the caller can tell which button
        /// closed the dialog.
        /// </summary>
        public bool? Result { get; private set; }

        public CustomMessageBox(Window owner, string title, string message, string btnOkText, string btnCancelText, string btnCustomText = null)
        {
            InitializeComponent();

            Title = title;
            txtMessage.Text = message;
            btnOK.Content = btnOkText;
            btnCancel.Content = btnCancelText;

            // The custom button stays hidden unless a non-blank caption is passed.
            if (!string.IsNullOrWhiteSpace(btnCustomText))
            {
                btnCustom.Content = btnCustomText;
                btnCustom.Visibility = Visibility.Visible;
            }

            // Without an owner, the dialog centers on the screen instead.
            if (owner != null)
                this.Owner = owner;
            else
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult = false;
            Close();
        }

        private void btnCustom_Click(object sender, RoutedEventArgs e)
        {
            Result = DialogResult = null;
            Close();
        }
    }
}
