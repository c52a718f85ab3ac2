/*
 * Provides a compact translation panel that uses the MainWindowNew instance from GSP as its
 * DataContext, and copies the enabled state of that window's two speak buttons onto its own. A
 * speak click takes the source text or the target text without transliteration, along with the
 * matching language, and swaps the clicked button for its stop button. It then queues playback on
 * the shared SpeakHelper at ApplicationIdle priority. Finishing, stopping or failing to start all
 * end in SpeechSynthesizer_SpeakCompleted, which shows both speak buttons again on the UI thread.
 * When an analytics service is registered, clicks and download completion are recorded as "Agent"
 * events.
 */
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for AgentTranslateControl.xaml
    /// </summary>
    public partial class AgentTranslateControl : UserControl
    {
        /// <summary>
        /// May be null; every use checks for that first.
        /// </summary>
        private readonly IAnalyticsService _analyticsService = GSP.Get<IAnalyticsService>();
        /// <summary>
        /// Null when the registered IMainWindow is not a MainWindowNew; the constructor and
        /// btnClear_Click check for this.
        /// </summary>
        private readonly MainWindowNew _mainWindow;

        public AgentTranslateControl()
        {
            InitializeComponent();

            DataContext = _mainWindow = GSP.Get<IMainWindow>() as MainWindowNew;

            if (_mainWindow?.btnSpeakSource != null)
            {
                // The initial state is copied because IsEnabledChanged reports only later changes.
                btnSpeakSource.IsEnabled = _mainWindow.btnSpeakSource.IsEnabled;
                _mainWindow.btnSpeakSource.IsEnabledChanged += BtnSpeakSource_IsEnabledChanged;
            }

            if (_mainWindow?.btnSpeakTarget != null)
            {
                btnSpeakTarget.IsEnabled = _mainWindow.btnSpeakTarget.IsEnabled;
                _mainWindow.btnSpeakTarget.IsEnabledChanged += BtnSpeakTarget_IsEnabledChanged;
            }
        }

        private void BtnSpeakSource_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            btnSpeakSource.IsEnabled = (bool)e.NewValue;
        }

        private void BtnSpeakTarget_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            btnSpeakTarget.IsEnabled = (bool)e.NewValue;
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Agent", "Clear Cell");

            if(_mainWindow != null)
            {
                // The chained assignment sets TargetText first, then SourceText, both to empty.
                _mainWindow.SourceText = _mainWindow.TargetText = string.Empty;
            }
        }

        private void txtSource_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the box is empty.
            txtSourcePlaceHolder.Visibility = String.IsNullOrEmpty(txtSource.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtTarget_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtTargetPlaceHolder.Visibility = String.IsNullOrEmpty(txtTarget.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void btnSpeak_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btnSender = sender as Button;
                if (btnSender != null)
                {
                    var textToSpeak = (btnSender == btnSpeakSource) ? _mainWindow.SourceText : _mainWindow.TargetTextWithoutTransliteration;
                    var language = (btnSender == btnSpeakSource) ? _mainWindow.SourceLanguage : _mainWindow.TargetLanguage;
                    // Without a language, or with text that is empty or only whitespace, the click
                    // does nothing.
                    if (language != null && !string.IsNullOrWhiteSpace(textToSpeak))
                    {
                        // Hidden keeps the clicked button's layout space, while the stop button
                        // for the other side stays collapsed.
                        btnSender.Visibility = Visibility.Hidden;
                        btnStopSpeakSource.Visibility = (btnSender == btnSpeakSource ? Visibility.Visible : Visibility.Collapsed);
                        btnStopSpeakTarget.Visibility = (btnSender == btnSpeakTarget ? Visibility.Visible : Visibility.Collapsed);

                        // DoPlayAudio's task finishes once the queued delegate reaches its first
                        // await, so the analytics event below can be recorded before playback
                        // ends.
                        await DoPlayAudio(btnSender, language, textToSpeak);
                        if (_analyticsService != null)
                        {
                            // The key is "language_to" for the target button and "language_from"
                            // for the source button.
                            Dictionary<string, object> parameters = btnSender != btnSpeakSource ?
                                new Dictionary<string, object> { { "language_to", language.Name} } :
                                new Dictionary<string, object> { { "language_from", language.Name} };

                            _analyticsService.RecordEvent("Agent", "Click Pronunciation", parameters);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // The text is built from application resources; TryFindResource returns null for a
                // missing key, which interpolates as empty.
                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}" , $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnStopSpeak_Click(object sender, RoutedEventArgs e)
        {
            // When no speech is running, the completion handler is called directly with null
            // arguments, which restores the buttons.
            if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
            {
                SpeakHelper.Instance.SpeakAsyncCancelAll();
            }
            else
            {
                SpeechSynthesizer_SpeakCompleted(SpeakHelper.Instance, null);
            }
            _analyticsService?.RecordEvent("Agent", "Click Stop Pronunciation");
        }

        private void SpeechSynthesizer_SpeakCompleted(object sender, System.Speech.Synthesis.SpeakCompletedEventArgs e)
        {
            // Completion can be raised off the UI thread; Invoke runs the same handler
            // synchronously on the dispatcher, and it then takes the first branch.
            if (this.CheckAccess())
            {
                // Both stop buttons are collapsed and both speak buttons shown, whichever side was
                // playing.
                btnStopSpeakSource.Visibility = btnStopSpeakTarget.Visibility = Visibility.Collapsed;
                btnSpeakSource.Visibility = btnSpeakTarget.Visibility = Visibility.Visible;
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    SpeechSynthesizer_SpeakCompleted(sender, e);
                });
            }
        }

        private void SpeechSynthesizer_DownloadCompleted(object sender, EventArgs e)
        {
            _analyticsService?.RecordEvent("Agent", "Pronunciation Download Completed");
        }

        private async Task DoPlayAudio(Button btnSender, Language language, string textToSpeak)
        {
            // ApplicationIdle priority means the delegate runs only after higher-priority
            // dispatcher work, such as laying out the button swap made just before.
            await this.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () => {
                SpeakHelper.Instance.Caller = btnSender;

                // Removing before adding keeps one subscription from this control on the shared
                // singleton, however many clicks occur.
                SpeakHelper.Instance.SpeakCompleted -= SpeechSynthesizer_SpeakCompleted;
                SpeakHelper.Instance.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
                SpeakHelper.Instance.DownloadCompleted -= SpeechSynthesizer_DownloadCompleted;
                SpeakHelper.Instance.DownloadCompleted += SpeechSynthesizer_DownloadCompleted;

                bool speakResult = await SpeakHelper.Instance.Speak(textToSpeak, language.Code, null);
                // When Speak reports false, the buttons are restored right away through the
                // completion handler with null arguments.
                if (!speakResult)
                {
                    SpeechSynthesizer_SpeakCompleted(SpeakHelper.Instance, null);
                }
            }));

        }

    }
}
