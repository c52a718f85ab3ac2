/*
 * Speaks text aloud through one shared instance, in one of two ways: it downloads synthesized
 * audio from the online translation service and plays it with a SoundPlayerEx, or it uses an
 * installed system voice through SpeechSynthesizer. State is set to Speaking when a request
 * starts. It goes back to Paused through the completion handlers of either engine, through the
 * download task when it gets no audio or finds the request cancelled, through SpeakAsyncCancelAll,
 * or when an error is caught. While State is Speaking, new requests return false.
 * DownloadCompleted is raised when downloaded audio is about to play, or when the offline path is
 * chosen.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Web.UI;
using System.Windows;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    public class SpeakHelper
    {
        private readonly SpeechSynthesizer _speechSynthesizer;
        private readonly SoundPlayerEx _soundPlayer;
        private readonly string _tempFile;
        /// <summary>
        /// Created on the first read of Instance; the constructor is private, so Instance is the
        /// only way to get one.
        /// </summary>
        private static SpeakHelper _instance;

        public event EventHandler DownloadCompleted;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        public static SpeakHelper Instance => _instance ?? (_instance = new SpeakHelper());

        private SpeakHelper()
        {
            try
            {
                // The online path always writes its downloaded audio to this one file, and each
                // online request overwrites it.
                _tempFile = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), "tempSpeak.wav");
                _speechSynthesizer = new SpeechSynthesizer();
                _speechSynthesizer.SetOutputToDefaultAudioDevice();
                _speechSynthesizer.SpeakCompleted += speechSynthesizer_SpeakCompleted;

                _soundPlayer = new SoundPlayerEx();
                _soundPlayer.SoundFinished += soundPlayer_SoundFinished;
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Reached when an async play of the downloaded audio ends, or when SoundPlayerEx.Stop
        /// runs. SpeakCompleted is raised with null arguments because the player has none to give.
        /// </summary>
        private void soundPlayer_SoundFinished(object sender, EventArgs e)
        {
            State = SynthesizerState.Paused;
            SpeakCompleted?.Invoke(sender, null);
        }

        private void speechSynthesizer_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            State = SynthesizerState.Paused;
            SpeakCompleted?.Invoke(sender, e);
        }

        /// <summary>
        /// The helper's own speaking flag, kept apart from the synthesizer's state. Only Speaking
        /// blocks new requests, and completions set it to Paused.
        /// </summary>
        public SynthesizerState State { get; private set; }
        public bool IsDownloading { get; private set; }
        public object Caller { get; set; }

        /// <summary>
        /// Resolves the code against the main window's language list and delegates to the Language
        /// overload. Returns false without speaking if the code is blank, the main window is not a
        /// MainWindowNew, or no language has that code.
        /// </summary>
        public async Task<bool> Speak(string textToSpeak, string languageCode, Window ownerWindow = null)
        {
            if (!string.IsNullOrWhiteSpace(languageCode))
            {
                var currentWindow = GSP.Get<IMainWindow>() as MainWindowNew;
                var language = currentWindow?.Languages?.FirstOrDefault(l => l.Code == languageCode);
                if (language != null)
                {
                    return await Speak(textToSpeak, language, ownerWindow);
                }
            }
            return false;
        }

        public async Task<bool> Speak(string textToSpeak, Language language, Window ownerWindow = null)
        {
            try
            {
                // A request made while another is in progress is refused, not queued.
                if (State == SynthesizerState.Speaking || string.IsNullOrWhiteSpace(textToSpeak))
                {
                    return false;
                }

                int voiceSpeed = 100;
                int.TryParse(SettingsHelper.GetSetting("voiceSpeed"), out voiceSpeed);

                // Only the first 10 characters go into the log, e.g. "Hello world!" is logged as
                // "Hello worl".
                var logText = textToSpeak?.Length > 10 ? textToSpeak.Substring(0, 10) : textToSpeak;

                Logger.Log?.Info("SPEAK ENTRY " + logText + " " + language.Code);

                var _translationService = GSP.Get<IOnlineTranslationService>();
                var backensterConfig = GSP.Get<IMainWindow>()?.BackensterConfig;
                // The online path is taken only when the config allows a positive request length,
                // the language supports online voice and the server answers. Otherwise the
                // installed system voice is used.
                if (backensterConfig != null && backensterConfig.TTSRequestLimit > 0 && language.CanProduceVoiceOnline && _translationService != null && _translationService.CheckServerAvailable())
                {
                    Logger.Log?.Info("SPEAK DOWNLOAD");

                    State = SynthesizerState.Speaking;
                    IsDownloading = true;

                    //Trancate text to avoid errors from server
                    textToSpeak = textToSpeak.Substring(0, Math.Min(backensterConfig.TTSRequestLimit, textToSpeak.Length));

                    //Download speech from backenster and save to temp file
                    await Task.Run(() =>
                    {
                        // Runs on a pool thread while the caller awaits it. The text was already
                        // cut to at most TTSRequestLimit characters, e.g. an 800-character text
                        // with a limit of 500 sends only its first 500.
                        var bytes = _translationService.GetSpeechFromText(textToSpeak, language.Code, voiceSpeed);
                        IsDownloading = false;
                        // A SpeakAsyncCancelAll during the download sets State to Paused, so the
                        // audio is then dropped instead of played.
                        if (bytes != null && State == SynthesizerState.Speaking)
                        {
                            DownloadCompleted?.Invoke(this, null); //notify about download completed
                            File.WriteAllBytes(_tempFile, bytes);
                            _soundPlayer.SoundLocation = _tempFile;

                            Logger.Log?.Info("SPEAK PLAY DOWNLOADED");
                            // Not awaited, so this task ends without waiting for playback; the end
                            // of playback is reported later through soundPlayer_SoundFinished.
                            _soundPlayer.PlayAsync();
                        }
                        else
                        {//cancel play
                            State = SynthesizerState.Paused;
                            SpeakCompleted?.Invoke(_soundPlayer, null);
                        }
                    });
                    // True means the online request was started, even when the download returned
                    // no audio and that was reported through SpeakCompleted instead.
                    return true;
                }

                // Raised on the offline path too, so a listener waiting for the download is
                // released.
                DownloadCompleted?.Invoke(this, null); //notify about download forgotten

                Logger.Log?.Info("SPEAK OFFLINE");

                ReadOnlyCollection<InstalledVoice> voices = _speechSynthesizer.GetInstalledVoices();

                // Distinct two-letter names for the message below, e.g. voices for en-US, en-GB
                // and de-DE give "en, de".
                string installedCultures = string.Join(", ", voices.Select(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName).Distinct());
                // The first enabled voice whose culture matches the language's two-letter code is
                // used, whatever its region.
                InstalledVoice speakVoice = voices.FirstOrDefault(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName == language.TwoLetterCode && v.Enabled);

                Logger.Log?.Info("SPEAK SYSTEM VOICES: " + installedCultures+ ", FOUND: "+speakVoice?.VoiceInfo?.Id+", "+speakVoice?.VoiceInfo?.Name);

                if (speakVoice == null)
                {
                    // The list of installed languages is appended only when at least one voice
                    // exists.
                    string message = voices.Count > 0 ? $"\n{Application.Current.TryFindResource("msgInstalledLanguages")} {installedCultures}" : "";
                    message = $"{Application.Current.TryFindResource("msgVoiceNotFound")}{message}";

                    if (ownerWindow != null)
                    {
                        MessageBox.Show(ownerWindow, message, $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(message, $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    CommonHelper.OpenSpeechSettings();
                    return false;
                }

                bool voiceSelected = false;

                // Voice selection runs on a pool thread and is given at most one second. If it has
                // not finished by then, voiceSelected is still false and nothing is spoken.
                Task.Run(() =>
                {
                    try
                    {
                        _speechSynthesizer.SelectVoice(speakVoice.VoiceInfo.Name);
                        Logger.Log?.Info("SPEAK VOICE SELECTED");
                        voiceSelected = true;
                    }
                    catch (Exception e)
                    {
                        Logger.Log?.Error(e.Message + " Voice:[" + speakVoice.VoiceInfo.Name + "]", e);
                    }
                }).Wait(1000);

                if (voiceSelected)
                {
                    State = SynthesizerState.Speaking;
                    // Returns at once; the synthesizer's SpeakCompleted later sets State back to
                    // Paused.
                    _speechSynthesizer.SpeakAsync(textToSpeak);
                    Logger.Log?.Info("SPEAK STARTS SUCCESSEFULLY");
                }
                return voiceSelected;

            }
            catch (Exception ex)
            {
                // Any failure is shown to the user with full exception details, and false is
                // returned. Nothing is speaking then, so later requests are accepted again.
                State = SynthesizerState.Paused;
                IsDownloading = false;
                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, ControlThread = true)]
        public void SpeakAsyncCancelAll()
        {
            // Checks the synthesizer's own state, so during a download or a downloaded play the
            // sound player is stopped instead.
            if (_speechSynthesizer.State == SynthesizerState.Speaking)
            {
                _speechSynthesizer.SpeakAsyncCancelAll();
            }
            else
            {
                _soundPlayer.Stop();
            }

            State = SynthesizerState.Paused;
            // When the sound player was stopped, SoundPlayerEx.Stop has already raised
            // SoundFinished, so listeners also get SpeakCompleted through
            // soundPlayer_SoundFinished.
            SpeakCompleted?.Invoke(_soundPlayer, null);
        }

    }
}
