/*
 * Adds several jobs to the main window: it merges text runs in Word document XML, recognizes
 * speech in audio files, translates images, formats and pairs paragraphs in the source and target
 * rich text boxes, and shows translated web pages. ConnectWordsInParagraph_Docx walks the document
 * body and uses IsSameRunParams, GetTextFromRun and AddTextToRun to fold each group of runs into
 * one. Audio goes to the online service when it is reachable and otherwise to the local speech
 * engine; the text then becomes SourceText and is translated. SyncronizeRichTextboxes must run
 * before block clicks do anything: it fills sourceBlocks and targetBlocks and sets _blocksSynced,
 * and ClearSyncs and ClearHightlightingInText undo that state. RefreshSite detaches the browsers'
 * Navigating handlers while it navigates and attaches them again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using System.Speech.Recognition;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using NAudio.Wave;
using Evnelor.Translator.Common;
using static Evnelor.Translator.Services.Logger;
using static Evnelor.Translator.WPF.SettingsHelper;
using Clipboard = System.Windows.Clipboard;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Point = System.Windows.Point;
using ToolTip = System.Windows.Controls.ToolTip;
using RichTextBox = System.Windows.Controls.RichTextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using System.Xml.Linq;
using System.Windows.Documents.Serialization;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        /// <summary>
        /// Connects words in paragraph.
        /// Methos combines text from runs with the same formatting with one run and removes oters run.
        /// </summary>
        /// <param name="xDoc"></param>
        private static void ConnectWordsInParagraph_Docx(XDocument xDoc)
        {
            // TryParse leaves keepFormatting false when the setting is missing or not a boolean.
            // In that case every run of a paragraph is merged into its first run, and that run
            // loses its bold, italic, underline and highlight.
            bool keepFormatting = false;
            bool.TryParse(SettingsHelper.GetSetting("keepFormatting"), out keepFormatting);

            // Only the root's "body" child is processed. Names are compared by LocalName, so the
            // namespace prefix does not matter.
            foreach (var e in xDoc.Root.Elements())
            {
                if (e.Name.LocalName == "body")
                {
                    // Get all elemnets of document (paragraph, page breaks, tables and etc.
                    var allElements = e.Descendants().ToList();
              
                    // Descendants also reaches paragraphs nested in tables and other containers.
                    // The list is taken before any run is moved, so later removals and additions
                    // do not disturb this enumeration.
                    foreach (var p in allElements)
                    {
                        // Process only paragraphs
                        if (p.Name.LocalName != "p") continue;

                        // Do not process paragraphs with links
                        if (p.Elements().Any(x => x?.Name?.LocalName == "hyperlink")) continue;

                        // Get all run elements in the paragraphs
                        var runs = p.Elements().Where(x => x?.Name?.LocalName == "r").ToList();

                        // Do not process paragraphs with a run that holds more than its properties
                        // and one text, such as a break, a tab or an image, which merging would drop
                        if (runs.Any(r => r.Elements().Count(x => x.Name.LocalName != "rPr") != 1
                            || !r.Elements().Any(x => x.Name.LocalName == "t"))) continue;

                        // Process 'runs' if there are at least one run in the paragraph
                        if (runs.Count > 0)
                        {
                            // Holds combined text from runs with same formatting
                            StringBuilder runText = new StringBuilder();

                            // Hold example for the runs with same formatting
                            XElement exampleRun = null;

                            // Runs for which text adding
                            List<XElement> runsToNewValue = new List<XElement>();

                            // Go though all runs in the paragraph
                            foreach (var run in runs)
                            {
                                // Reset item
                                if (keepFormatting && !IsSameRunParams(run, exampleRun))
                                {
                                    // Save properties of previos run
                                    if (exampleRun != null)
                                    {           
                                        // A change of formatting closes the current group. Its
                                        // combined text goes into the group's first run, which
                                        // keeps its own properties (false = keep bold and italic).
                                        // Example: bold "Hel", bold "lo", plain " world" gives the
                                        // first bold run the text "Hello", and " world" starts a
                                        // new group.
                                        AddTextToRun(exampleRun, runText.ToString(), false);
                                        runsToNewValue.Add(exampleRun);
                                    }

                                    // The run that broke the group becomes the head of the next
                                    // group, and the buffer restarts with its text.
                                    exampleRun = run;
                                    runText.Clear();
                                }

                                // Combine runs
                                runText.Append(GetTextFromRun(run));
                            }

                            // When keepFormatting is false the branch above never runs, so
                            // exampleRun is still null here. Example: runs "A", "B", "C" make
                            // runs[0] hold "ABC", and its formatting is stripped by the call
                            // below.
                            if (exampleRun == null) exampleRun = runs[0];

                            // Save result for the last run
                            AddTextToRun(exampleRun, runText.ToString(), !keepFormatting);
                            // runsToNewValue holds the group heads in document order. They are
                            // among the runs removed next, and p.Add then appends them as the last
                            // children of the paragraph.
                            runsToNewValue.Add(exampleRun);

                            // Remove all runs from paragraph
                            foreach (var el in runs) el.Remove();

                            // Add runs with new values
                            foreach (var el in runsToNewValue) p.Add(el);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value of the run's first "t" child, or an empty string when it has none.
        /// ConnectWordsInParagraph_Docx only reaches this for runs that hold exactly one element
        /// besides "rPr", and that element is a "t".
        /// </summary>
        private static string GetTextFromRun(XElement run)
        {
            XElement run_t = run.Elements().Where(x => x?.Name?.LocalName == "t").FirstOrDefault();
            if (run_t != null) return run_t.Value;
            else return string.Empty;
        }

        /// <summary>
        /// Overwrites the first "t" child only when newString has content. A null or empty string
        /// leaves the run's existing text in place. With isRemoveBoldItalic it also deletes the
        /// "b", "i", "u" and "highlight" elements from the run's "rPr".
        /// </summary>
        private static void AddTextToRun(XElement run, string newString, bool isRemoveBoldItalic = false)
        {
            if (!string.IsNullOrEmpty(newString))
            {
                XElement run_t = run.Elements().Where(x => x?.Name?.LocalName == "t").FirstOrDefault();
                if (run_t != null) run_t.Value = newString;
            }

            if (isRemoveBoldItalic)
            {
                XElement run_rPr = run.Elements().Where(x => x?.Name?.LocalName == "rPr").FirstOrDefault();
                if (run_rPr != null)
                {
                    // The matches are collected first and removed after the loop, so the children
                    // of "rPr" are not changed while they are being enumerated.
                    List<XElement> elementsToRemove = new List<XElement>();

                    foreach (var g in run_rPr.Elements())
                    {
                        if (g.Name?.LocalName == "b" || g.Name?.LocalName == "i" || g.Name?.LocalName == "u"
                            || g.Name?.LocalName == "highlight")
                            elementsToRemove.Add(g);
                    }

                    foreach (var el in elementsToRemove) el.Remove();
                }
            }
        }

        /// <summary>
        /// Two runs match when they have the same number of child elements and every child of the
        /// example also exists in the run. A null run or example never matches, so the first run of
        /// a paragraph always starts a new group.
        /// </summary>
        private static bool IsSameRunParams(XElement run, XElement exampleRun)
        {
            if (exampleRun == null || run == null) return false;

            // Check count of elements into run
            if (exampleRun.Elements().Count() != run.Elements().Count())
                return false;

            foreach (var er in exampleRun.Elements())
            {
                // Property children ("rPr") are compared in depth: equal counts, each example
                // property present by name, and each attribute of that property present with an
                // equal value. Example: sz w:val="24" against sz w:val="28" gives false. Only
                // attributes found on the example's property are compared.
                if (er.Name?.LocalName == "rPr")
                {
                    // Check count of elements into 'rPr'
                    XElement rRun = run.Element(er.Name);
                    if (rRun == null) // 'rPr' is not found
                        return false;

                    if (rRun.Elements().Count() != er.Elements().Count())
                        return false;

                    foreach (var fr in er.Elements())
                    {
                        var frr = rRun.Element(fr.Name);
                        if (frr == null) // Element is not found
                            return false;

                        foreach (var frat in fr.Attributes())
                        {
                            var frrat = frr.Attribute(frat.Name);
                            if (frrat == null) // Attribute is not found
                                return false;

                            if (frrat.Value != frat.Value) // Check attribute value
                                return false;
                        }
                    }
                }
                else
                {
                    // Any other child is checked only by name, not by content.
                    if (run.Element(er.Name) == null) // Element type did not find
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Open audio file to translate.
        /// </summary>
        /// <param name="fileName"></param>
        private async Task OpenAudio(string fileName, bool check = true)
        {
            try
            {
                // Returns silently on a blank or missing file. CheckFullVersion is awaited only
                // when the file exists and check is true, and a false result also ends the method.
                if (string.IsNullOrWhiteSpace(fileName) || !File.Exists(fileName)
                    || check && !await CheckFullVersion())
                {
                    return;
                }

                imageGrid.Visibility = Visibility.Hidden;

                var fileInfo = new FileInfo(fileName);
                // An ".mp3" in any case is converted, and other files go to recognition as they
                // are.
                if (fileInfo.Extension.ToLowerInvariant() == ".mp3")
                    fileInfo = new FileInfo(ConvertHelper.ConvertMp3ToWav(fileInfo));

                var resultText = string.Empty;
                // The code is read once here and passed to the service inside the delegate.
                var sourceCode = SourceLanguage.Code;
                // Both panes are marked busy, and the same progress data is used by either
                // recognition path.
                var progressData = new MainWindowProgressData { IsSourceBusy = true, IsTargetBusy = true };
                // The online path is taken only when the service exists, the server answers and
                // the source language supports online recognition. Otherwise the locally installed
                // speech engine is used.
                if (_onlineTranslationService != null && 
                    _onlineTranslationService.CheckServerAvailable()
                    && SourceLanguage.CanRecognizeSpeechOnline)
                {
                    await DoAsyncWithWaiter(async () => 
                    {
                        byte[] fileBytes = null;

                        // Read audio file if it used by another process
                        while (fileBytes == null)
                        {
                            try
                            {
                                // The read is retried every 100 ms while another process holds
                                // the file (a sharing violation, Win32 error 32); any other
                                // exception ends the wait and is shown.
                                fileBytes = File.ReadAllBytes(fileInfo.FullName);
                            }
                            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32)
                            {
                                Log.Warn(ex.Message, ex);
                                await Task.Delay(100);
                            }
                        }

                        // The whole file is sent as one byte array together with the source
                        // language code.
                        resultText = _onlineTranslationService.GetTextFromSpeech(fileBytes, sourceCode);
                    }, true, progressData);
                }
                else
                {
                    // A recognizer matches when its culture's two-letter code or its full culture
                    // name equals the language's two-letter code. Example: "en" matches an en-US
                    // recognizer through TwoLetterISOLanguageName.
                    var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
                    var info = recognizers?.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == SourceLanguage.TwoLetterCode
                        || r.Culture.Name == SourceLanguage.TwoLetterCode);
                    if (info == null)
                    {
                        // The message lists the distinct two-letter codes of the installed
                        // recognizers. Example: en-US and en-GB both show as "en".
                        var installedCultures = recognizers != null ? string.Join(", ", recognizers
                            .Select(r => r.Culture.TwoLetterISOLanguageName).Distinct()) : "";
                        var installedCulturesMessage = recognizers.Count > 0 ? 
                            $"\n{Application.Current.TryFindResource("msgInstalledLanguages")} {installedCultures}" : "";
                        var message = $"{Application.Current.TryFindResource("msgRecognizeEngineNotFound")}{installedCulturesMessage}";
                        MessageBox.Show(this,
                            message,
                            $"{Application.Current.TryFindResource("msgInfoTitle")}",
                            MessageBoxButton.OK, MessageBoxImage.Information);

                        // Speech settings are opened and the method returns without setting or
                        // translating any text.
                        CommonHelper.OpenSpeechSettings();
                        return;
                    }

                    await DoAsyncWithWaiter(() =>
                    {
                        // One engine is created for the matched culture and disposed after the
                        // file is read. SetInputToWaveFile reads WAV input, which is why ".mp3"
                        // files were converted earlier.
                        using (var recognizer = new SpeechRecognitionEngine(info.Culture))
                        {
                            recognizer.SetInputToWaveFile(fileInfo.FullName);
                            // DictationGrammar lets the engine recognize free speech rather than a
                            // fixed list of phrases.
                            recognizer.LoadGrammar(new DictationGrammar());
                            // Each Recognize call returns one phrase, and null at the end of the
                            // file or when nothing more is recognized.
                            var phrases = new List<string>();
                            RecognitionResult result;
                            while ((result = recognizer.Recognize()) != null)
                                phrases.Add(result.Text);

                            // Phrases are joined with single spaces. If nothing is recognized, the
                            // result is an empty string.
                            resultText = string.Join(" ", phrases);
                        }
                        return Task.CompletedTask;
                    }, true, progressData);
                }

                // Both recognition paths end here. The recognized text replaces the source text
                // and is then translated.
                SourceText = resultText;

                await TranslateAndShowEngine();
            }
            catch (IOException ex)
            {
                // I/O errors show only the exception message. Other exceptions below also show the
                // full exception text. Both kinds are logged and recorded as analytics events.
                Log.Warn(ex.Message, ex);

                _analyticsService?.RecordEvent("Main Screen", "File error", new Dictionary<string, object>
                {
                    { "error", ex.Message}
                });

                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                  $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);

                _analyticsService?.RecordEvent("Main screen", "File error", new Dictionary<string, object>
                {
                    { "error", ex.Message}
                });

                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                 $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Open image to translate.
        /// </summary>
        /// <param name="fileName"></param>
        private async void OpenImage(string fileName)
        {
            // This is async void, so no caller can observe its exceptions. Every error is
            // therefore caught, logged and shown here.
            try
            {
                // Offline mode means there is no online service or its server cannot be reached.
                bool isOfflineTranslate = _onlineTranslationService == null ||
                    !_onlineTranslationService.CheckServerAvailable();

                // Offline translation needs an explicit source language. A blank code stops the
                // method with an information message.
                if (isOfflineTranslate && string.IsNullOrWhiteSpace(SourceLanguage.Code))
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        $"{Application.Current.TryFindResource("_loc_offline_translate_auto_language_error")}",
                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The purchase check runs only in offline mode, and a false result ends the
                // method.
                if (isOfflineTranslate &&
                    !await TranslateHelper.PurchaseFullVersion1(linkClick: false, needDemo: true))
                {
                    return;
                }

                // A blank or missing file skips loading and translation, but the analytics event
                // below is still recorded.
                if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
                {
                    var fileInfo = new FileInfo(fileName);
                    // The original image is shown, and the previous result, zoom and visibility
                    // are reset before any translation starts.
                    _currentFile = fileInfo;
                    Title = $"{TryFindResource("_loc_mac_cylania")} ({_currentFile.Name})";
                    imgToTranslate.Source = new BitmapImage(new Uri(fileInfo.FullName, UriKind.Absolute));
                    imgTranslateResult.Source = null;
                    imgZoom.Reset();
                    imageGrid.Visibility = Visibility.Visible;

                    // Translate and save file
                    if (SourceLanguage != null && TargetLanguage != null)
                    {
                        TranslatedImage imageResult = null;
                        var sourceLanguageCode = SourceLanguage.Code;
                        var targetLanguageCode = TargetLanguage.Code;

                        var error = await DoAsyncWithWaiter(() =>
                        {
                            // The service is picked once from the mode fixed at the start. The
                            // offline service is used through the same image translation
                            // interface.
                            var service = isOfflineTranslate ? (IImageTranslationService)_offlineTranslationService : _onlineTranslationService;
                            imageResult = service.TranslateImage(fileInfo.FullName, sourceLanguageCode, targetLanguageCode);

                            // When the online service returns null, the image is tried again with
                            // the offline image service from GSP. This happens only if that
                            // service exists and has a recognition model for the source language.
                            var offlineImageService = GSP.Get<IImageOfflineTranslationService>();
                            if (imageResult == null && !isOfflineTranslate
                                && offlineImageService != null && offlineImageService.CheckRecognitonModelExists(sourceLanguageCode))
                            {
                                imageResult = offlineImageService.TranslateImage(fileInfo.FullName,
                                    sourceLanguageCode, targetLanguageCode);
                            }

                            return Task.CompletedTask;
                        }, true, new MainWindowProgressData { IsImageTranslationBusy = true });

                        // The result is shown only when the waiter reports no error and the result
                        // has a non-blank file path. The full TranslatedImage is kept in the
                        // grid's Tag.
                        if (error == null && 
                            imageResult != null && !string.IsNullOrWhiteSpace(imageResult.FilePath))
                        {
                            imgTranslateResult.Source = new BitmapImage(
                                    new Uri(imageResult.FilePath, UriKind.Absolute));

                            imageGrid.Tag = imageResult;

                            // isOfflineTranslate reflects the mode chosen at the start, so a
                            // result that came from the offline fallback is counted as well.
                            if (!isOfflineTranslate)
                            {
                                // Increment number of translated characters
                                _countingService.IncrementTranslation(imageResult.SourceText);
                            }

                            // The history entry is bound to the image bookmark button.
                            var historyItem = AddHistoryItem(imageResult.SourceText, imageResult.ResultText);
                            btnBookmarkImage.DataContext = historyItem;
                        }
                    }
                }

                _analyticsService?.RecordEvent("Main screen", "Image translate", new Dictionary<string, object>
                {
                    { "language_from", SourceLanguage?.Name },
                    { "language_to", TargetLanguage?.Name }
                });
            }
            catch (IOException ex)
            {
                Log.Warn(ex.Message, ex);

                _analyticsService?.RecordEvent("Main screen", "Image translate", new Dictionary<string, object>
                {
                    { "error", ex.Message}
                });

                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                   $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                   MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);

                _analyticsService?.RecordEvent("Main screen", "Image translate", new Dictionary<string, object>
                {
                    { "error", ex.Message}
                });

                MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                   $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                   MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    
        /// <summary>
        /// For a Paragraph, each inline is resized on its own, and any inline whose size would drop
        /// to zero or below is skipped. Example: with delta -4, an inline of 3 stays 3 and one of
        /// 12 becomes 8. Any other element is resized directly under the same rule.
        /// </summary>
        private void ChangeFontSize(TextElement textElement, int delta)
        {
            var paragraph = textElement as Paragraph;
            if (paragraph != null)
            {
                foreach (var inline in paragraph.Inlines)
                    if (inline.FontSize + delta > 0)
                        inline.FontSize += delta;
            }
            else if (textElement.FontSize + delta > 0)
                textElement.FontSize += delta;
        }

        private string GetWordCharactersBefore(TextPointer textPointer)
        {
            // Only the current run is read. Characters are taken from the end until the first
            // separator or punctuation. Example: "hello wor" gives "wor". A tab is not a
            // separator, so it does not stop the scan.
            string text = textPointer.GetTextInRun(LogicalDirection.Backward);
            string actualText = new string(text.Reverse().TakeWhile(c => !Char.IsSeparator(c) && !Char.IsPunctuation(c)).Reverse().ToArray());
            return actualText;
        }

        private string GetWordCharactersAfter(TextPointer textPointer)
        {
            // Same rule going forward from the caret. Example: "ld, there" gives "ld".
            string text = textPointer.GetTextInRun(LogicalDirection.Forward);
            string actualText = new string(text.TakeWhile(c => !Char.IsSeparator(c) && !Char.IsPunctuation(c)).ToArray());
            return actualText;
        }

        /// <summary>
        /// A non-empty selection is returned as it is. An empty selection is widened to the word
        /// around the caret within its run; example: a caret in "wor|ld" gives the range "world".
        /// Inside a run each character is one symbol, so the text lengths work as pointer offsets.
        /// </summary>
        private TextRange GetTextRangeForFormatting(RichTextBox richTextBox)
        {
            TextPointer textPointer = richTextBox.Selection.Start;
            TextRange textRange = new TextRange(textPointer, richTextBox.Selection.End);
            if (String.IsNullOrEmpty(textRange.Text))
            {
                string characterBefore = GetWordCharactersBefore(textPointer);
                string characterAfter = GetWordCharactersAfter(textPointer);
                TextPointer positionBefore = textPointer.GetPositionAtOffset(-characterBefore.Length);
                TextPointer positionAfter = textPointer.GetPositionAtOffset(characterAfter.Length);
                textRange = new TextRange(positionBefore, positionAfter);
            }
            return textRange;
        }

        /// <summary>
        /// GetPropertyValue returns UnsetValue when the range mixes values. Font family and size
        /// then leave their controls unchanged. Weight is assigned whatever comes back.
        /// </summary>
        private void SetTextToolbar(RichTextBox richTextBox)
        {
            TextRange textRange = new TextRange(richTextBox.Selection.Start, richTextBox.Selection.End);

            FontFamily fontFamilySelection = textRange.GetPropertyValue(TextElement.FontFamilyProperty) as FontFamily;
            if (!(fontFamilySelection == null || fontFamilySelection == DependencyProperty.UnsetValue))
                fontFamilyControl.Text = fontFamilySelection.Source;

            object fontSizeSelection = textRange.GetPropertyValue(TextElement.FontSizeProperty);
            if (!(fontSizeSelection == null || fontSizeSelection == DependencyProperty.UnsetValue))
                fontSizeControl.Text = String.Format("{0:0.##}", fontSizeSelection);

            object fontWeightSelection = textRange.GetPropertyValue(TextElement.FontWeightProperty);
            fontWeightControl.SelectedItem = fontWeightSelection;

            fontStyleControl.UpdateState(textRange);

            textAlignControl.UpdateState(textRange);

            backgroundColorControl.UpdateState(textRange, TextElement.BackgroundProperty);

            foregroundColorControl.UpdateState(textRange, TextElement.ForegroundProperty);
        }

        private void SyncronizeRichTextboxes()
        {
            // The block lists are cached in fields so the click handlers and
            // ClearHightlightingInText can use them later.
            sourceBlocks = rtbSource?.Document?.Blocks?.ToList();
            targetBlocks = rtbTarget?.Document?.Blocks?.ToList();

            if (sourceBlocks != null && targetBlocks != null)
            {
                // Blocks are paired by index: the i-th source block and the i-th target block
                // point at each other through Tag. Example: with 3 source and 2 target blocks, the
                // third source block gets a click handler but no partner from this call.
                for (var i = 0; i < sourceBlocks.Count; i++)
                {
                    var sourceBlock = sourceBlocks[i];
                    
                    if (sourceBlock != null)
                    {
                        // The handler is removed before it is added, so calling this method again
                        // does not subscribe it twice.
                        sourceBlock.MouseLeftButtonDown -= SourceBlock_MouseLeftButtonDown;
                        sourceBlock.MouseLeftButtonDown += SourceBlock_MouseLeftButtonDown;

                        var targetBlock = targetBlocks.Count > i ? targetBlocks[i] : null;
                        if (targetBlock != null)
                        {
                            sourceBlock.Tag = targetBlock;
                            targetBlock.Tag = sourceBlock;

                            targetBlock.MouseLeftButtonDown -= TargetBlock_MouseLeftButtonDown;
                            targetBlock.MouseLeftButtonDown += TargetBlock_MouseLeftButtonDown;
                        }
                    }
                }

                // The flag is set only when both documents have block lists. Until then the click
                // handlers ignore clicks.
                _blocksSynced = true;
            }
        }

        /// <summary>
        /// Paints every cached source block white, then marks the clicked block when the
        /// "highlightTranslate" setting is true.
        /// </summary>
        private void SourceBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_blocksSynced) return;

            bool isHightlight = false;
            bool.TryParse(SettingsHelper.GetSetting("highlightTranslate"), out isHightlight);

            Block block = sender as Block;
            bool isSender = block != null;
            if (isSender && sourceBlocks != null)
            {
                // The box is tagged "isRefreshed" only while the backgrounds are repainted, and
                // the tag is cleared right afterwards.
                rtbSource.Tag = "isRefreshed";
                foreach (var sblock in sourceBlocks) sblock.Background = Brushes.White;
                if (isHightlight) block.Background = SELECTED_TEXT_COLOR;
                rtbSource.Tag = null;
 
                // The partner block from Tag is passed on as sender, with Handled set to true
                // during the call. The target handler then highlights its block and does not pass
                // the click back, which stops the two handlers from calling each other forever. If
                // there is no partner, the null sender makes the other handler do nothing. Handled
                // is reset so the event keeps routing.
                if (!e.Handled)
                {
                    e.Handled = true;
                    TargetBlock_MouseLeftButtonDown(block.Tag, e);
                    e.Handled = false;
                }
            }
        }

        /// <summary>
        /// Mirror of SourceBlock_MouseLeftButtonDown for the target box. It highlights the clicked
        /// target block and passes the click on to its paired source block.
        /// </summary>
        private void TargetBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_blocksSynced) return;

            bool isHightlight = false;
            bool.TryParse(SettingsHelper.GetSetting("highlightTranslate"), out isHightlight);

            Block block = sender as Block;
            bool isSender = block != null;
            if (isSender && targetBlocks != null)
            {
                rtbTarget.Tag = "isRefreshed";
                foreach (var tblock in targetBlocks) tblock.Background = Brushes.White;
                if (isHightlight) block.Background = SELECTED_TEXT_COLOR;
                rtbTarget.Tag = null;

                if (!e.Handled)
                {
                    e.Handled = true;
                    SourceBlock_MouseLeftButtonDown(block.Tag, e);
                    e.Handled = false;
                }
            }
        }

        /// <summary>
        /// Clears only the backgrounds of the cached lists. Handlers, Tag pairs and _blocksSynced
        /// stay as they are.
        /// </summary>
        public void ClearHightlightingInText()
        {
            if (sourceBlocks != null)
            {
                foreach (var block in sourceBlocks)
                {
                    block.Background = Brushes.White;
                }
            }

            if (targetBlocks != null)
            {
                foreach (var block in targetBlocks)
                {
                    block.Background = Brushes.White;
                }
            }
        }

        /// <summary>
        /// Does nothing unless the blocks were synced. It walks the documents' current blocks, not
        /// the cached lists.
        /// </summary>
        private void ClearSyncs(bool clearOnlyHighlight = false)
        {
            if (_blocksSynced)
            {
                rtbSource.Tag = "isRefreshed";
                rtbTarget.Tag = "isRefreshed";

                if (rtbSource?.Document?.Blocks != null)
                {
                    foreach (var block in rtbSource?.Document?.Blocks)
                    {
                        block.Background = Brushes.White;
                        // With clearOnlyHighlight true, only the backgrounds are reset and clicks
                        // keep working. With false, the handlers are unsubscribed and the flag is
                        // cleared.
                        if (!clearOnlyHighlight)
                            block.MouseLeftButtonDown -= SourceBlock_MouseLeftButtonDown;
                    }
                }

                if (rtbTarget?.Document?.Blocks != null)
                {
                    foreach (var block in rtbTarget?.Document?.Blocks)
                    {
                        block.Background = Brushes.White;
                        if (!clearOnlyHighlight)
                            block.MouseLeftButtonDown -= TargetBlock_MouseLeftButtonDown;
                    }
                }

                if (!clearOnlyHighlight)
                    _blocksSynced = false;

                rtbSource.Tag = null;
                rtbTarget.Tag = null;
            }
        }

        private async Task RefreshSite(string address)
        {
            // Nothing happens unless the online service exists, its server answers and the address
            // is a valid URL.
            if (_onlineTranslationService != null && 
                _onlineTranslationService.CheckServerAvailable()
                && address.IsValidUrl())
            {
                sourceBrowserGrid.Visibility = targetBrowserGrid.Visibility = siteGrid.Visibility = Visibility.Visible;
                txtSite.Text = address;

                // The Navigating handlers are detached while this method navigates itself.
                // Otherwise sourceBrowser_Navigating would cancel this navigation and call
                // RefreshSite again.
                sourceBrowser.Navigating -= sourceBrowser_Navigating;
                targetBrowser.Navigating -= targetBrowser_Navigating;
                sourceBrowser.Navigate(address);
                // Navigating to a null Uri clears the target browser while the translation runs.
                targetBrowser.Navigate((Uri)null);

                var from = SourceLanguage?.Code;
                var to = TargetLanguage?.Code;
                // Falls back to 1000 when the config or its limit is null.
                int limit = BackensterConfig?.FileTranslationCharacterLimitRequest ?? 1000;
                TranslateUrlResponse response = null;

                var error = await DoAsyncWithWaiter(async () =>
                {
                    response = await _onlineTranslationService.TranslateWebPage(address, from, to, limit);
                }, true, new MainWindowProgressData { IsSourceBusy = true, IsTargetBusy = true });

                // The target page is shown only when the waiter reports no error, the response has
                // a non-blank Result and no Err.
                if (error == null && !string.IsNullOrWhiteSpace(response?.Result) 
                    && response.Err == null) 
                {
                    targetBrowser.Navigate(response.Result);
                }

                // The handlers are attached again whether or not the translation succeeded.
                sourceBrowser.Navigating += sourceBrowser_Navigating;
                targetBrowser.Navigating += targetBrowser_Navigating;
            }
        }

        /// <summary>
        /// Refresh site
        /// </summary>
        private async void btnRefreshSite_Click(object sender, RoutedEventArgs e)
        {
            // The address is trimmed. Anything blank or invalid shows a warning instead.
            string address = txtSite.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(address) && address.IsValidUrl())
            {
                await RefreshSite(address);
            }
            else
            {
                System.Windows.MessageBox.Show(this, $"{Application.Current.TryFindResource("InvalidUrlWarning")}", $"{Application.Current.TryFindResource("msgWarningTitle")}", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Refresh sites
        /// </summary>
        private void txtSite_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The click handler does not read its event args, so passing null here does no
                // harm.
                btnRefreshSite_Click(sender, null);
            }
        }

        /// <summary>
        /// Close site
        /// </summary>
        private void btnCloseSite_Click(object sender, RoutedEventArgs e)
        {
            // Hides both browser panes and the site bar.
            sourceBrowserGrid.Visibility = targetBrowserGrid.Visibility = siteGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Source browser navigate
        /// </summary>
        private async void sourceBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // The link's address goes into the text box. The navigation is cancelled before the
            // first await, because only that part of an async void handler runs before the event
            // returns. The page is then reloaded through RefreshSite, so the target pane shows the
            // translation of the new address.
            txtSite.Text = e.Url.AbsoluteUri;
            e.Cancel = true;
            await RefreshSite(txtSite.Text);
        }

        /// <summary>
        /// Target browser navigate
        /// </summary>
        private void targetBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
        }

        /// <summary>
        /// Source browser sync
        /// </summary>
        private void sourceBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // Attaches a scroll handler to the loaded page's window. Any failure, such as a
                // missing document, is only logged.
                sourceBrowser.Document.Window.AttachEventHandler("onscroll", SourceWindow_onscroll);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }
    }
}
