/*
 * Collects an email address and a message for a support request through a bound
 * SupportRequestModel and sends them by email. Text boxes wired to the focus handlers use their
 * Tag as placeholder text: it is cleared on focus and restored in grey when the box is left empty.
 * On OK the send runs on a separate thread while the model's IsBusy flag is set. The result then
 * leads either to an error message or to a success message that closes the window with
 * DialogResult true. Analytics events are recorded when the window loads, after a successful send,
 * and on close, where the close is marked as Cancel or Close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for SupportRequestWindow.xaml
    /// </summary>
    public partial class SupportRequestWindow : Window
    {
        private readonly SupportRequestModel _model = new SupportRequestModel();
        private readonly IAnalyticsService _analyticsService;

        public string Email { get { return _model?.Email; } }
        public string Message { get { return _model?.Message; } }

        public SupportRequestWindow(string email = null)
        {
            InitializeComponent();

            _analyticsService = GSP.Get<IAnalyticsService>();

            // A null or empty argument leaves the model's email as it was.
            if (!string.IsNullOrEmpty(email))
            {
                _model.Email = email;
            }
            this.DataContext = _model;
        }

        private void textBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            var txt = sender as TextBox;
            // A box still showing its placeholder is emptied on focus, so the user types into an
            // empty box in normal text colour.
            if (txt != null && txt.Text == txt.Tag?.ToString())
            {
                txt.Text = String.Empty;
                txt.Foreground = Brushes.Black;
            }
        }

        private void textBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            var txt = sender as TextBox;
            if (txt != null && String.IsNullOrEmpty(txt.Text))
            {
                txt.Text = txt.Tag?.ToString();
                txt.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#A7A7A7"));
            }
        }

        private async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The email error is shown or hidden on every click, before the whole window is
            // checked.
            grid_EmailValid.Visibility = txtEmail.IsValid() ? Visibility.Collapsed : Visibility.Visible;

            if (this.IsValid())
            {
                // ex is written on the send thread and read only after sendCompleted has
                // completed.
                Exception ex = null;
                var sendCompleted = new TaskCompletionSource<bool>();
                // waiter thread - we need show waiter until email not finished at once (in separate thread)
                var waiterThread = new Thread(async () =>
                {
                    try
                    {
                        await EmailHelper.SendEmail(Email, Message, MailSettings.Default);
                    }
                    catch (Exception exception)
                    {
                        ex = exception;
                    }
                    finally
                    {
                        // Invoke waits for the UI thread, which stays busy in this handler until
                        // the await below. So IsBusy = true always comes first, and this reset is
                        // not overwritten by it.
                        this.Dispatcher.Invoke(() => _model.IsBusy = false);
                        sendCompleted.TrySetResult(true);
                    }
                })
                {
                    // As a background thread it does not keep the process alive; it starts with
                    // the UI thread's cultures.
                    IsBackground = true,
                    Name = "Email Thread With Waiter",
                    CurrentCulture = Thread.CurrentThread.CurrentCulture,
                    CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                };
                waiterThread.Start();

                _model.IsBusy = true;

                // Awaiting keeps the window responsive while the busy state is shown.
                await sendCompleted.Task;

                if (ex != null)
                {
                    MessageBox.Show($"{Application.Current.TryFindResource("sendRequestError")}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                { // success
                    _analyticsService?.RecordEvent("Setting screen", "Technical Support - Click Send");
                    MessageBox.Show($"{Application.Current.TryFindResource("_loc_alert_support_success_message")}", $"{Application.Current.TryFindResource("_loc_alert_support_success_title")}", MessageBoxButton.OK, MessageBoxImage.Information);

                    this.DialogResult = true;
                    this.Close();
                }
            }

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult, which closes a modal window at once, so Window_Closed
            // reports "Cancel". A close after success or from the title bar reports "Close".
            _isCancelled = true;
            this.DialogResult = false;
            this.Close();
        }
        /// <summary>
        /// Set only by btnCancel_Click and read by Window_Closed.
        /// </summary>
        private bool _isCancelled = false;

        private void Window_Closed(object sender, EventArgs e)
        {
            _analyticsService?.RecordEvent("Setting screen", "Technical Support - Close", $"method:{(_isCancelled ? "Cancel" : "Close")}");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Setting screen", "Technical Support shown");
        }
    }
}
