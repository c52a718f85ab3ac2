/*
 * Subclasses pass resource keys for the title and the OK label, but the prompt is shown as given,
 * not looked up. The constructor lays the window out, OK calls the subclass's OnOk, and Close is
 * left to WPF's cancel-button handling.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// A small dialog built in code: a prompt, a text box, and OK / Close buttons; OK runs OnOk.
    /// Texts are resource keys of the localization dictionary.
    /// </summary>
    public abstract class TextPromptWindow : Window
    {
        protected readonly TextBox TextBox = new TextBox { MinWidth = 380, Margin = new Thickness(0, 6, 0, 6) };

        protected TextPromptWindow(string titleKey, string prompt, string okKey)
        {
            Title = Text(titleKey);
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // IsDefault lets Enter press OK. OK itself does not close the window, so closing is up
            // to OnOk.
            var ok = new Button { Content = Text(okKey), IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 6, 0) };
            ok.Click += (s, e) => OnOk();
            // IsCancel lets Escape or a click close a dialog opened with ShowDialog, with
            // DialogResult false.
            var close = new Button { Content = Text("_loc_close"), IsCancel = true, MinWidth = 80 };
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 },
                    TextBox,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, close } }
                }
            };
            // Focus waits for Loaded, since the text box cannot take keyboard focus before the
            // window is shown.
            Loaded += (s, e) => TextBox.Focus();
        }

        /// <summary>
        /// A missing key gives null, which the interpolation turns into an empty string.
        /// </summary>
        protected static string Text(string key) => $"{Application.Current.TryFindResource(key)}";

        protected abstract void OnOk();
    }
}
