/*
 * Handles the main translator window's button, menu, layout and language-selection events. Most
 * handlers first record an analytics event through the optional analytics service, then act on
 * shared window state: the languages and texts, the current file and image, saved panel sizes and
 * the last engine name. Translation runs from the Translate button through TranslateCurrentItem,
 * which picks site, image or text mode by which grid is visible. Text mode goes down to
 * TranslateAndShowEngine, whose stored engine link and name are later read by the engine-click and
 * suggestion handlers. Layout handlers move the two text borders and resize star-sized rows and
 * columns, saving sizes so a hidden pane returns at its former size.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Speech.Synthesis;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using Evnelor.Translator.Common;
    using static Evnelor.Translator.Services.Logger;
    using Evnelor.Translator.Services.Misc;
    using Path = System.IO.Path;

    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        #region  Events

        private async void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Open file button");

            // The service counts as offline when it is absent or its server check fails. The same
            // flag picks the narrower filter and is passed on to OpenDocument.
            var isOffline = _onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable();
            // The online filter adds .html, .doc, .xls, .xlsx, .odt and .ods to the document list;
            // both filters offer the same three image formats.
            var filter = isOffline ? "Document Files (*.docx;*.pdf;*.rtf;*.txt)|*.docx;*.pdf;*.rtf;*.txt|Image Files (*.bmp, *.jpg, *.png)|*.bmp;*.jpg;*.png" : "Document Files (*.docx;*.pdf;*.rtf;*.txt;*.html)|*.docx;*.pdf;*.rtf;*.txt;*.doc;*.xls;*.xlsx;*.odt;*.ods;*.html|Image Files (*.bmp, *.jpg, *.png)|*.bmp;*.jpg;*.png";
            var fileName = await OpenFile(filter);

            // A blank name, or a path that does not exist, is treated as a cancelled dialog.
            if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
            {
                var extension = Path.GetExtension(fileName);
                _analyticsService?.RecordEvent("Main screen", "Open file", new Dictionary<string, object>() { { "format", extension } });

                // The extension is matched in lower case, so "Photo.PNG" goes to OpenImage; any
                // extension outside the listed cases falls to OpenDocument.
                switch (extension.ToLowerInvariant())
                {
                    case ".bmp":
                    case ".jpg":
                    case ".png":
                        // The image path is kept so TranslateCurrentItem can reopen the same image
                        // when Translate is pressed in image mode.
                        _currentImageFileName = fileName;
                        OpenImage(fileName);
                        break;
                    case ".wav":
                    case ".mp3":
                        await OpenAudio(fileName, true);
                        break;
                    default:
                        await OpenDocument(fileName, isOffline);
                        break;
                }
            }
            else
            {
                _analyticsService?.RecordEvent("Main screen", "Open file - cancel");
            }
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Save file button");
            await SaveCurrentFile();
        }
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Print file");
            PrintText();
        }

        private void btnSwap_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Reverse Language", new Dictionary<string, object>() { { "language_from", SourceLanguage?.Name }, { "language_to", TargetLanguage?.Name } });
            // The flag is raised only for the span of the exchange and cleared after
            // OnLanguagePairChanged returns.
            _isSwaping = true;
            var temp = SourceLanguage;
            SourceLanguage = TargetLanguage;
            TargetLanguage = temp;
            // Texts move only when there is a result. With target "Hola" the source becomes "Hola"
            // and the target is emptied; with a blank target the source text stays as it was.
            if (!string.IsNullOrWhiteSpace(TargetText))
            {
                SourceText = TargetText;
                TargetText = String.Empty;
            }
            OnLanguagePairChanged();
            _isSwaping = false;
        }

        private async void btnTranslate_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Translate button", new Dictionary<string, object>()
            {
                ["language_from"] = SourceLanguage?.Name,
                ["language_to"] = TargetLanguage?.Name,
                ["original_text"] = SourceText,
                ["translated_text"] = TargetText,
            });
            await TranslateCurrentItem();
        }

        /// <summary>
        /// Chooses the work by which panel is visible, checking the site panel first, then the
        /// image panel, and otherwise translating the text.
        /// </summary>
        private async Task TranslateCurrentItem()
        {
            try
            {
                if (siteGrid.Visibility == Visibility.Visible)
                {
                    var address = txtSite.Text?.Trim();
                    await RefreshSite(address);
                }
                else if (imageGrid.Visibility == Visibility.Visible)
                {
                    // In image mode, translating means reopening the stored image rather than
                    // making a separate translation call.
                    OpenImage(_currentImageFileName);
                }
                else
                {
                    await TranslateAndShowEngine();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception.Message, exception);
                // The error is logged and then rethrown, so the caller still receives it.
                throw;
            }
        }

        private async Task TranslateAndShowEngine()
        {
            // Nothing is sent unless both languages are set and the source has non-blank text.
            if (SourceLanguage == null) return;
            if (TargetLanguage == null) return;
            if (string.IsNullOrWhiteSpace(SourceText)) return;

            var translateContext = new TranslateContext()
            {
                LanguageFrom = SourceLanguage.Code,
                LanguageTo = TargetLanguage.Code,
                OriginalText = SourceText,
            };

            try
            {
                // The engine badge is hidden before each request, so a failed, empty or offline
                // result leaves no badge from the previous translation.
                translateResultGrid.Visibility = Visibility.Collapsed;
                var translateResponse = await Translate(translateContext);
                // TargetText is checked after the await, so the badge appears only when the
                // translation left text in the target box.
                if (translateResponse != null && !string.IsNullOrWhiteSpace(TargetText))
                {
                    // The badge needs an online response and a configuration with ShowTranslateBy
                    // on; a null configuration keeps it hidden.
                    if (!translateResponse.IsOffline && _backensterConfig != null && _backensterConfig.ShowTranslateBy)
                    {
                        translateResultGrid.Visibility = Visibility.Visible;
                        // The image and the text share the engine link in Tag, which
                        // engineImage_MouseLeftButtonDown opens on click.
                        engineImage.Tag = engineText.Tag = translateResponse.TranslatorLink;
                        // The trimmed engine name is kept for the suggestion window. A null
                        // Translator gives null, which falls to the default case.
                        _translationEngine = (translateResponse?.Translator)?.Trim();
                        // Matching is exact and case-sensitive after trimming. A name padded with
                        // spaces still matches, but one with different letter case falls to the
                        // default case, which hides both image and text.
                        switch (_translationEngine)
                        {
                            case "Google":
                                engineText.Visibility = Visibility.Collapsed;
                                engineImage.Visibility = Visibility.Visible;
                                engineImage.Source = _imageSourceConverter.ConvertFrom("pack://application:,,,/Translator.WPF;component/Resources/2018/google.png") as ImageSource;
                                break;
                            case "Microsoft":
                                engineText.Visibility = Visibility.Collapsed;
                                engineImage.Visibility = Visibility.Visible;
                                engineImage.Source = _imageSourceConverter.ConvertFrom("pack://application:,,,/Translator.WPF;component/Resources/2018/microsoft.png") as ImageSource;
                                break;
                            case "Yandex":
                                engineImage.Visibility = Visibility.Collapsed;
                                engineText.Visibility = Visibility.Visible;
                                break;
                            default:
                                engineImage.Visibility = engineText.Visibility = Visibility.Collapsed;
                                break;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Warn(exc.Message, exc);
                // After a warning log, the failure is reported and shown in an error box with the
                // message and the full exception details.
                ReportTranslationResult(translateContext, exc);
                MessageBox.Show(string.Format("{0} {1}\n{2} {3}", Application.Current.TryFindResource("msgErrorContent"), exc.Message, Application.Current.TryFindResource("msgDetailsContent"), exc), string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The context is disposed on every path, including a failed translation.
                translateContext.Dispose();
            }
        }

        /// <summary>
        /// Switches to side-by-side panes. The row sizes are copied into the columns so the
        /// source-to-target proportion survives the switch.
        /// </summary>
        private void viewStateControl_VerticalChecked(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "View Vertical", new Dictionary<string, object>() { { "interface", "vertical" } });
            firstColumn.Width = firstRow.Height;
            secondColumn.Width = secondRow.Height;
            // Each border spans both rows in one column, and the target moves to row 0, column 1,
            // beside the source.
            Grid.SetRowSpan(sourceBorder, 2);
            Grid.SetColumnSpan(sourceBorder, 1);

            Grid.SetRowSpan(targetBorder, 2);
            Grid.SetColumnSpan(targetBorder, 1);
            Grid.SetRow(targetBorder, 0);
            Grid.SetColumn(targetBorder, 1);

            verticalSplitter.Visibility = Visibility.Visible;
            horizontalSplitter.Visibility = Visibility.Collapsed;

            AnalyticsInfo.Instance.interface_alighment = "vertical";
        }

        /// <summary>
        /// The reverse of the vertical layout: column sizes are copied back into the rows, and each
        /// border spans both columns, with the target below in row 1.
        /// </summary>
        private void viewStateControl_HorizontalChecked(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", " View Horizontal", new Dictionary<string, object>() { { "interface", "horizontal" } });
            firstRow.Height = firstColumn.Width;
            secondRow.Height = secondColumn.Width;

            Grid.SetRowSpan(sourceBorder, 1);
            Grid.SetColumnSpan(sourceBorder, 2);

            Grid.SetRowSpan(targetBorder, 1);
            Grid.SetColumnSpan(targetBorder, 2);
            Grid.SetRow(targetBorder, 1);
            Grid.SetColumn(targetBorder, 0);

            verticalSplitter.Visibility = Visibility.Collapsed;
            horizontalSplitter.Visibility = Visibility.Visible;

            AnalyticsInfo.Instance.interface_alighment = "horizontal";
        }

        private void textZoomControl_LeftClick(object sender, RoutedEventArgs e)
        {
            // Every block in both boxes grows by one step, so the two sides stay at matching zoom.
            foreach (Block block in rtbTarget.Document.Blocks)
                ChangeFontSize(block, 1);
            foreach (Block block in rtbSource.Document.Blocks)
                ChangeFontSize(block, 1);
            var selection = new TextRange(rtbSource.Selection.Start, rtbSource.Selection.End);
            // GetPropertyValue returns UnsetValue when the selection holds mixed sizes, and the
            // size box is then left unchanged. Otherwise 12.5 shows as "12.5" and 14 as "14".
            var value = selection.GetPropertyValue(TextElement.FontSizeProperty);
            if (value != null && !value.Equals(DependencyProperty.UnsetValue))
                fontSizeControl.Text = $"{value:0.##}";
            _analyticsService?.RecordEvent("Main screen", "Zoom Plus", new Dictionary<string, object>() { { "font_size", value?.ToString() } });
        }

        private void textZoomControl_RightClick(object sender, RoutedEventArgs e)
        {
            // Works like the zoom-in handler, but every block in both boxes shrinks by one step.
            foreach (Block block in rtbTarget.Document.Blocks)
                ChangeFontSize(block, -1);
            foreach (Block block in rtbSource.Document.Blocks)
                ChangeFontSize(block, -1);
            var selection = new TextRange(rtbSource.Selection.Start, rtbSource.Selection.End);
            var value = selection.GetPropertyValue(TextElement.FontSizeProperty);
            if (value != null && !value.Equals(DependencyProperty.UnsetValue))
                fontSizeControl.Text = $"{value:0.##}";
            _analyticsService?.RecordEvent("Main screen", "Zoom Minus", new Dictionary<string, object>() { { "font_size", value?.ToString() } });
        }


        /// <summary>
        /// Shows or hides the source pane by setting both the first row and the first column, so it
        /// works in either layout.
        /// </summary>
        private void dockStateControl_HeaderChecked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            // A null IsChecked counts as unchecked.
            var isChecked = toggle.IsChecked.HasValue && toggle.IsChecked.Value;

            _analyticsService?.RecordEvent("Main screen", "Panel Language from", new Dictionary<string, object>() { { "panel_language_from", isChecked ? "on" : "off" } });

            // Hiding the header while the center button is off turns the center button on.
            if (!isChecked && !dockStateControl.centerButton.IsChecked.Value)
            {
                dockStateControl.centerButton.IsChecked = true;
            }

            // Before hiding, the current star size is saved from the row when the right radio
            // button is checked, and from the column otherwise. Re-checking restores it: a 2* pane
            // becomes 0* and later 2* again.
            if (!isChecked)
                _headerSize = viewStateControl.rightRadioButton.IsChecked.Value ? firstRow.Height.Value : firstColumn.Width.Value;

            firstRow.Height = firstColumn.Width = isChecked
                ? new GridLength(_headerSize, GridUnitType.Star)
                : new GridLength(0, GridUnitType.Star);

            AnalyticsInfo.Instance.panel_language_from = isChecked;
        }

        /// <summary>
        /// Mirror of the header handler for the target pane, using the second row and column, and
        /// the left button instead of the center one.
        /// </summary>
        private void dockStateControl_FooterChecked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            var isChecked = toggle.IsChecked.HasValue && toggle.IsChecked.Value;

            _analyticsService?.RecordEvent("Main screen", "Panel Language to", new Dictionary<string, object>() { { "panel_language_to", isChecked ? "on" : "off" } });

            if (!isChecked && !dockStateControl.leftButton.IsChecked.Value)
            {
                dockStateControl.leftButton.IsChecked = true;
            }

            if (!isChecked)
                _footerSize = viewStateControl.rightRadioButton.IsChecked.Value ? secondRow.Height.Value : secondColumn.Width.Value;

            secondRow.Height = secondColumn.Width = isChecked
                ? new GridLength(_footerSize, GridUnitType.Star)
                : new GridLength(0, GridUnitType.Star);

            AnalyticsInfo.Instance.panel_language_to = isChecked;
        }

        private void dockStateControl_SidebarChecked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            var isChecked = toggle.IsChecked.HasValue && toggle.IsChecked.Value;

            _analyticsService?.RecordEvent("Main screen", "Panel right", new Dictionary<string, object>() { { "panel_language_right", isChecked ? "on" : "off" } });

            // MinWidth drops to 0 before the width goes to 0, since a 350 minimum would keep the
            // column 350 wide; showing the pane enforces 350 again.
            sideColumn.MinWidth = isChecked ? 350 : 0;
            // The width is saved only when hiding, so showing restores the last visible star
            // width.
            if (!isChecked)
                _sideWidth = sideColumn.Width.Value;
            sideColumn.Width = isChecked
                 ? new GridLength(_sideWidth, GridUnitType.Star)
                 : new GridLength(0, GridUnitType.Star);

            AnalyticsInfo.Instance.panel_left = isChecked;
        }


        private async void btnPurchases_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Purchase button");
            await TranslateHelper.PurchaseFullVersion1(true, true);
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Settings button");
            SettingsWindow.ShowSettingsWindow(SettingsTabs.General);
        }

        private async void sourceLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Calls from another thread are re-posted to the UI dispatcher at idle priority with
            // the same arguments and handled there.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.BeginInvoke(new Action<object, SelectionChangedEventArgs>(sourceLanguage_SelectionChanged), System.Windows.Threading.DispatcherPriority.ApplicationIdle, sender, e);
            }
            else
            {
                if (e.AddedItems.Count > 0)
                {
                    var previousLanguage = SourceLanguage;
                    SourceLanguage = e.AddedItems[0] as Language;

                    // Languages refresh only on a real code change. The first selection, made
                    // while no language was set, does not call UpdateLangsAsync, and its task is
                    // not awaited.
                    if (previousLanguage != null && previousLanguage.Code != SourceLanguage?.Code)
                    {
                        UpdateLangsAsync(true);
                    }
                }
            }
        }

        private async void targetLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.BeginInvoke(new Action<object, SelectionChangedEventArgs>(targetLanguage_SelectionChanged), System.Windows.Threading.DispatcherPriority.ApplicationIdle, sender, e);
            }
            else
            {
                // The TargetLanguage setter's own SelectedItem assignment comes back here and is
                // skipped, so a swap keeps the texts it moves.
                if (e.AddedItems.Count > 0 && e.AddedItems[0] != TargetLanguage)
                {
                    var previousLanguage = TargetLanguage;
                    // The previous result is cleared before the new target language is set.
                    TargetText = string.Empty;
                    TargetLanguage = e.AddedItems[0] as Language;

                    if (previousLanguage != null && previousLanguage.Code != TargetLanguage?.Code)
                    {
                        UpdateLangsAsync(true);
                    }
                }
            }
        }

        private void btnMoreApps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _analyticsService?.RecordEvent("Main screen", "Click More apps button");
                // With no configuration the address is null and Process.Start fails. Like any
                // other start failure, it is only logged as a warning.
                var url = _backensterConfig?.MoreAppsURL;
                Process.Start(url);
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Opens the update address from the configuration the same way as the more-apps button,
        /// logging failures as warnings.
        /// </summary>
        private void RequestUpdate()
        {
            try
            {
                _analyticsService?.RecordEvent("Main screen", "Request Update Button - Click");
                var url = _backensterConfig?.UpdateURL;
                Process.Start(url);
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        private void btnCopyText_Click(object sender, RoutedEventArgs e)
        {
            rtbTarget.Focus();
            rtbTarget.SelectAll();
            // The source copy button copies SourceText. Any other sender copies TargetText, with
            // null copied as an empty string.
            var temp = e.Source != btnCopySourceText ? (TargetText ?? "") : SourceText;
            Clipboard.SetText(temp);
            // The paste button's enabled state is recomputed from CanBePaste now that the
            // clipboard has changed.
            btnPaste.IsEnabled = CanBePaste;
            // The whole target text stays selected until this idle-priority action runs; after a
            // 100 ms pause it collapses the selection to its start.
            Dispatcher.Invoke(new Action(() =>
                    {
                        System.Threading.Thread.Sleep(100);
                        rtbTarget.Selection.Select(rtbTarget.Selection.Start, rtbTarget.Selection.Start);
                    }),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            _analyticsService?.RecordEvent("Main screen", "Click Copy");
        }

        private async void btnPaste_Click(object sender, RoutedEventArgs e)
        {
            var text = Clipboard.GetText();
            // Empty clipboard text skips both the paste and the translation; the analytics event
            // is recorded either way.
            if (!String.IsNullOrEmpty(text))
            {
                // RichTextBox.Paste inserts at the source box's caret, replacing any selection,
                // and the new text is translated straight away.
                rtbSource.Paste();
                await TranslateAndShowEngine();
            }
            _analyticsService?.RecordEvent("Main screen", "Click Paste");
        }

        private async void btnClearSource_Click(object sender, RoutedEventArgs e)
        {
            // Speech in progress is cancelled before the confirmation, whatever the user answers.
            if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
                SpeakHelper.Instance.SpeakAsyncCancelAll();

            // Only after confirmation are the file, title, change flag, both texts and engine
            // badge reset.
            if (await ConfirmClosingCurrentFile())
            {
                _currentFile = null;
                Title = string.Format("{0}", TryFindResource("_loc_mac_cylania"));
                _fileHasChanges = false;
                SourceText = TargetText = string.Empty;
                translateResultGrid.Visibility = Visibility.Collapsed;
            }

            _analyticsService?.RecordEvent("Main screen", "Clear Cell (Translate from)");
        }

        private void btnBookmark_Click(object sender, RoutedEventArgs e)
        {
            var item = AddHistoryItem();
            // The analytics label is chosen before ToggleBookmark runs, so clicking an item that
            // is already a favourite records a removal.
            _analyticsService?.RecordEvent("Main screen", item.IsFavourite ? " Remove Bookmarks" : " Add Bookmarks");
            ToggleBookmark(item);
        }

        private async void btnShare_Click(object sender, RoutedEventArgs e)
        {
            var title = $"{Application.Current.TryFindResource("_loc_mac_cylania")}";
            // The shared content is the source text and the result, each under its resource label,
            // separated by a blank line.
            var content = $"{Application.Current.TryFindResource("txtSourceText")} \n{SourceText} \n\n{Application.Current.TryFindResource("txtResult")} \n{TargetText}";
            await ShareText(title, content);
            _analyticsService?.RecordEvent("Main screen", "Click Share button");
        }

        private void engineImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var image = sender as FrameworkElement;
            // Tag holds the engine link set by TranslateAndShowEngine. A blank link opens nothing,
            // but the click is still recorded.
            var url = image?.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(url))
            {
                Process.Start(url);
            }

            _analyticsService?.RecordEvent("gui", "click", "Engine");
        }

        private void SuggestTranslation_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens a non-modal window owned by this one. It receives the current language codes,
            // both texts and the engine name kept from the last badge update.
            var suggestWindow = new SuggestWindow(SourceLanguage?.Code, TargetLanguage?.Code, SourceText, TargetText, _translationEngine)
            {
                Owner = this
            };
            suggestWindow.Show();

            _analyticsService?.RecordEvent("gui", "click", "SuggestTranslation");
        }

        private void rtbSource_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The part-of-speech item and its separator appear only when _posLangs holds the
            // source language's two-letter code; a null list hides them.
            separatorPartsOfSpeechSource.Visibility = miHighlightPartsOfSpeechSource.Visibility =
                _posLangs != null && _posLangs.Contains(SourceLanguage?.TwoLetterCode) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void rtbTarget_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Same check as for the source menu, made against the target language's two-letter
            // code.
            separatorPartsOfSpeechTarget.Visibility = miHighlightPartsOfSpeechTarget.Visibility =
               _posLangs != null && _posLangs.Contains(TargetLanguage?.TwoLetterCode) ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void miHighlightPartsOfSpeechSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu is closed, collapsed and invalidated first. The highlighting is then
                // queued at ApplicationIdle priority, so it runs after pending layout and
                // rendering work.
                var contextMenu = rtbSourceContextMenu;
                contextMenu.IsOpen = false;
                contextMenu.Visibility = Visibility.Collapsed;
                contextMenu.InvalidateArrange();
                contextMenu.InvalidateMeasure();
                contextMenu.InvalidateVisual();

                await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    // Existing marks are cleared before the current source text is highlighted for
                    // the source language's two-letter code. The menu is made visible again
                    // afterwards.
                    ClearPartsOfSpeech(rtbSource, miHighlightPartsOfSpeechSource);
                    HighlightPartsOfSpeech(sender as MenuItem, rtbSource, SourceText, SourceLanguage?.TwoLetterCode);
                    _analyticsService?.RecordEvent("gui", "click", "HighlightPartsOfSpeech");
                    contextMenu.Visibility = Visibility.Visible;
                }));
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Removes the part-of-speech marks from the source box; failures are logged as warnings.
        /// </summary>
        private void miClearPartsOfSpeechSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearPartsOfSpeech(rtbSource, miHighlightPartsOfSpeechSource);
                _analyticsService?.RecordEvent("gui", "click", "ClearPartsOfSpeech");
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Follows the same flow as the source version, except that the menu is made visible again
        /// before the marks are cleared and redrawn.
        /// </summary>
        private async void miHighlightPartsOfSpeechTarget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var contextMenu = rtbTargetContextMenu;
                contextMenu.IsOpen = false;
                contextMenu.Visibility = Visibility.Collapsed;
                contextMenu.InvalidateArrange();
                contextMenu.InvalidateMeasure();
                contextMenu.InvalidateVisual();
                await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    contextMenu.Visibility = Visibility.Visible;
                    ClearPartsOfSpeech(rtbTarget, miHighlightPartsOfSpeechTarget);
                    HighlightPartsOfSpeech(sender as MenuItem, rtbTarget, TargetText, TargetLanguage?.TwoLetterCode);
                    _analyticsService?.RecordEvent("gui", "click", "HighlightPartsOfSpeech");
                }));
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Target counterpart of the source clear handler; failures are logged as warnings.
        /// </summary>
        private void miClearPartsOfSpeechTarget_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearPartsOfSpeech(rtbTarget, miHighlightPartsOfSpeechTarget);
                _analyticsService?.RecordEvent("gui", "click", "ClearPartsOfSpeech");
            }
            catch (Exception exception)
            {
                Log.Warn(exception.Message, exception);
            }
        }

        #endregion
    }
}
