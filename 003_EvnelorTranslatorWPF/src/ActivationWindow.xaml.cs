/*
 * Code-behind for the activation dialog: it builds the view model over an ActivationWindowModel
 * fed from GSP services, sets it as DataContext, and pushes password changes into it.
 */
using System.Windows;
using System.Windows.Controls;
using Evnelor.Translator.Common;
using Xceed.Wpf.Toolkit;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : WindowBase
    {
        public ActivationWindowViewModel Model { get; set; }

        public ActivationWindow()
        {
            InitializeComponent();

            Model = new ActivationWindowViewModel(
                            new ActivationWindowModel(
                                        GSP.Get<IActivationService>(),
                                        GSP.Get<ISettingsService>()))
            {
                // The view model uses this reference to own its message boxes and to close the
                // dialog by setting DialogResult.
                View = this
            };

            this.DataContext = Model;
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is WatermarkPasswordBox passwordBox)
            {
                // Each change replaces the view model's SecurePassword, whose setter revalidates
                // it.
                Model.SecurePassword = passwordBox.SecurePassword;
            }
        }
    }
}
