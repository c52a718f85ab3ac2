/*
 * Records translations in a history list and mirrors bookmarks to local storage and an online
 * favourites service. It also opens RTF, text and other documents in the main window's editors and
 * translates document files. History and bookmark changes update the in-memory collections and
 * prompts first, then storage, then the online service, so the list reacts even when the network
 * call fails. For files, OpenFile picks a path and resets the editor state, and OpenDocument loads
 * it or hands it to TranslateFile. TranslateFile branches on PDF, DOCX and other formats and runs
 * the work through DoAsyncWithWaiter with a cancellation token placed on the view model. It then
 * fills the editors, adds a history entry, records analytics and opens any produced file, while
 * UpdateProgress pushes status text to the view model on the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.WPF.ViewModels;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : IMainWindow
    {
        /// <summary>
        /// Finds or creates the history entry for a translation and selects it in the history list.
        /// Blank arguments fall back to the editors' current SourceText and TargetText. Returns
        /// null when either selected language is unset or the source text is blank; also returns
        /// null when an exception occurred, after showing the error.
        /// </summary>
        public HistoryItem AddHistoryItem(string sourceText = null, string targetText = null, string fromCode = null, string transliteration = null)
        {
            HistoryItem item = null;
            try
            {
                if (string.IsNullOrWhiteSpace(sourceText))
                    sourceText = SourceText;
                if (string.IsNullOrWhiteSpace(targetText))
                    targetText = TargetText;
                if (SourceLanguage != null && TargetLanguage != null && !string.IsNullOrWhiteSpace(sourceText))
                {
                    // fromCode is matched against the full Code first and only then against
                    // TwoLetterCode.
                    var fromLanguage = _languages.FirstOrDefault(l => l.Code == fromCode) ?? _languages.FirstOrDefault(l => l.TwoLetterCode == fromCode);
                    // With no matching language, or one sharing the selected source language's
                    // two-letter code, the selected source language is used, so the stored code is
                    // that language's full Code.
                    if (fromLanguage == null || fromLanguage.TwoLetterCode == SourceLanguage.TwoLetterCode)
                        fromLanguage = SourceLanguage;
                    var sourceCode = fromLanguage.Code;
                    var targetCode = TargetLanguage.Code;
                    // Duplicates are compared on trimmed texts plus both codes, so "Hello " and
                    // "Hello" between the same languages reuse one entry, which keeps the text
                    // from its first add.
                    item = _historyItems.FirstOrDefault(h => h.SourceText.Trim() == sourceText.Trim() && h.TargetText.Trim() == targetText.Trim() && h.SourceLanguageCode == sourceCode && h.TargetLanguageCode == targetCode);
                    if (item == null)
                    {
                        item = new HistoryItem
                        {
                            SourceText = sourceText,
                            TargetText = targetText,
                            SourceLanguage = fromLanguage,
                            TargetLanguage = TargetLanguage,
                            SourceLanguageCode = sourceCode,
                            TargetLanguageCode = targetCode
                        };
                        // Stored before it is shown; index 0 keeps the newest entry at the top,
                        // and the empty-list prompt is hidden since the list now has an entry.
                        _storageService.AddHistoryItem(item);
                        _historyItems.Insert(0, item);
                        txtHistoryPrompt.Visibility = Visibility.Collapsed;
                    }
                    if (item != null)
                    {
                        // Reassigning the item that is already selected does not change the
                        // selection, so in that case it is rendered directly instead.
                        if (item != historyListBox.SelectedItem)
                            historyListBox.SelectedItem = item;
                        else
                            RenderHistoryItem(item);
                        
                        historyListBox.ScrollIntoView(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                // The dialog shows both the message and the full exception text.
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            return item;
        }

        /// <summary>
        /// Flips the favourite flag and then removes the bookmark, or adds it when it is not
        /// already in the bookmark list, so a toggle never adds a second copy.
        /// </summary>
        private void ToggleBookmark(HistoryItem item)
        {
            if (item != null)
            {
                item.IsFavourite = !item.IsFavourite;
                if (!item.IsFavourite)
                {
                    RemoveBookmark(item);
                }
                else
                {
                    if (!_bookmarks.Contains(item))
                    {
                        AddBookmark(item);
                    }
                }
            }
        }


        /// <summary>
        /// Removes an entry from bookmarks and history, then from storage and the online
        /// favourites. Being async void, callers do not wait for the online deletion; its failures
        /// are caught here, logged, recorded and shown.
        /// </summary>
        private async void RemoveHistoryItem(HistoryItem item, bool useConfirm = true)
        {
            if (item != null)
            {
                // The bookmark is dropped locally first so both lists stay consistent even if the
                // later calls fail.
                if (_bookmarks.Contains(item))
                {
                    _bookmarks.Remove(item);
                    txtBookmarksPrompt.Visibility = _bookmarks.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                    _analyticsService?.RecordEvent("Main screen", "History panel -Remove Bookmarks");
                }

                // The old index is kept so the entry that moves into the freed slot gets selected:
                // removing index 2 of 5 leaves 4 items and selects the new index 2.
                var index = _historyItems.IndexOf(item);
                _historyItems.Remove(item);
                txtHistoryPrompt.Visibility = _historyItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

                // Removing the last entry makes index equal Count, so the selection is left alone.
                // An item not in the list gives index -1, which clears the selection.
                if (index < _historyItems.Count && historyListBox.IsVisible)
                    historyListBox.SelectedIndex = index;
                try
                {
                    _storageService.RemoveHistoryItem(item);
                    await _onlineTranslationService.DeleteFavourite(item.FavouriteId);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex.Message, ex);
                    _analyticsService?.RecordEvent("Main screen", "History panel - Clear item", new System.Collections.Generic.Dictionary<string, object>() { { "error", ex.Message } });
                    System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Adds an item to the bookmarks and registers it as an online favourite.
        /// </summary>
        private async void AddBookmark(HistoryItem item)
        {
            if (item != null)
            {
                // Local state changes first so the list reacts before the network call.
                // FavouriteId is assigned and stored only after the server answers. On failure it
                // keeps its previous value and the error is only logged.
                _bookmarks.Add(item);
                txtBookmarksPrompt.Visibility = Visibility.Collapsed;
                item.IsFavourite = true;
                bookmarksListBox.SelectedItem = item;
                try
                {
                    _storageService.UpdateHistoryItem(item);
                    // The server receives the current UTC time in Unix milliseconds together with
                    // the texts and both language codes.
                    var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var id = await _onlineTranslationService.AddFavourite(time, item.SourceText, item.TargetText, item.SourceLanguageCode, item.TargetLanguageCode);
                    // The second update persists the server's id; the first one already stored the
                    // favourite flag before the network call.
                    item.FavouriteId = id;
                    _storageService.UpdateHistoryItem(item);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Mirrors RemoveHistoryItem for the bookmark list only: the item stays in history with its
        /// favourite flag cleared. Online deletion errors are only logged, so the local removal
        /// stands even when the server still has the favourite.
        /// </summary>
        private async void RemoveBookmark(HistoryItem item)
        {
            if (item != null)
            {
                var index = _bookmarks.IndexOf(item);
                _bookmarks.Remove(item);
                txtBookmarksPrompt.Visibility = _bookmarks.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                item.IsFavourite = false;
                // Selects the bookmark that slides into the removed slot; with the last one
                // removed, index equals Count and nothing is selected.
                if (index < _bookmarks.Count && bookmarksListBox.IsVisible)
                    bookmarksListBox.SelectedIndex = index;
                try
                {
                    _storageService.UpdateHistoryItem(item);
                    await _onlineTranslationService.DeleteFavourite(item.FavouriteId);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Lets the user pick a file and returns its path, or null when closing the current file is
        /// not confirmed, the dialog is cancelled, or an error is shown. The file itself is not
        /// read here.
        /// </summary>
        private async Task<string> OpenFile(string filter)
        {
            string fileName = null;
            try
            {
                // Continues only when ConfirmClosingCurrentFile returns true.
                if (await ConfirmClosingCurrentFile())
                {
                    var dlg = new OpenFileDialog
                    {
                        Title = $"{Application.Current.TryFindResource("_loc_menu_open")}",
                        Filter = filter
                    };
                    var result = dlg.ShowDialog();
                    if (result.HasValue && result.Value)
                    {
                        // Editor texts, current file, title and change flag are reset only after a
                        // file was actually chosen, so cancelling keeps the open document intact.
                        fileName = dlg.FileName;
                        SourceText = TargetText = string.Empty;
                        _currentFile = null;
                        Title = $"{TryFindResource("_loc_mac_cylania")}";
                        _fileHasChanges = false;
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return fileName;
        }

        /// <summary>
        /// Loads or translates a file and makes it the current file. Nothing happens unless the
        /// path is non-blank, the file exists and CheckFullVersion returns true. IO errors show
        /// only the message; other errors also show details. Both kinds are recorded as a file
        /// error.
        /// </summary>
        private async Task OpenDocument(string fileName, bool isOfflineTranslate)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName) && await CheckFullVersion())
                {
                    imageGrid.Visibility = Visibility.Collapsed;
                    // Detached so loading content does not trigger the selection handler. It is
                    // reattached in the finally block below, also when loading fails.
                    rtbSource.SelectionChanged -= rtbSource_SelectionChanged;

                    var fileInfo = new FileInfo(fileName);
                    // Extensions are compared in lower case, so ".RTF" loads as ".rtf" does.
                    if (fileInfo.Extension.ToLowerInvariant() == ".rtf")
                    {
                        using (FileStream s = fileInfo.OpenRead())
                        {
                            // SelectAll followed by loading into the selection replaces the whole
                            // content of the source box with the RTF document.
                            s.Position = 0;
                            rtbSource.SelectAll();
                            rtbSource.Selection.Load(s, System.Windows.DataFormats.Rtf);
                        }
                    }
                    else if (fileInfo.Extension.ToLowerInvariant() == ".txt")
                    {
                        // File.ReadAllText picks the encoding from a byte order mark and reads
                        // UTF-8 otherwise.
                        SourceText = File.ReadAllText(fileInfo.FullName);
                    }
                    else
                    {
                        // Every extension other than RTF and TXT goes through file translation.
                        await TranslateFile(fileInfo, isOfflineTranslate);
                    }
                    // Title and change flag are set after the content is in place, so loading does
                    // not leave the new file marked as changed.
                    _currentFile = fileInfo;
                    Title = $"{TryFindResource("_loc_mac_cylania")} ({fileInfo.Name})";
                    _fileHasChanges = false;
                }
            }
            catch (IOException ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                _analyticsService?.RecordEvent("Main screen", "File error", new System.Collections.Generic.Dictionary<string, object>() { { "error", ex.Message } });
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                _analyticsService?.RecordEvent("Main screen", "File error", new System.Collections.Generic.Dictionary<string, object>() { { "error", ex.Message } });
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Removed first, so the handler is attached once whether or not it was detached
                // above.
                rtbSource.SelectionChanged -= rtbSource_SelectionChanged;
                rtbSource.SelectionChanged += rtbSource_SelectionChanged;
            }
        }
        
        /// <summary>
        /// Turns a progress key into a localized status line and posts it with the progress value
        /// to the view model. Only "converting", "translating" and "downloading" are looked up; any
        /// other key is shown as given. The method is passed as a callback to the online service.
        /// Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it is
        /// done.
        /// </summary>
        private void UpdateProgress(string titleKey, int? progressValue)
        {
            string localTitle;
            switch (titleKey)
            {
                case "converting":
                    localTitle = Application.Current.TryFindResource("_loc_translate_converting_file").ToString();
                    break;
                case "translating":
                    localTitle = Application.Current.TryFindResource("_loc_translate_translating_file").ToString();
                    break;
                case "downloading":
                    localTitle = Application.Current.TryFindResource("_loc_translate_downloading_file").ToString();
                    break;
                default:
                    localTitle = titleKey;
                    break;
            }

            Dispatcher.Invoke(() =>
            {
                ViewModel.FileTranslationProgressText = localTitle;
                ViewModel.FileTranslationProgress = progressValue;
            });
        }
        /// <summary>
        /// Translates a document file and presents the result according to its extension. PDF and
        /// DOCX results are shown in the editors. Other formats online are saved where the user
        /// chooses and opened. Afterwards a truncated history entry and analytics are recorded, and
        /// failures or cancellation end with an information dialog.
        /// </summary>
        private async Task TranslateFile(FileInfo fileInfo, bool isOfflineTranslate)
        {
            // Offline translation is refused with a message when the source language has an empty
            // Code.
            if (isOfflineTranslate && string.IsNullOrWhiteSpace(SourceLanguage.Code))
            {
                System.Windows.MessageBox.Show( Application.Current.MainWindow,
                    $"{Application.Current.TryFindResource("_loc_offline_translate_auto_language_error")}",
                    $"{Application.Current.TryFindResource("msgInfoTitle")}",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The token source is put on the view model so the UI can cancel the running
            // translation through it.
            var cancellationTokenSource = new CancellationTokenSource();
            ViewModel.TranslationCancellationToken = cancellationTokenSource;
            var cancellationToken = cancellationTokenSource.Token;
            // Limit falls back to 1000 when the config or its value is missing. SourceText starts
            // empty and is filled by the PDF and DOCX paths, which the caller later reads back.
            var translateParams = new TranslateFileParameters
            {
                IsOfflineTranslate = isOfflineTranslate,
                Limit = _backensterConfig?.FileTranslationCharacterLimitRequest ?? 1000,
                SourceLanguage = SourceLanguage?.Code,
                TargetLanguage = TargetLanguage?.Code,
                SourceText = string.Empty,
                SourceFileInfo = fileInfo
            };

            var translateResult = new TranslateFileResult();
            var isSavedByUser = false;

            // Every waiter call below shares this progress data, which carries the in-progress
            // flag and the same token.
            var progressData = new MainWindowProgressData() {IsFileTranslationInProgress = true, CancellationToken = cancellationToken};
            var stopwatch = Stopwatch.StartNew();
            if (fileInfo.Extension.ToLowerInvariant() == ".pdf")
            {
                UpdateProgress("converting", null);
                await DoAsyncWithWaiter(async () =>
                {
                    translateResult = await TranslatePdf(translateParams, cancellationToken);
                }, false, progressData);
                // The text read from the PDF and its translation are shown in the editors.
                if (translateResult.IsSuccess)
                {
                    SourceText = translateParams.SourceText;
                    TargetText = translateResult.ResultText;
                }
            }
            else if (fileInfo.Extension.ToLowerInvariant() == ".docx")
            {
                // rtfContent stays empty offline and when conversion fails, which the display
                // check below depends on.
                var rtfContent = string.Empty;
                if (!translateParams.IsOfflineTranslate)
                {
                    await DoAsyncWithWaiter(async () =>
                    {
                        UpdateProgress("converting", null);
                        // The service converts the DOCX to RTF, and its bytes are decoded as
                        // UTF-8. When that gives no text, the plain text of the document is read
                        // as translation input instead.
                        var rtfResult = await _onlineTranslationService.ConvertDocument(translateParams.SourceFileInfo.FullName, "rtf", cancellationToken);
                        if (rtfResult.IsSuccessful)
                        {
                            rtfContent = Encoding.UTF8.GetString(rtfResult.Value);
                            if (string.IsNullOrEmpty(rtfContent))
                            {
                                translateParams.SourceText = ConvertHelper.ReadDocxFile(translateParams.SourceFileInfo.FullName);
                            }
                            UpdateProgress("translating", null);
                            translateResult = await TranslateDocx(translateParams, cancellationToken);
                        }
                        else
                        {
                            // A failed conversion copies the failure status into the result, so no
                            // translation runs and the failure dialog follows.
                            UpdateTranslateResult(translateResult, rtfResult);
                        }
                    }, false, progressData);
                }
                else
                {
                    // Offline the document's plain text is translated.
                    await DoAsyncWithWaiter(async () =>
                    {
                        translateParams.SourceText = ConvertHelper.ReadDocxFile(translateParams.SourceFileInfo.FullName);
                        translateResult = await TranslateDocx(translateParams, cancellationToken);
                    }, false, progressData);
                    SourceText = translateParams.SourceText;
                }

                // Results go into the editors only when the converted source RTF is under 5400
                // characters. With offline translation there is no RTF, and the plain texts are
                // shown.
                if (translateResult.IsSuccess && rtfContent.Length < 5400)
                {
                    // The source box gets the RTF only when there is some; offline, SourceText was
                    // already set from the plain text.
                    if (!string.IsNullOrWhiteSpace(rtfContent))
                    {
                        rtbSource.Tag = "isNotTranslate";
                        ConvertHelper.SetRtf(rtbSource, rtfContent);
                    }

                    // Target display prefers translated RTF, then the text read from a result DOCX
                    // on disk, then the plain result text, which is what offline translation
                    // produces.
                    if (translateResult.IsSuccess && translateResult.IsRtfText)
                    {
                        ConvertHelper.SetRtf(rtbTarget, translateResult.ResultText);
                    }
                    else if (!string.IsNullOrWhiteSpace(translateResult.ResultPath) && File.Exists(translateResult.ResultPath))
                    {
                        TargetText = ConvertHelper.ReadDocxFile(translateResult.ResultPath);
                    }
                    else
                    {
                        TargetText = translateResult.ResultText;
                    }
                }
            }
            else if (!translateParams.IsOfflineTranslate)
            {
                // Offline translation of other formats does nothing here, leaving the default
                // result.
                await DoAsyncWithWaiter(async () =>
                {
                    translateResult = await TranslateFile(translateParams, cancellationToken);
                }, false, progressData);
                if (translateResult.IsSuccess)
                {
                    // Other formats are offered for saving. SaveFileAs returns null on cancel, so
                    // nothing is opened later; a saved file is opened where the user put it.
                    translateResult.ResultPath = SaveFileAs(translateResult.ResultPath);
                    isSavedByUser = true;
                }
            }

            // The elapsed time covers the whole translation, including any save dialog shown for
            // other formats.
            stopwatch.Stop();
            // A history entry needs success and both editors filled; each text is cut to Limit, so
            // with Limit 1000 a 2500-character source stores its first 1000 characters.
            if (translateResult.IsSuccess && !string.IsNullOrEmpty(SourceText) && !string.IsNullOrEmpty(TargetText))
            {
                SyncronizeRichTextboxes();
                var sourceLength = Math.Min(SourceText.Length, translateParams.Limit);
                var targetLength = Math.Min(TargetText.Length, translateParams.Limit);
                AddHistoryItem(SourceText.Substring(0, sourceLength), TargetText.Substring(0, targetLength), null);

                if (!isOfflineTranslate)
                {
                    // Online translations are recorded and counted with the source length capped
                    // at Limit.
                    var translatedLength = Math.Min(SourceText.Length, translateParams.Limit);
                    _analyticsService.RecordTranslate("document", translateParams.SourceLanguage, translateParams.TargetLanguage, translatedLength);
                    _countingService.IncrementTranslation(translatedLength);
                }
            }

            // Whole seconds and whole kilobytes are reported; a 1500-byte file gives "1".
            var eventParams = new System.Collections.Generic.Dictionary<string, object>()
            {
                ["time_sec"] = (int)stopwatch.Elapsed.TotalSeconds,
                ["language_from"] = translateParams.SourceLanguage,
                ["language_to"] = translateParams.TargetLanguage,
                ["kilobytes"] = (translateParams.SourceFileInfo.Length / 1024).ToString("D"),
                ["extension"] = translateParams.SourceFileInfo.Extension
            };

            // Cancellation is reported separately and returns before any result file is opened.
            if (!translateResult.IsSuccess)
            {
                if (translateResult.IsCanceled)
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow,
                        $"{Application.Current.TryFindResource("_loc_operation_was_canceled")}",
                        $"{Application.Current.TryFindResource("msgInfoTitle")}",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    _analyticsService.RecordEvent("Main screen", "Translate file Canceled", eventParams);
                    
                    return;
                }
                // The error text is attached only when the service supplied one.
                if(translateResult.ErrorMessage != null)
                {
                    eventParams.Add("error", translateResult.ErrorMessage);
                } 
                _analyticsService.RecordEvent("Main screen", "Translate file Failed", eventParams);
      
                System.Windows.MessageBox.Show(Application.Current.MainWindow,
                    $"{Application.Current.TryFindResource("_loc_translate_file_translate_error")}",
                    $"{Application.Current.TryFindResource("msgInfoTitle")}",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            _analyticsService.RecordEvent("Main screen", "Translate file Completed", eventParams);

            // Only a result file that still exists is opened.
            if (!string.IsNullOrWhiteSpace(translateResult.ResultPath) && File.Exists(translateResult.ResultPath))
            {
                // A file the user saved is not moved. If moving to Documents fails, null is
                // returned and the original path is opened instead.
                var fileName = (isSavedByUser ? null : await MoveFileToDocuments(translateResult.ResultPath)) ?? translateResult.ResultPath;
                await OpenDocument(fileName);
            }
        }

        /// <summary>
        /// Passes the path to Process.Start. Unlike the two-argument overload it loads nothing into
        /// the editors, and it completes without awaiting.
        /// </summary>
        private async Task OpenDocument(string fullFileName)
        {
            Process.Start(fullFileName);
        }

        /// <summary>
        /// Copies a file into the user's Personal folder under the same name, overwriting a file of
        /// that name there, then deletes the original. Returns the new path, or null after logging
        /// any error. If the delete fails after the copy, the file exists in both places and null
        /// is still returned.
        /// </summary>
        private async Task<string> MoveFileToDocuments(string fullFileName)
        {
            try
            {
                var targetFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetFileName(fullFileName));
                // FileMode.Open throws when the source no longer exists, which ends in the null
                // return.
                using (var sourceStream = File.Open(fullFileName, FileMode.Open))
                {
                    using (var destinationStream = File.Create(targetFileName))
                    {
                        await sourceStream.CopyToAsync(destinationStream);
                    }
                }
                File.Delete(fullFileName);

                return targetFileName;
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Sends the whole file to the online service, reporting progress through UpdateProgress.
        /// The service's Value is used as the path of the translated file, and its status flags are
        /// copied.
        /// </summary>
        private async Task<TranslateFileResult> TranslateFile(TranslateFileParameters translateParams, CancellationToken cancellationToken)
        {
            var result = await _onlineTranslationService.TranslateDocument(translateParams.SourceFileInfo.FullName, translateParams.SourceLanguage,
                translateParams.TargetLanguage, translateParams.Limit, UpdateProgress, cancellationToken);
            var translateResult = new TranslateFileResult();
            UpdateTranslateResult(translateResult, result);
            translateResult.ResultPath = result.Value;
            return translateResult;
        }

        /// <summary>
        /// Offers to save a translated temporary file elsewhere. The dialog is prefilled with its
        /// name and filtered to its extension, so "report.xlsx" gives the filter "*.xlsx|*.xlsx".
        /// Returns the chosen path, or null on cancel.
        /// </summary>
        private static string SaveFileAs(string fileName)
        {
            var name = Path.GetFileName(fileName);
            var extension = Path.GetExtension(fileName);
            var dialog = new SaveFileDialog()
            {
                Title = $"{Application.Current.TryFindResource("SaveTranslatedDoc")}",
                FileName = name
            };

            if (!string.IsNullOrWhiteSpace(extension))
            {
                dialog.Filter = "*" + extension + "|*" + extension;
            }

            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // Reading the bytes before deleting lets the chosen path be the same as the
                // temporary one.
                var fileData = File.ReadAllBytes(fileName);
                File.Delete(fileName);

                File.WriteAllBytes(dialog.FileName, fileData);
                return dialog.FileName;
            }
            // On cancel the temporary file is deleted, so the translated output is discarded.
            File.Delete(fileName);

            return null;
        }

        /// <summary>
        /// Translates a DOCX. Offline, the plain text is translated. Online, a copy of the file
        /// beside the source has the text of its main part translated in place and is then
        /// converted to RTF for display. Success depends only on getting non-empty result text.
        /// Cancellation is returned as a flagged result; other exceptions are not caught here.
        /// </summary>
        private async Task<TranslateFileResult> TranslateDocx(TranslateFileParameters translateParams, CancellationToken cancellationToken)
        {
            var translateResult = new TranslateFileResult();
            try
            {
                if (translateParams.IsOfflineTranslate)
                {
                    // With no offline service the null-conditional chain yields null, so the
                    // result counts as failed.
                    translateResult.ResultText = _offlineTranslationService?.Translate(translateParams.SourceText, translateParams.SourceLanguage, translateParams.TargetLanguage).TranslatedText;
                    translateResult.IsSuccess = !string.IsNullOrEmpty(translateResult.ResultText);
                }
                else
                {
                    var fileInfo = translateParams.SourceFileInfo;

                    // The copy is named after the source with both codes and Unix seconds
                    // appended: "Report.docx" from en to de at 1234 becomes
                    // "Report_en_de_1234.docx" in the same folder. An existing copy is
                    // overwritten.
                    translateResult.ResultPath = Path.Combine(fileInfo.DirectoryName, $"{Path.GetFileNameWithoutExtension(fileInfo.FullName)}_{translateParams.SourceLanguage}_{translateParams.TargetLanguage}_{DateTimeOffset.Now.ToUnixTimeSeconds()}{fileInfo.Extension}");
                    File.Copy(translateParams.SourceFileInfo.FullName, translateResult.ResultPath, true);
                    // Update mode allows the entry to be rewritten in place; the archive is
                    // written back when it is disposed, before the RTF conversion below reads the
                    // file.
                    using (var arcive = ZipFile.Open(translateResult.ResultPath, ZipArchiveMode.Update))
                    {

                        // Without the main document part the copy is left untranslated and the
                        // method returns with an error message before any conversion.
                        var contentEntry = arcive.GetEntry("word/document.xml");
                        if (contentEntry != null)
                        {

                            var contentStream = contentEntry.Open();

                            var xDoc = XDocument.Load(contentStream);
                            // Runs before the text nodes are collected, so the collection sees its
                            // changes to the document.
                            ConnectWordsInParagraph_Docx(xDoc);
                            // Only text directly inside elements named "t" is collected.
                            // Dictionary keys and values enumerate in the same order, which the
                            // index loop below relies on.
                            var textList = xDoc.Root.DescendantNodes().OfType<XText>();
                            textList = textList.Where(x => x?.Parent?.Name?.LocalName == "t");
                            var textDict = textList.ToDictionary(x => x, x => x.Value);
                            var count = textDict.Count;
                            System.Console.WriteLine("{0} Text elements count: {1}", DateTime.Now, count);
                            // The call is synchronous and is given the limit, the token and the
                            // two further arguments 20 and 0.
                            var response = _onlineTranslationService.TranslateArray(textDict.Values.ToArray(),
                                translateParams.SourceLanguage, translateParams.TargetLanguage,
                                translateParams.Limit, cancellationToken, 20, 0);
                            var translatedList = ((object[])response.TranslatedArray).Cast<string>().ToArray();
                            // Translations are applied only when one came back per node; otherwise
                            // every node keeps its original text. Empty translations also keep the
                            // original.
                            if (translatedList.Length == count)
                            {
                                var keys = textDict.Keys.ToArray();
                                for (int i = 0; i < count; i++)
                                {
                                    var translation = translatedList[i];
                                    if (!string.IsNullOrEmpty(translation))
                                    {
                                        keys[i].Value = translation;
                                    }
                                }
                            }

                            // The entry is truncated before saving so no tail of the longer
                            // original XML remains. Saving without formatting adds no whitespace
                            // between elements.
                            contentStream.Position = 0;
                            contentStream.SetLength(0);
                            xDoc.Save(contentStream, SaveOptions.DisableFormatting);
                        }
                        else
                        {
                            translateResult.ErrorMessage = $"Error. Input file is invalid. Translation impossible.";
                            Console.WriteLine(translateResult.ErrorMessage);
                            return translateResult;
                        }
                    }
                    // The RTF conversion sets the status flags, but ResultText is filled only when
                    // the conversion succeeds.
                    var rtfResult = await _onlineTranslationService.ConvertDocument(translateResult.ResultPath, "rtf", cancellationToken);
                    UpdateTranslateResult(translateResult, rtfResult);
                    if (rtfResult.IsSuccessful)
                    {
                        translateResult.ResultText = Encoding.UTF8.GetString(rtfResult.Value);
                        translateResult.IsRtfText = true;

                    }
                }
                // This overrides the success flag from the conversion: a result counts as
                // successful only when it has text.
                translateResult.IsSuccess = !string.IsNullOrEmpty(translateResult.ResultText);
                return translateResult;
            }
            catch (OperationCanceledException)
            {
                translateResult.IsCanceled = true;
                return translateResult;
            }
        }

        /// <summary>
        /// Reads the PDF's text into translateParams.SourceText, which the caller then shows in the
        /// source editor. Offline, that text is translated and any non-whitespace result is a
        /// success. Online, the whole file is translated by the service and the text of the
        /// returned PDF becomes the result; failing to read it turns the result into a failure with
        /// the exception's message.
        /// </summary>
        private async Task<TranslateFileResult> TranslatePdf(TranslateFileParameters translateParams, CancellationToken cancellationToken)
        {
            var translateResult = new TranslateFileResult();
            translateParams.SourceText = ConvertHelper.ReadPdfFile(translateParams.SourceFileInfo.FullName);
            if (translateParams.IsOfflineTranslate)
            {
                translateResult.ResultText = _offlineTranslationService?.Translate(translateParams.SourceText, translateParams.SourceLanguage, translateParams.TargetLanguage).TranslatedText;
                translateResult.IsSuccess = !string.IsNullOrWhiteSpace(translateResult.ResultText);
            }
            else
            {
                var result = await _onlineTranslationService.TranslateDocument(translateParams.SourceFileInfo.FullName, translateParams.SourceLanguage,
               translateParams.TargetLanguage, translateParams.Limit, UpdateProgress, cancellationToken);
                UpdateTranslateResult(translateResult, result);
                translateResult.ResultPath = result.Value;
                // IsSuccess here comes from the service status copied just above.
                if (!translateResult.IsSuccess)
                {
                    return translateResult;
                }
                try
                {
                    translateResult.ResultText = ConvertHelper.ReadPdfFile(translateResult.ResultPath);
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex.Message, ex);
                    translateResult.ErrorMessage = ex.Message;
                    translateResult.IsSuccess = false;
                }
            }
            return translateResult;
        }


        /// <summary>
        /// Copies the cancel flag, success flag and error message from a service result, leaving
        /// ResultText and ResultPath untouched.
        /// </summary>
        private void UpdateTranslateResult(TranslateFileResult translateFileResult, Result result)
        {
            translateFileResult.IsCanceled = result.IsCanceled;
            translateFileResult.IsSuccess = result.IsSuccessful;
            translateFileResult.ErrorMessage = result.ErrorMessage;
        }

    }
}
