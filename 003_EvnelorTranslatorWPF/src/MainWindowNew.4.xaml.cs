/*
 * Implements the main window's recent-language list, language-pair changes, file saving and
 * closing, print preview, mail sharing, layout persistence, language-list refresh and history
 * display. The recent list lives at the front of AllLanguages and _targetLanguages, and both lists
 * are edited with the same indices. UpdateLangsAsync keeps _languages, _allLanguages and
 * _targetLanguages in step, offsetting inserts by the number of recent entries. Saving writes
 * text, RTF or an inverted PNG image, and hands other formats to the online service for conversion
 * from a temporary RTF file. A successful save resets _currentFile and _fileHasChanges, which
 * ConfirmClosingCurrentFile reads before a file is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Speech.Recognition;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using Microsoft.Win32;
using Evnelor.Translator.Common;
using static Evnelor.Translator.Services.Logger;
using Evnelor.Translator.Services.Misc;
using Evnelor.Translator.WPF.Properties;
using Application = System.Windows.Application;
using Bitmap = System.Drawing.Bitmap;
using DataFormats = System.Windows.DataFormats;
using FlowDocument = System.Windows.Documents.FlowDocument;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using Screen = System.Windows.Forms.Screen;
using Thread = System.Threading.Thread;
using Timer = System.Windows.Forms.Timer;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for MainWindowNew.xaml
    /// </summary>
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
#region Methods

        /// <summary>
        /// Keeps at most five recent copies at the head of AllLanguages and _targetLanguages. A
        /// language is matched by Code, not by reference, so selecting a language that is already
        /// recent moves its copy to the front instead of adding a second one.
        /// </summary>
        private void UpdateRecents(Language selectedLanguage)
        {
            try
            {
                // Null and the auto-detect entry are never recorded as recent.
                if (selectedLanguage != null && selectedLanguage != _autoDetectLanguage)
                {
                    // Both queries are lazy, so the Count() below is taken before any insert or
                    // removal in this call.
                    var recentsAll = AllLanguages.Where(l => l.GroupName == RECENT_GROUP_NAME);
                    var recentLang = recentsAll.FirstOrDefault(l => l.Code == selectedLanguage.Code);
                    if (recentLang == null)
                    {
                        // With five recents at indices 0 to 4, the oldest sits at index 4 and is
                        // removed from both lists. Inserting the new copy at 0 then brings the
                        // count back to five.
                        if (recentsAll.Count() == 5)
                        {
                            AllLanguages.RemoveAt(4);
                            _targetLanguages.RemoveAt(4);
                        }

                        // A copy carrying the recent group name is inserted, so the language's
                        // entry in the full list keeps its own group.
                        var copy = selectedLanguage.GetCopy(RECENT_GROUP_NAME);
                        AllLanguages.Insert(0, copy);
                        _targetLanguages.Insert(0, copy);
                    }
                    else
                    {
                        // The same index is used for _targetLanguages, which relies on recents
                        // sitting at identical leading positions in both lists.
                        int oldndex = AllLanguages.IndexOf(recentLang);
                        if (oldndex != 0)
                        {
                            AllLanguages.Move(oldndex, 0);
                            _targetLanguages.Move(oldndex, 0);
                        }
                    }

                    // Only the recent group is persisted, in its new order with the latest choice
                    // first.
                    _storageService.UpdateRecentLanguages(AllLanguages.Where(l => l.GroupName == RECENT_GROUP_NAME));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown, not rethrown, so the two lists may be left partly
                // updated.
                Log.Warn(ex.Message, ex);
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}",
                        Application.Current.TryFindResource("msgErrorContent"), ex.Message,
                        Application.Current.TryFindResource("msgDetailsContent"), ex),
                    string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Raises LanguagePairChanged with the current pair and then translates the current item
        /// again.
        /// </summary>
        private async void OnLanguagePairChanged()
        {
            var sourceLanguage = SourceLanguage;
            var targetLanguage = TargetLanguage;
            // Neither the event nor the translation runs until both languages are set.
            if (sourceLanguage == null || targetLanguage == null)
                return;

            LanguagePairChanged?.Invoke(sourceLanguage, targetLanguage);

            await TranslateCurrentItem();
        }

        /// <summary>
        /// Returns true when the caller may go on and close or replace the file. Returns false when
        /// the user cancels, or chooses to save and the save fails or its dialog is cancelled.
        /// </summary>
        private async Task<bool> ConfirmClosingCurrentFile()
        {
            // No prompt is shown when there are no unsaved changes or no file is open.
            if (_fileHasChanges && _currentFile != null)
            {
                var result = MessageBox.Show(
                    string.Format("{0} \"{1}\"?", Application.Current.TryFindResource("msgSaveFileConfirm"), _currentFile.Name),
                    string.Format("{0}", Application.Current.TryFindResource("msgConfirmationTitle")),
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Information);

                switch (result)
                {
                    case MessageBoxResult.Yes:
                        return await SaveCurrentFile();
                    case MessageBoxResult.No:
                        return true;
                    // Cancel, and closing the box without choosing, both keep the current file
                    // open.
                    default:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows a save dialog and writes the target box's content in the chosen format. Returns
        /// true only when a file was written. Errors are reported to the user, and the method
        /// returns false instead of throwing.
        /// </summary>
        private async Task<bool> SaveCurrentFile()
        {
            bool retval = false;
            try
            {
                // Offline covers both a missing service and a failed server check. Only RTF and
                // TXT are offered then, because the other formats need the server conversion
                // further down.
                var isOffline = _onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable();

                var filters = !isOffline
                                  ? new Dictionary<string, string>
                                      {
                                          {
                                              ".rtf",
                                              "RTF files (*.rtf)|*.rtf"
                                          },
                                          {
                                              ".docx",
                                              "Docx files (*.docx)|*.docx"
                                          },
                                          {   
                                              ".pdf",
                                              "PDF files (*.pdf)|*.pdf"
                                          },
                                          {
                                              ".odt",
                                              "ODT files (*.odt)|*.odt"
                                          },
                                          {
                                              ".html",
                                              "HTML files (*.html)|*.html"
                                          },
                                          {
                                              ".txt",
                                              "TXT files (*.txt)|*.txt"
                                          }
                                      }
                                  : new Dictionary<string, string>
                                      {
                                          {
                                              ".rtf",
                                              "RTF files (*.rtf)|*.rtf"
                                          },
                                          {
                                              ".txt",
                                              "TXT files (*.txt)|*.txt"
                                          }
                                      };

                // This is a substring test on a fixed string, so ".jpg" matches. An open image
                // file replaces all document formats with the three image filters.
                if (_currentFile != null && ".bmp, .jpg, .png".Contains(_currentFile.Extension))
                    filters = new Dictionary<string, string>
                    {
                        { ".bmp", "BMP files (*.bmp)|*.bmp" },
                        { ".jpg", "JPG files (*.jpg)|*.jpg" },
                        { ".png", "PNG files (*.png)|*.png" }
                    };

                // Builds the dialog filter from the values. For example, the offline list gives
                // "RTF files (*.rtf)|*.rtf|TXT files (*.txt)|*.txt".
                var filter = string.Join("|", filters.Values);

                var dlg = new SaveFileDialog
                    {
                        Title = string.Format("{0}", Application.Current.TryFindResource("_loc_menu_save")),
                        Filter = filter,
                        FilterIndex = 0
                    };
                // With no open file, the dialog keeps its defaults and no name is suggested.
                if (_currentFile != null)
                {
                    // Suggests the source name plus "_Cylania_" and the target code. For example,
                    // "report.docx" with target code "de" becomes "report_Cylania_de".
                    // TargetLanguage must be non-null here.
                    dlg.FileName = Path.GetFileNameWithoutExtension(_currentFile.Name) + "_Cylania_" + TargetLanguage.TwoLetterCode;
                    dlg.InitialDirectory = _currentFile.Directory.FullName;
                    // FilterIndex is 1-based. For example, ".docx" is at position 1 in the online
                    // list and gives index 2. An extension that is not in the list keeps the value
                    // 0 set above.
                    if (filters.ContainsKey(_currentFile.Extension))
                        dlg.FilterIndex = filters.Keys.ToList().IndexOf(_currentFile.Extension) + 1;
                }

                var result = dlg.ShowDialog();

                if (result.HasValue && result.Value)
                {
                    // The target box is always the one saved, so the check on the next line picks
                    // the target highlight menu item.
                    var rtb = rtbTarget;

                    // Parts-of-speech highlighting and syncs are cleared before the box's content
                    // is written out.
                    ClearPartsOfSpeech(rtb, rtb == rtbSource ? miHighlightPartsOfSpeechSource : miHighlightPartsOfSpeechTarget);
                    ClearSyncs(false);

                    var resultFileInfo = new FileInfo(dlg.FileName);
                    var extension = resultFileInfo.Extension;

                    // The translated image is inverted and written with a PNG encoder, whichever
                    // of the three image extensions was chosen.
                    if (".bmp, .jpg, .png".Contains(extension))
                    {
                        var source = imgTranslateResult.Source as BitmapImage;

                        var invertedImage = InvertImage(source);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(invertedImage));
                        using (var filestream = new FileStream(resultFileInfo.FullName, FileMode.Create))
                            encoder.Save(filestream);
                    }
                    else if (extension == ".txt")
                    {
                        // SelectAll would otherwise raise both selection handlers. They are
                        // detached for the read and attached again afterwards.
                        rtbSource.SelectionChanged -= rtbSource_SelectionChanged;
                        rtbTarget.SelectionChanged -= txtTarget_SelectionChanged;

                        rtb.SelectAll();
                        File.WriteAllText(resultFileInfo.FullName, rtb.Selection.Text);

                        rtbSource.SelectionChanged += rtbSource_SelectionChanged;
                        rtbTarget.SelectionChanged += txtTarget_SelectionChanged;
                    }
                    else
                    {
                        // Every format other than RTF is first written as RTF to a sibling file,
                        // for example "C:\out\a.docx" becomes "C:\out\a.rtflngv". The online
                        // service then converts that file to the chosen extension.
                        var rtfPath = extension != ".rtf"
                                         ? Path.ChangeExtension(resultFileInfo.FullName, ".rtflngv") // .rtflngv is system name to save the file
                                         : Path.ChangeExtension(resultFileInfo.FullName, ".rtf");

                        using (var stream = File.Open(rtfPath, FileMode.Create))
                        {
                            // The file was just created with FileMode.Create, so writing starts at
                            // the beginning.
                            stream.Position = 0;

                            rtbSource.SelectionChanged -= rtbSource_SelectionChanged;
                            rtbTarget.SelectionChanged -= txtTarget_SelectionChanged;

                            bool hasTransliteration = false;
                            // A transliteration is recognised only as a last paragraph whose last
                            // inline is a Run tagged with TRANSLITERATION_TAG.
                            var lastBlock = rtb.Document.Blocks.LastBlock as Paragraph;
                            if (lastBlock != null)
                            {
                                Run lastInline = lastBlock.Inlines.LastInline as Run;
                                hasTransliteration = lastInline?.Tag?.ToString() == TRANSLITERATION_TAG;
                            }

                            // The transliteration paragraph is removed, the rest is saved, and the
                            // paragraph is added back. Because it was the last block, Add puts it
                            // back at the end where it was.
                            if (hasTransliteration)
                            {
                                // remove transliteration from file
                                rtb.Document.Blocks.Remove(lastBlock);
                                rtb.SelectAll();
                                rtb.Selection.Save(stream, DataFormats.Rtf);
                                rtb.Document.Blocks.Add(lastBlock);
                            }
                            else
                            {
                                rtb.SelectAll();
                                rtb.Selection.Save(stream, DataFormats.Rtf);
                            }

                            // The handlers are attached again before the stream is closed and
                            // before any conversion starts.
                            rtbSource.SelectionChanged += rtbSource_SelectionChanged;
                            rtbTarget.SelectionChanged += txtTarget_SelectionChanged;
                        }
                        if (extension != ".rtf")
                        {
                            // The conversion gets no cancellation token, so it runs until the
                            // service responds. The converted bytes are written to the path the
                            // user chose.
                            var convertResult = await _onlineTranslationService.ConvertDocument(rtfPath, extension, CancellationToken.None);
                            
                            if (convertResult.IsSuccessful)
                            {
                                File.WriteAllBytes(resultFileInfo.FullName, convertResult.Value);
                            }

                            // The temporary RTF file is deleted whether or not the conversion
                            // succeeded. A failed conversion is then shown like any other save
                            // error, and the save returns false.
                            File.Delete(rtfPath);
                            if (!convertResult.IsSuccessful)
                                throw new TranslateException(convertResult.ErrorMessage);
                        }
                    }

                    // The saved output becomes the current file, so later saves and the window
                    // title use its name and folder.
                    _currentFile = resultFileInfo;
                    Title = _currentFile == null
                                ? $"{this.TryFindResource("_loc_mac_cylania")}"
                                : $"{this.TryFindResource("_loc_mac_cylania")} ({_currentFile.Name})";

                    // Clearing the change flag lets ConfirmClosingCurrentFile skip its prompt
                    // until the next edit.
                    _fileHasChanges = false;

                    retval = true;
                    // Only a completed write is recorded with its format. A cancelled dialog is
                    // recorded separately below.
                    _analyticsService?.RecordEvent("Main screen", "Save file", new Dictionary<string, object> { { "format", extension } });
                }
                else
                {
                    _analyticsService?.RecordEvent("Main screen", "Save file - cancel");
                }
            }
            catch (IOException ex)
            {
                // IO errors show only the message. Other errors also show the full exception text.
                Log.Warn(ex.Message, ex);
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _analyticsService?.RecordEvent("Main screen", "Save file", new Dictionary<string, object> { { "error", ex.Message } });
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                _analyticsService?.RecordEvent("Main screen", "Save file", new Dictionary<string, object> { { "error", ex.Message } });
            }

            return retval;
        }

        /// <summary>
        /// Prints the last focused box, or the source box if none was focused. The content is
        /// copied into a new FlowDocument through a XAML round trip, so the page settings below
        /// change the copy and not the on-screen document.
        /// </summary>
        private void PrintText()
        {
            try
            {
                var rtb = _lastFocusedTextBox ?? rtbSource;
                var flowDocument = new FlowDocument();
                using (MemoryStream stream = new MemoryStream())
                {
                    TextRange range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
                    range.Save(stream, DataFormats.Xaml);
                    stream.Position = 0;

                    TextRange textRange = new TextRange(flowDocument.ContentStart, flowDocument.ContentEnd);
                    textRange.Load(stream, DataFormats.Xaml);
                    stream.Close();
                }
                // The in-memory XPS package is registered in PackageStore under this fixed URI.
                // Any package left under it by an earlier print is removed first, so the add can
                // succeed.
                var uriString = "memorystream://print.xps";

                using (var outStream = new MemoryStream())
                {
                    var container = Package.Open(outStream, FileMode.Create, FileAccess.ReadWrite);

                    var uri = new Uri(uriString);
                    if (PackageStore.GetPackage(uri) != null)
                        PackageStore.RemovePackage(uri);

                    PackageStore.AddPackage(uri, container);
                    var document = new System.Windows.Xps.Packaging.XpsDocument(container) { Uri = uri };

                    XpsDocumentWriter writer;
                    DocumentPaginator paginator;
                    FixedDocumentSequence fixedDocumentSequence;
                    using (var xpsDoc = document)
                    {
                        writer = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                        paginator = ((IDocumentPaginatorSource)flowDocument).DocumentPaginator;
                        // The page size comes from the paginator's default. The column width is
                        // the page width minus the gap and both paddings. For example, a page 816
                        // wide with padding 25 gives 766, so each page holds a single column.
                        flowDocument.PageHeight = paginator.PageSize.Height;
                        flowDocument.PageWidth = paginator.PageSize.Width;
                        flowDocument.PagePadding = new Thickness(25);
                        flowDocument.ColumnGap = 0;
                        flowDocument.ColumnWidth = flowDocument.PageWidth - flowDocument.ColumnGap
                                                   - flowDocument.PagePadding.Left - flowDocument.PagePadding.Right;

                        // Writes the paginated copy into the XPS package. The fixed document
                        // sequence is then read back from the package to show in the preview.
                        writer.Write(paginator);

                        fixedDocumentSequence = xpsDoc.GetFixedDocumentSequence();
                        xpsDoc.Close();
                    }

                    // The preview is modal and centred on this window. Only a result of true is
                    // recorded as a print. False and null both count as a cancel.
                    var previewWindow = new PrintPreviewWindow(fixedDocumentSequence) { Owner = this };
                    previewWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    var res = previewWindow.ShowDialog();

                    if (res == true)
                    {
                        _analyticsService?.RecordEvent("Main screen", "Print file");
                    }
                    else
                    {
                        _analyticsService?.RecordEvent("Main screen", "Print file - cancel");
                    }
                    outStream.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures in copying, packaging or the preview are logged, recorded and shown.
                // Nothing is rethrown.
                Log.Warn(ex.Message, ex);
                _analyticsService?.RecordEvent("Main screen", "Print error", new Dictionary<String, Object> { { "error", ex.Message } });
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}",
                        Application.Current.TryFindResource("msgErrorContent"), ex.Message,
                        Application.Current.TryFindResource("msgDetailsContent"), ex),
                    string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a mailto URI with the escaped subject and body through the shell. There is no
        /// await, so the returned task is already complete. Failures are only logged.
        /// </summary>
        public async Task ShareText(string title, string content)
        {
            try
            {
                // EscapeDataString percent-encodes spaces, line breaks and reserved characters.
                // For example, "Hi there" becomes "Hi%20there".
                var url = "mailto:?subject=" + Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(content);
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs on a background thread that copies the caller's culture and UI culture. The
        /// returned task completes when the thread body ends.
        /// </summary>
        public Task ReadLicenseInfo()
        {
            var tcs = new TaskCompletionSource<object>();
            var thread = new Thread(async () =>
            {
                try
                {
                    Log?.Info("MainWindow ReadLicenseInfo started");
                    Log?.Info("MainWindow ReadLicenseInfo finished");
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message, ex);
                    _analyticsService?.RecordException(ex);
                }
                finally
                {
                    // The task is completed in finally, so it finishes on success and on a logged
                    // failure alike. Its result is always null.
                    tcs.TrySetResult(null);
                }
            }) {IsBackground = true, Name = "DoAsync Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture};
            thread.Start();
            return tcs.Task;
        }

        /// <summary>
        /// Fetches the localized language list off the UI thread, then applies the changes through
        /// Dispatcher.Invoke. The voice flag and button states are always refreshed. With
        /// onlyParams true, the method stops there. Otherwise it merges new languages into all
        /// three lists and removes the ones the service no longer returns.
        /// </summary>
        private void UpdateLangsAsync(bool onlyParams = false)
        {
            // Nothing is fetched before the language lists exist.
            if (_allLanguages == null)
                return;

            DoAsync(() =>
                    {
                        var langlist = _onlineTranslationService?.GetLocalizedLanguages();
                        // A null list, from a missing service or an empty reply, leaves everything
                        // unchanged.
                        if (langlist != null)
                        {
                            Dispatcher.Invoke(() =>
                                              {
                                                  var sourceLang = langlist.FirstOrDefault(l => l.Code == SourceLanguage?.Code);
                                                  var targetLang = langlist.FirstOrDefault(l => l.Code == TargetLanguage?.Code);
                                                  // Only the CanProduceVoiceOnline flag is copied onto
                                                  // the selected language object. The buttons are then
                                                  // re-enabled from the capability properties.
                                                  if (sourceLang != null)
                                                  {
                                                      SourceLanguage.CanProduceVoiceOnline = sourceLang.CanProduceVoiceOnline;
                                                      btnSpeakSource.IsEnabled = CanSpeakSource;
                                                      btnRecognizeSpeech.IsEnabled = btnAudioFile.IsEnabled = CanRecognizeSpeech;
                                                      btnPhoto.IsEnabled = CanRecognizeImage;
                                                      btnOpenSite.IsEnabled = CanTranslateWeb;
                                                      btnDocument.IsEnabled = CanTranslateDocument;
                                                  }
                                                  if (targetLang != null)
                                                  {
                                                      TargetLanguage.CanProduceVoiceOnline = targetLang.CanProduceVoiceOnline;
                                                      btnSpeakTarget.IsEnabled = CanSpeakTarget;
                                                  }

                                                  if (onlyParams)
                                                      return;

                                                  // The recent entries sit ahead of the full list.
                                                  // _allLanguages also has one more leading entry that
                                                  // _targetLanguages lacks, which is why the insert
                                                  // offsets below differ by one.
                                                  var recentGroupCount = _allLanguages
                                                                                             .Where(l => l.GroupName == RECENT_GROUP_NAME)
                                                                                             .Count();

                                                  foreach (var lang in langlist)
                                                  {
                                                      // Existing entries are matched by code and kept as
                                                      // they are. Only codes that are new to _languages
                                                      // are inserted.
                                                      var copy = _languages.FirstOrDefault(l => l.Code == lang.Code);
                                                      if (copy == null)
                                                      {
                                                          lang.GroupName = string.Format("{0}", Application.Current.TryFindResource("_loc_language_all_languages"));
                                                          var newIndex = langlist.IndexOf(lang);
                                                          // Inserts at the new language's position in the
                                                          // service list, offset per list. For example, with 3
                                                          // recents and the language at service index 10, it
                                                          // goes to _languages[10], _allLanguages[14] and
                                                          // _targetLanguages[13]. Positions past the end are
                                                          // appended instead.
                                                          if (newIndex < _languages.Count)
                                                          {
                                                              _languages.Insert(newIndex, lang);
                                                              _allLanguages.Insert(newIndex + recentGroupCount + 1, lang);
                                                              _targetLanguages.Insert(newIndex + recentGroupCount, lang);
                                                          }
                                                          else
                                                          {
                                                              _languages.Add(lang);
                                                              _allLanguages.Add(lang);
                                                              _targetLanguages.Add(lang);
                                                          }
                                                      }
                                                  }
                                                  // Removes every language whose code the service no
                                                  // longer returns from all three lists. The i-- makes
                                                  // sure the item that shifts into slot i is checked
                                                  // too.
                                                  for (int i = 0; i < _languages.Count; i++)
                                                  {
                                                      var oldlang = langlist.FirstOrDefault(l => l.Code == _languages[i].Code);
                                                      if (oldlang == null)
                                                      {
                                                          var lang = _languages[i];
                                                          _languages.Remove(lang);
                                                          _targetLanguages.Remove(lang);
                                                          _allLanguages.Remove(lang);
                                                          i--;
                                                      }
                                                  }
                                              });
                        }
                    });
        }

        /// <summary>
        /// Restores the window size, position, state, column widths and panel visibility from the
        /// JSON written by SaveLayout. Without that file, the window is capped to the current
        /// screen.
        /// </summary>
        public void LoadLayout()
        {
            try
            {
                if (File.Exists(SettingsHelper.LAYOUT_PATH))
                {
                    var sLayout = File.ReadAllText(SettingsHelper.LAYOUT_PATH);

                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    var resultLayout = serializer.Deserialize<Layout>(sLayout);
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Width = resultLayout.Width;
                    Height = resultLayout.Height;
                    Top = resultLayout.Top;
                    Left = resultLayout.Left;
                    WindowState = resultLayout.WindowState;
                    translateColumn.Width = new GridLength(resultLayout.TranslateWidth, GridUnitType.Star);
                    // The stored sizes are assigned before the dock handlers below run.
                    _sideWidth = resultLayout.SideWidth;
                    _headerSize = resultLayout.HeaderHeight;
                    _footerSize = resultLayout.FooterHeight;
                    // For each visible panel, the button is checked and its handler is then called
                    // directly, with a null event argument.
                    dockStateControl.rightButton.IsChecked = resultLayout.IsSideVisible;
                    if (resultLayout.IsSideVisible)
                        dockStateControl_SidebarChecked(dockStateControl.rightButton, null);

                    dockStateControl.leftButton.IsChecked = resultLayout.IsHeaderVisible;
                    if (resultLayout.IsHeaderVisible)
                        dockStateControl_HeaderChecked(dockStateControl.leftButton, null);

                    dockStateControl.centerButton.IsChecked = resultLayout.IsFooterVisible;
                    if (resultLayout.IsFooterVisible)
                        dockStateControl_FooterChecked(dockStateControl.centerButton, null);
                    AnalyticsInfo.Instance.interface_alighment = resultLayout.IsVertical ? "vertical" : "horizontal";
                    viewStateControl.leftRadioButton.IsChecked = resultLayout.IsVertical;
                    if (resultLayout.IsHistoryChecked)
                        btnHistory_Click(btnHistory, null);
                    if (resultLayout.IsBookmarksChecked)
                        btnBookmarks_Click(btnBookmarks, null);
                    if (resultLayout.IsDictionaryChecked)
                        btnDictionary_Click(btnDictionary, null);

                    UpdateLayout();
                }
                else
                {
                    // The screen containing the window's top-left corner is used. Each dimension
                    // is capped at 80% of that screen's working area, so a working area 1920 wide
                    // allows at most 1536.
                    var currentScreen = Screen.FromPoint(new Point((int)Left, (int)Top));
                    Width = Math.Min(currentScreen.WorkingArea.Width * 0.8, Width);
                    Height = Math.Min(currentScreen.WorkingArea.Height * 0.8, Height);
                }
            }
            catch (Exception ex)
            {
                // Unreadable JSON or a failing handler is only logged. Any settings applied before
                // the failure stay in effect.
                Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the current layout as JSON, to be read back by LoadLayout. WindowState comes from
        /// _lastVisibleState rather than the live state. Any failure, including an unset IsChecked,
        /// is logged and leaves the previous file in place.
        /// </summary>
        public void SaveLayout()
        {
            try
            {
                var layout = new Layout
                                 {
                                     Width = Width,
                                     Height = Height,
                                     Top = Top,
                                     Left = Left,
                                     WindowState = _lastVisibleState,
                                     IsVertical = viewStateControl.leftRadioButton.IsChecked.Value,
                                     IsHeaderVisible = dockStateControl.leftButton.IsChecked.Value,
                                     IsFooterVisible = dockStateControl.centerButton.IsChecked.Value,
                                     IsSideVisible = dockStateControl.rightButton.IsChecked.Value,
                                     IsHistoryChecked = btnHistory.IsChecked.Value,
                                     IsBookmarksChecked = btnBookmarks.IsChecked.Value,
                                     IsDictionaryChecked = btnDictionary.IsChecked.Value,
                                     TranslateWidth = translateColumn.Width.Value,               
                                 };

                // A visible panel's size is read from the grid. A vertical layout uses columns for
                // the header and footer, a horizontal one uses rows. A hidden panel keeps its
                // remembered size.
                layout.SideWidth = layout.IsSideVisible ? sideColumn.Width.Value : _sideWidth;
                layout.HeaderHeight = layout.IsHeaderVisible ? layout.IsVertical ? firstColumn.Width.Value : firstRow.Height.Value : _headerSize;
                layout.FooterHeight = layout.IsFooterVisible ? layout.IsVertical ? secondColumn.Width.Value : secondRow.Height.Value : _footerSize;

                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var sResult = serializer.Serialize(layout);

                File.WriteAllText(SettingsHelper.LAYOUT_PATH, sResult);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Shows a history item: it restores the language pair, then the source and target texts,
        /// and then syncs the two boxes. A null item is ignored.
        /// </summary>
        private void RenderHistoryItem(HistoryItem selectedItem)
        {
            if (selectedItem != null)
            {
                if (Languages != null)
                {
                    // FirstOrDefault leaves a language null when the history code is not in the
                    // list. As in a swap, the item's languages do not start a translation of the
                    // text still shown; the item's texts follow.
                    _isSwaping = true;
                    SourceLanguage = Languages.FirstOrDefault(l => l.Code == selectedItem.SourceLanguageCode);
                    TargetLanguage = Languages.FirstOrDefault(l => l.Code == selectedItem.TargetLanguageCode);
                    _isSwaping = false;
                }

                SourceText = selectedItem.SourceText;
                // Records the shown text's length, for example 5 for "hello" and 0 for null or
                // empty.
                _previousLength = string.IsNullOrEmpty(SourceText) ? 0 : SourceText.Length;
                TargetText = selectedItem.TargetText;
                // Runs only after both texts are set, so both boxes hold the item's content when
                // they are synced.
                SyncronizeRichTextboxes();
            }
        }

        #endregion
    }
}
