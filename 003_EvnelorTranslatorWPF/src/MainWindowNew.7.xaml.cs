/*
 * Handles four main-window toolbar clicks: opening a document or audio file, opening an image, and
 * starting dictation. Each handler first awaits the paid-version flag from the settings service.
 * If that check fails, it shows an upgrade dialog and stops. Otherwise it checks whether the
 * online translation server is reachable, which decides the accepted file types, whether offline
 * models must exist, or whether a locally installed speech recognizer is needed. Selected files go
 * to OpenDocument, OpenAudio or OpenImage, and analytics events are recorded when an analytics
 * service exists. Each async void handler catches its own exceptions and shows them in a message
 * box.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Xml.XPath;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using log4net;
using System.Speech;
using System.Speech.Recognition;

using log4net.Config;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for MainWindowNew.xaml
    /// </summary>
    public partial class MainWindowNew : WindowBase, Evnelor.Translator.Common.IMainWindow
    {
        /// <summary>
        /// Opens a document or audio file; the online server's availability decides both the file
        /// filter and the flag passed to OpenDocument.
        /// </summary>
        private async void btnFile_Click(object sender, RoutedEventArgs e)
        {            
            try
            {
                // This click event is recorded before the paid-version check, so it is also logged
                // for users who are then shown the upgrade dialog.
                this._analyticsService?.RecordEvent("Main screen", "Click File button", new Dictionary<string, object>
                {
                    { "language_from", this.SourceLanguage?.Name },
                    { "language_to", this.TargetLanguage?.Name },
                });
                bool isPaidVersion = await _settingsService.GetIsPaidVersion();
                if (!isPaidVersion)
                {
                    // SHOW POP UP

                    await ShowUpgradeDialog(Application.Current.TryFindResource("_loc_alert_title_document_translation_not_available") as string);
                    return;
                }
                // needServer is true when no online service exists or the service reports the
                // server as unavailable.
                bool needServer = _onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable();
                // When needServer is true, the filter accepts only docx, pdf, rtf and txt.
                // Otherwise the pattern also accepts doc, xls, xlsx, odt, ods and html, though the
                // label names only html as extra.
                string txtFilter =
                    needServer ?
                    "Document Files (*.docx;*.pdf;*.rtf;*.txt)|*.docx;*.pdf;*.rtf;*.txt" :
                    "Document Files (*.docx;*.pdf;*.rtf;*.txt;*.html)|*.docx;*.pdf;*.rtf;*.txt;*.doc;*.xls;*.xlsx;*.odt;*.ods;*.html";
                string file = await OpenFile(txtFilter);
                // A null, blank or nonexistent path ends the handler quietly, and no file-open
                // event is recorded.
                if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
                {
                    string ext = Path.GetExtension(file);
                    // The extension is matched exactly, so case matters: "song.MP3" gives ".MP3",
                    // which falls to the default branch and is opened as a document.
                    switch (ext)
                    {
                        case ".wav":
                        case ".mp3":
                            // Passes true as the second argument; the dictation handler passes
                            // false when it hands over its recorded wav file.
                            await OpenAudio(file, true);
                            break;

                        default:
                            await OpenDocument(file, needServer);
                            break;
                    }
                    // Records the extension as the format, only after the open call returned
                    // without throwing.
                    this._analyticsService?.RecordEvent("Main screen", "File open", new Dictionary<string, object>
                    {
                        { "format", ext },
                    });
                }
            }
            catch (Exception exc)
            {
                // Unlike the image and dictation handlers, this message uses literal text rather
                // than a localized resource.
                MessageBox.Show("Ops, file not opened! Error: " + exc.Message);
            }
        }
        /// <summary>
        /// Opens an audio file behind the same paid-version gate and upgrade message as documents,
        /// with no server check.
        /// </summary>
        private async void btnOpenAudio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isPaidVersion = await _settingsService.GetIsPaidVersion();
                if (!isPaidVersion)
                {
                    // SHOW POP UP

                    await ShowUpgradeDialog(Application.Current.TryFindResource("_loc_alert_title_document_translation_not_available") as string);
                    return;
                }

                string fileName = await OpenFile("Audio Files (*.wav, *.mp3)|*.wav;*.mp3");
                await OpenAudio(fileName, true);
                // The event is recorded only after OpenAudio completes; an exception skips it and
                // goes to the message box.
                this._analyticsService?.RecordEvent("Main screen", "Open Audio File");
            }
            catch (Exception exc)
            {
                MessageBox.Show("Ops, file not opened! Error: " + exc.Message);
            }
        }

        /// <summary>
        /// Opens an image for translation; without the online server, translation needs both a
        /// local text-recognition model and offline translation models.
        /// </summary>
        private async void btnImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isPaidVersion = await _settingsService.GetIsPaidVersion();
                if (!isPaidVersion)
                {
                    // SHOW POP UP

                    await ShowUpgradeDialog(Application.Current.TryFindResource("_loc_alert_title_image_translation_not_available") as string);
                    return;
                }

                // hasOnline is the reverse of needServer in the file handler: true only when the
                // service exists and reports the server available.
                bool hasOnline = _onlineTranslationService != null && _onlineTranslationService.CheckServerAvailable();
                
                if (!hasOnline)
                {
                    // Offline users must also get true back from PurchaseFullVersion1(false,
                    // true), even though the paid-version check above already passed; false ends
                    // the handler.
                    bool purchased = await TranslateHelper.PurchaseFullVersion1(false, true);

                    if (!purchased)
                        return;
                }
                
                if (!hasOnline)
                {
                    string sourceCode = SourceLanguage.TwoLetterCode;
                    string targetCode = TargetLanguage.TwoLetterCode;

                    var imageOfflineService = Evnelor.Translator.Common.GSP.Get<IImageOfflineTranslationService>();
                    // Recognition counts as missing when no image offline service is registered,
                    // because the null check makes hasRecognitionModels false.
                    bool hasRecognitionModels = imageOfflineService != null && imageOfflineService.CheckRecognitonModelExists(sourceCode);
                    bool hasTranslationModels = _offlineTranslationService.CheckModelsExists(sourceCode, targetCode);
                    // Both model kinds are needed; for example, installed translation models with
                    // a missing recognition model for the source code still block the image.
                    if (!hasTranslationModels || !hasRecognitionModels)
                    {
                        Logger.Log.Warn($"Cannot translate image offline: sourceCode=[{sourceCode}] targetCode=[{targetCode}] hasRecognitionModels={hasRecognitionModels} hasTranslationModels={hasTranslationModels}");
                        var res = MessageBox.Show($"{Application.Current.TryFindResource("msgOfflineTranslateWarning")}", $"{Application.Current.TryFindResource("msgWarningTitle")}",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        // Yes opens the settings window on the Offline tab. Either answer returns,
                        // so the user must click again after getting models.
                        if (res == MessageBoxResult.Yes)
                        {
                            SettingsWindow.ShowSettingsWindow(SettingsTabs.Offline);
                        }
                        return;
                    }
                }

                string fileName = await OpenFile("Image Files (*.bmp, *.jpg, *.png)|*.bmp;*.jpg;*.png");
                // The field is assigned whatever OpenFile returned, before OpenImage runs.
                _currentImageFileName = fileName;

                OpenImage(fileName);
                this._analyticsService?.RecordEvent("Main screen", "Click Image button", new Dictionary<string, object>
                {
                    { "language_from", this.SourceLanguage?.Name },
                    { "language_to", this.TargetLanguage?.Name },
                });
            }
            catch (IOException exception)
            {
                // I/O failures get the short localized message with only the exception text.
                Logger.Log.Warn(exception.Message, exception);
                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {exception.Message}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception exception)
            {
                // Any other failure also shows the full exception string under a localized details
                // label.
                Logger.Log.Warn(exception.Message, exception);
                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {exception.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {exception}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Starts dictation. It uses a locally installed recognizer when online speech recognition
        /// is not possible, then translates the text or hands a recorded wav to the audio path.
        /// </summary>
        private async void btnRecognize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isPaidVersion = await _settingsService.GetIsPaidVersion();
                if (!isPaidVersion)
                {
                    // SHOW POP UP

                    await ShowUpgradeDialog(Application.Current.TryFindResource("_loc_alert_title_voice_translation_not_available") as string);
                    return;
                }

                // A null source language skips recognition entirely, but the dictation event below
                // is still recorded.
                if (SourceLanguage != null)
                {
                    CultureInfo culture = null;
                    // The local path runs when there is no online service, the server is
                    // unavailable, or the source language lacks online speech support. Otherwise
                    // culture stays null and the dialog gets null.
                    if (_onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable() || !SourceLanguage.CanRecognizeSpeechOnline) 
                    {
                        ReadOnlyCollection<RecognizerInfo> ri = System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers();
                        // Matches on the two-letter ISO name with case-sensitive Equals, so "en"
                        // matches both en-US and en-GB and the first installed one wins.
                        RecognizerInfo recognizerInfo = ri?.FirstOrDefault(recognizer => recognizer.Culture.TwoLetterISOLanguageName.Equals(SourceLanguage.TwoLetterCode));
                        if (recognizerInfo == null)
                        {
                            string strInfo = string.Format("{0}", Application.Current.TryFindResource("recognitionDownloadHint"));
                            // Literal backslash-n sequences in the resource text become real line
                            // breaks.
                            var message = strInfo?.Replace(@"\n", Environment.NewLine);
                            var questionDialog = new CustomMessageBox(this,
                                                                $"{Application.Current.TryFindResource("msgInfoTitle")}",
                                                                message,
                                                                $"{Application.Current.TryFindResource("_loc_yes")}",
                                                                $"{Application.Current.TryFindResource("_loc_close")}", null);
                            var result = questionDialog.ShowDialog();
                            // ShowDialog returns a nullable bool, and null is treated the same as
                            // closing.
                            if (result ?? false)
                            {
                                CommonHelper.OpenSpeechSettings();
                            }
                            return;                                       
                        }
                        else
                        {
                            culture = recognizerInfo.Culture;
                        }
                    }
                    
                    // Both text fields are cleared before the dialog, so a cancelled dictation
                    // leaves them empty.
                    SourceText = TargetText = string.Empty;
                    RecognizeDialog recDlg = new RecognizeDialog(culture);
                    recDlg.Owner = this;
                    recDlg.ShowDialog();
                    // Three outcomes: recognized text is translated; otherwise an existing
                    // recorded wav goes through OpenAudio with false and is then deleted;
                    // otherwise the source stays empty.
                    RecognitionResult rr = recDlg.RecognitionResult;
                    if (rr != null)
                    {
                        SourceText = rr.Text;
                        await TranslateAndShowEngine();
                    }
                    else if (!string.IsNullOrWhiteSpace(recDlg.WavFile) && File.Exists(recDlg.WavFile))
                    {
                        await OpenAudio(recDlg.WavFile, false);
                        // Existence is checked again because the file may be gone after OpenAudio
                        // returns.
                        if (File.Exists(recDlg.WavFile))
                        {
                            File.Delete(recDlg.WavFile);
                        }
                    }
                    else
                    {
                        SourceText = string.Empty;
                    }                    
                }
                this._analyticsService?.RecordEvent("Main screen", "Click Dictation button", new Dictionary<string, object>
                {
                    { "language_from", this.SourceLanguage?.Name },
                    { "language_to", this.TargetLanguage?.Name },
                });
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                // The failure uses the same event name as success, but carries only the error
                // message instead of the language pair.
                this._analyticsService?.RecordEvent("Main screen", "Click Dictation button", new Dictionary<string, object>
                {
                    { "error", ex.Message },
                });
                MessageBox.Show($"{Application.Current.TryFindResource("recognitionErrorHint")}",
                                $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Warning);
            }
        }
    }
}
