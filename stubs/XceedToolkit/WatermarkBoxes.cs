// Stand-in for the Xceed Extended WPF Toolkit (not served), written from the program's callers:
// WatermarkTextBox and WatermarkPasswordBox as SettingsWindow.xaml and ActivationWindow use them,
// under the toolkit's XAML namespace.
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box that shows Watermark in grey while it is empty.
    /// </summary>
    public class WatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            nameof(Watermark), typeof(object), typeof(WatermarkTextBox), new PropertyMetadata((d, e) => ((WatermarkTextBox)d).ShowWatermark()));

        public WatermarkTextBox()
        {
            TextChanged += (s, e) => ShowWatermark();
        }

        public object Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        private void ShowWatermark()
        {
            ClearValue(BackgroundProperty);
            if (string.IsNullOrEmpty(Text) && Watermark != null)
            {
                Background = new VisualBrush(new TextBlock { Text = Watermark.ToString(), Foreground = Brushes.Gray, Margin = new Thickness(2, 0, 0, 0) })
                {
                    AlignmentX = AlignmentX.Left,
                    Stretch = Stretch.None
                };
            }
        }
    }

    /// <summary>
    /// A password box that shows Watermark while it is empty; PasswordChanged is raised with this
    /// box as the sender.
    /// </summary>
    public class WatermarkPasswordBox : ContentControl
    {
        private readonly PasswordBox _passwordBox = new PasswordBox();
        private readonly TextBlock _watermark = new TextBlock { Foreground = Brushes.Gray, IsHitTestVisible = false, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            nameof(Watermark), typeof(object), typeof(WatermarkPasswordBox), new PropertyMetadata((d, e) => ((WatermarkPasswordBox)d)._watermark.Text = e.NewValue?.ToString()));

        public event RoutedEventHandler PasswordChanged;

        public WatermarkPasswordBox()
        {
            _passwordBox.PasswordChanged += (s, e) =>
            {
                _watermark.Visibility = _passwordBox.SecurePassword.Length == 0 ? Visibility.Visible : Visibility.Hidden;
                PasswordChanged?.Invoke(this, e);
            };
            var grid = new Grid();
            grid.Children.Add(_passwordBox);
            grid.Children.Add(_watermark);
            Content = grid;
        }

        public object Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public string Password
        {
            get => _passwordBox.Password;
            set => _passwordBox.Password = value;
        }

        public SecureString SecurePassword => _passwordBox.SecurePassword;
    }
}
