/*
 * The culture passed in picks one of two modes. With a culture, the dialog runs dictation
 * recognition once in the background, stores RecognitionResult and closes. With null, it records
 * audio to a temporary wav file until the stop image is clicked or RecordTimeoutSec passes. The
 * work starts in ContentRendered, after the window is shown. Every way out goes through OnClosing,
 * which stops the timer and recorder and deletes the recording unless WavFile was set first, so
 * only a recording ended by stop or timeout is kept.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public partial class RecognizeDialog
    {
        private const int RecordTimeoutSec = 20;

        private readonly CultureInfo _cultureInfo;
        private Recorder _wavRecorder;
        private DispatcherTimer _timer;

        private string _wavFileName;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "FxCop and ResharpperInspections bug")]
        public RecognizeDialog(CultureInfo culture)
        {
            InitializeComponent();
            _cultureInfo = culture;
            // The stop image is shown only in recording mode, which is the null-culture case.
            imgStop.Visibility = _cultureInfo == null ? Visibility.Visible : Visibility.Collapsed;
            ContentRendered += RecognizeDialog_ContentRendered;
        }

        public System.Speech.Recognition.RecognitionResult RecognitionResult { get; private set; }

        public string WavFile { get; private set; }

        private async void RecognizeDialog_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                if (_cultureInfo != null)
                {
                    // recognize for the chosen language
                    await Task.Run(() =>
                    {
                        using (var speechRecognition = new System.Speech.Recognition.SpeechRecognitionEngine(_cultureInfo))
                        {
                            speechRecognition.SetInputToDefaultAudioDevice();
                            speechRecognition.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                            // Recognize blocks the pool thread while it listens and gives up after
                            // four seconds of initial silence.
                            speechRecognition.InitialSilenceTimeout = TimeSpan.FromSeconds(4);
                            RecognitionResult = speechRecognition.Recognize();
                        }
                    });
                    // This runs after the await on the dialog's thread, so Close is called from
                    // the UI thread.
                    Close();
                }
                else
                {
                    // start record to wav
                    WavFile = null;
                    // UTC ticks give each recording its own file name in the settings' temp
                    // folder.
                    _wavFileName = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), $"audio_record_{DateTime.UtcNow.Ticks}.wav");
                    _wavRecorder = new Recorder(_wavFileName);
                    _wavRecorder.StartRecording();
                    // The timer fires on the dialog's dispatcher after RecordTimeoutSec. The tick
                    // closes the dialog, and closing stops the timer.
                    _timer = new DispatcherTimer(new TimeSpan(0, 0, RecordTimeoutSec), DispatcherPriority.Normal, recording_Tick, Dispatcher);
                    _timer.Start();
                }
            }
            catch (Exception)
            {
                // The dialog is closed first so a failure does not leave it open, and then the
                // exception is rethrown.
                Close();
                throw;
            }
        }

        private void recording_Tick(object sender, EventArgs e)
        {
            // WavFile is set before Close so that StopRecording keeps the file instead of deleting
            // it.
            WavFile = _wavFileName;
            Close();
        }

        private void imgStop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WavFile = _wavFileName;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            StopRecording();
            base.OnClosing(e);
        }

        private void StopRecording()
        {
            // Both are null in recognition mode, and _wavFileName is null there too, so this
            // method does nothing in that mode.
            _timer?.Stop();
            _wavRecorder?.StopRecording();

            // delete wav
            if (WavFile == null && _wavFileName != null)
            {
                Task.Run(() => DeleteTempFile(_wavFileName));
            }
        }

        private void DeleteTempFile([SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "reviewed")]string fileName)
        {
            if (fileName != null && File.Exists(fileName))
            {
                // Makes up to 100 attempts, 100 ms apart, about ten seconds in all, retrying only
                // when the delete throws IOException.
                for (var i = 0; i < 100; i++)
                {
                    try
                    {
                        File.Delete(fileName);
                        break;
                    }
                    catch (IOException)
                    {
                        Thread.CurrentThread.Join(100);
                    }
                }
            }
        }
    }
}
