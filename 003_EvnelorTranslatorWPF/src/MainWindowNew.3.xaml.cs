/*
 * Runs the main window's history, bookmarks and dictionary side panels, a periodic background
 * refresh of the remote limits config, and the translate request flow. Panel buttons act as a
 * hand-made radio group that shows one of three panels, while list, key and context-menu handlers
 * pass the selected HistoryItem on to RemoveHistoryItem, RemoveBookmark, ToggleBookmark or
 * RenderHistoryItem. Translate picks the online or offline service, checks limits against
 * _backensterConfig, and runs the request on a worker thread through DoAsyncWithWaiter, which
 * locks the screen and resets the busy flags when it ends. It then writes the result to the target
 * box and history. RefreshBackensterConfig fills _backensterConfig on a DoAsync background thread
 * and re-arms an hourly DispatcherTimer that calls it again.
 */
using Gma.System.MouseKeyHook;
using Microsoft.Win32;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection.Emit;
using System.Timers;
using System.Windows.Input;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Documents;
using Evnelor.Translator.WPF.ViewModels;
using static Evnelor.Translator.Services.Logger;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        #region HISTORY / BOOKMARKS

        /// <summary>
        /// Records analytics and renders whichever item is now selected, so selecting a row with
        /// the mouse or the keyboard loads it into the source and target boxes.
        /// </summary>
        private void historyListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Analytics fire only when one item replaces another. The first selection in an empty
            // selection, and a cleared selection, are not recorded, although both are still
            // rendered below.
            if (e.AddedItems.Count > 0 && e.RemovedItems.Count > 0)
            {
                // The item's text is cut to at most 1024 characters. For example, a 3000-character
                // item sends its first 1024, and a 40-character item is sent whole.
                _analyticsService?.RecordEvent(
                    "Main screen",
                    "History panel - Element Selected",
                    new Dictionary<string, object>
                    {
                        ["original_text"] = e.AddedItems[0].ToString().Substring(0, Math.Min(e.AddedItems[0].ToString().Length, 1024))
                    });
            }

            // When the event did not come from a ListBox, or the selection was cleared, item is
            // null and RenderHistoryItem is called with null.
            var lb = e.Source as ListBox;
            var item = lb?.SelectedItem as HistoryItem;
            RenderHistoryItem(item);
        }

        /// <summary>
        /// The three panel buttons share one pattern: each click checks its own button, unchecks
        /// the other two, shows its panel and collapses the other two. Only one panel is visible
        /// after any of them runs.
        /// </summary>
        private void btnHistory_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                "History panel");

            // The checked state is set outright rather than trusted from the click, so clicking
            // the button of the panel already open leaves it checked.
            btnHistory.IsChecked = true;
            btnBookmarks.IsChecked = btnDictionary.IsChecked = false;

            historyGrid.Visibility = Visibility.Visible;
            bookmarksGrid.Visibility = dictionaryControl.Visibility = Visibility.Collapsed;
        }

        private void btnBookmarks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                "Bookmarks panel");

            btnBookmarks.IsChecked = true;
            btnHistory.IsChecked = btnDictionary.IsChecked = false;

            bookmarksGrid.Visibility = Visibility.Visible;
            historyGrid.Visibility = dictionaryControl.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches to the dictionary panel. Code can call it with null event args to change the
        /// panel without starting a lookup; only a call with real args runs UpdateDictionary.
        /// </summary>
        private void btnDictionary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                " Dictionary panel");

            btnDictionary.IsChecked = true;
            btnHistory.IsChecked = btnBookmarks.IsChecked = false;

            dictionaryControl.Visibility = Visibility.Visible;
            historyGrid.Visibility = bookmarksGrid.Visibility = Visibility.Collapsed;

            if (e != null)
            {
                UpdateDictionary();
            }
        }

        /// <summary>
        /// Handles the close image on a bookmarks row, whose DataContext is that row's HistoryItem.
        /// It passes the item to RemoveHistoryItem with the same true flag as the history row's
        /// close image, while the Delete key on the bookmarks list goes to RemoveBookmark instead.
        /// </summary>
        private void deleteBookmark_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                "Bookmarks panel - Remove item",
                new Dictionary<string, object>()
                {
                    { "method", "close" }
                });

            // The event source must be an Image, because its DataContext is read without a null
            // check.
            var image = e.Source as Image;
            var item = image.DataContext as HistoryItem;

            RemoveHistoryItem(item, true);
        }

        /// <summary>
        /// Handles the close image on a history row. It removes that row's item through
        /// RemoveHistoryItem with the flag set to true, as the Delete key does.
        /// </summary>
        private void deleteHistoryItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                "History panel - Clear item",
                new Dictionary<string, object>()
                {
                    { "method", "close" }
                });

            var image = e.Source as Image;
            var item = image.DataContext as HistoryItem;

            RemoveHistoryItem(item, true);
        }

        /// <summary>
        /// One handler serves both lists, and the sender decides the path. Delete on the history
        /// list removes the selected item through RemoveHistoryItem, while Delete on the bookmarks
        /// list goes through RemoveBookmark. In both cases a null selection is passed on as is, and
        /// any other key does nothing.
        /// </summary>
        private void historyListBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                if (sender == historyListBox)
                {
                    _analyticsService?.RecordEvent(
                        "Main screen",
                        "History panel - Clear item",
                        new Dictionary<string, object>()
                        {
                            { "method", "delete" }
                        });

                    RemoveHistoryItem(historyListBox.SelectedItem as HistoryItem, true);
                }
                else if (sender == bookmarksListBox)
                {
                    _analyticsService?.RecordEvent(
                        "Main screen",
                        "Bookmarks panel - Remove item",
                        new Dictionary<string, object>()
                        {
                            { "method", "delete" }
                        });

                    RemoveBookmark(bookmarksListBox.SelectedItem as HistoryItem);
                }
            }
        }

        /// <summary>
        /// Covers a click on the row that is already selected, which raises no SelectionChanged.
        /// The item is rendered again only if any of its four fields (both language codes, source
        /// text or target text) differs from what the window shows now. A click on the item already
        /// on screen therefore leaves the boxes alone.
        /// </summary>
        private void historyListBox_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var lb = sender as ListBox;
            var item = lb?.SelectedItem as HistoryItem;

            if (item != null && (item.SourceLanguageCode != SourceLanguage?.Code || item.TargetLanguageCode != TargetLanguage?.Code || item.SourceText != SourceText || item.TargetText != TargetText))
            {
                RenderHistoryItem(item);
            }
        }

        /// <summary>
        /// Setting Handled in ContextMenuOpening stops the menu from opening, so no menu appears
        /// while the list is unbound or empty.
        /// </summary>
        private void historyMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (historyListBox == null || historyListBox.ItemsSource == null || historyListBox.Items == null || historyListBox.Items.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var item = historyListBox.SelectedItem as HistoryItem;

            if (item == null)
            {
                // With no item selected, only list-wide entries stay visible, such as clear all.
                historyDeleteItem.Visibility = historyAddToBookmarks.Visibility = historyRemoveFromBookmarks.Visibility = historySeparator.Visibility = Visibility.Collapsed;
            }
            else
            {
                historyDeleteItem.Visibility = Visibility.Visible;
                historySeparator.Visibility = Visibility.Visible;
                // Exactly one of add and remove is shown, based on the item's IsFavourite flag, so
                // the entry's label always matches the way ToggleBookmark will flip it.
                historyAddToBookmarks.Visibility = item.IsFavourite ? Visibility.Collapsed : Visibility.Visible;
                historyRemoveFromBookmarks.Visibility = item.IsFavourite ? Visibility.Visible : Visibility.Collapsed;
                historySyncBookmarks.Visibility = IsSyncBookmarks ? Visibility.Visible : Visibility.Collapsed;

            }
        }

        /// <summary>
        /// Adding and removing both go through ToggleBookmark. The context menu shows only the
        /// entry that matches the item's current state, so the toggle moves in the labelled
        /// direction.
        /// </summary>
        private void historyAddToBookmarks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                $"History panel - Add Bookmarks",
                new Dictionary<string, object>()
                {
                    { "method", "context" }
                });

            var item = historyListBox.SelectedItem as HistoryItem;
            if (item != null)
            {
                ToggleBookmark(item);
            }
        }

        private void historyRemoveFromBookmarks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                $"History panel - Remove Bookmarks",
                new Dictionary<string, object>()
                {
                    { "method", "context" }
                });

            var item = historyListBox.SelectedItem as HistoryItem;
            if (item != null)
            {
                ToggleBookmark(item);
            }
        }

        /// <summary>
        /// Removes the selected item with the second argument false, whereas the close image and
        /// the Delete key pass true.
        /// </summary>
        private void historyDeleteItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                "History panel - Clear item",
                new Dictionary<string, object>()
                {
                    { "method", "context" }
                });

            var item = historyListBox.SelectedItem as HistoryItem;
            if (item != null)
            {
                RemoveHistoryItem(item, false);
            }
        }

        /// <summary>
        /// This is an async void handler, so every failure is caught here and shown, because
        /// nothing upstream can observe it.
        /// </summary>
        private async void historyDeleteAllItems_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                _analyticsService?.RecordEvent(
                    "Main screen",
                    "History panel - Clear all items",
                    new Dictionary<string, object>()
                    {
                        { "method", "context" }
                    });

                // Thanks to short-circuiting, a null or empty history shows no dialog and does
                // nothing. Only an OK answer starts the removal.
                if (_historyItems != null && _historyItems.Count > 0 && System.Windows.MessageBox.Show(
                    this,
                        $"{Application.Current.TryFindResource("msgDeleteAllItemsConfirm")}",
                        $"{Application.Current.TryFindResource("msgConfirmationTitle")}", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    // Each item is removed from storage and from both lists, and its favourite
                    // deleted online when the service exists, one await at a time. If any call
                    // throws, the loop stops, the lists keep the items not yet removed, and the
                    // error is shown.
                    foreach (var item in _historyItems.ToList())
                    {
                        // The loop walks a copy made by ToList, because these removals change
                        // _historyItems while the loop runs. Storage is updated before the lists,
                        // so a throw from storage leaves that item in both lists.
                        _storageService.RemoveHistoryItem(item);
                        _historyItems.Remove(item);
                        _bookmarks.Remove(item);
                        if (_onlineTranslationService != null)
                            await _onlineTranslationService.DeleteFavourite(item.FavouriteId);
                    }
                    // Once every item has been handled, both lists are emptied and both empty-list
                    // prompts are shown.
                    _bookmarks.Clear();
                    txtBookmarksPrompt.Visibility = Visibility.Visible;
                    _historyItems.Clear();
                    txtHistoryPrompt.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Suppresses the menu for an unbound or empty list, as the history menu does. The sync
        /// entry follows IsSyncBookmarks whether or not an item is selected.
        /// </summary>
        private void bookmarksMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (bookmarksListBox == null || bookmarksListBox.ItemsSource == null || bookmarksListBox.Items == null || bookmarksListBox.Items.Count == 0)
            {
                e.Handled = true;
                return;
            }

            var item = bookmarksListBox.SelectedItem as HistoryItem;

            if (item == null)
            {
                bookmarksRemoveFromBookmarks.Visibility = bookmarksSeparator.Visibility = Visibility.Collapsed;
            }
            else
            {
                bookmarksRemoveFromBookmarks.Visibility = Visibility.Visible;
                bookmarksSeparator.Visibility = Visibility.Visible;
            }
            bookmarksSyncBookmarks.Visibility = IsSyncBookmarks ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unbookmarks the selected item through ToggleBookmark, the same path the history menu
        /// uses. Nothing happens when no item is selected.
        /// </summary>
        private void bookmarksRemoveFromBookmarks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                "Main screen",
                $"Bookmarks panel - Remove item",
                new Dictionary<string, object>()
                {
                    { "method", "context" }
                });

            var item = bookmarksListBox.SelectedItem as HistoryItem;
            if (item != null)
            {
                ToggleBookmark(item);
            }
        }

        /// <summary>
        /// An async void handler like the history clear-all, with its failures caught and shown
        /// here.
        /// </summary>
        private async void bookmarksDeleteAllItems_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                _analyticsService?.RecordEvent(
                    "Main screen",
                    "Bookmarks panel - Remove all items",
                    new Dictionary<string, object>()
                    {
                        { "method", "context" }
                    });

                if (_bookmarks != null && _bookmarks.Count > 0 && System.Windows.MessageBox.Show(
                   this,
                        $"{Application.Current.TryFindResource("msgDeleteAllItemsConfirm")}",
                        $"{Application.Current.TryFindResource("msgConfirmationTitle")}", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                {
                    // Bookmarks are unmarked and kept in history, not deleted. The same failure
                    // rule applies: a throw stops the loop, _bookmarks keeps the items not yet
                    // unmarked, and the error is shown.
                    foreach (var item in _bookmarks.ToList())
                    {
                        // IsFavourite is cleared before UpdateHistoryItem, so storage saves the
                        // item as no longer bookmarked. The item also remains in history.
                        item.IsFavourite = false;
                        _storageService.UpdateHistoryItem(item);
                        _bookmarks.Remove(item);
                        if (_onlineTranslationService != null)
                            await _onlineTranslationService.DeleteFavourite(item.FavouriteId);
                    }
                    // After the loop, the list is emptied and its empty prompt is shown.
                    _bookmarks.Clear();
                    txtBookmarksPrompt.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                System.Windows.MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The prompt's context menu opens only while bookmark sync is on, and it is suppressed
        /// otherwise.
        /// </summary>
        private void txtHistoryPrompt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = !IsSyncBookmarks;
        }

        private void miSyncBookmarks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent(
                    "Main screen",
                    "Bookmarks panel - Sync Bookmarks",
                    new Dictionary<string, object>()
                    {
                        { "method", "context" }
                    });

            SyncBookmarks();
        }

        #endregion

        #region --- BACKENSTER ---

        /// <summary>
        /// Fires hourly on the UI dispatcher and starts another refresh.
        /// </summary>
        private void backensterTimer_Tick(object sender, EventArgs e)
        {
            RefreshBackensterConfig();
        }

        private void RefreshBackensterConfig()
        {
            // This flag stops refreshes from overlapping. It is cleared when the action ends, also
            // when it throws; DoAsync then logs the exception.
            if (!_isRefreshingBackenster)
            {
                _isRefreshingBackenster = true;
                DoAsync(() =>
                {
                    try
                    {
                        // Both calls run on the DoAsync thread. A null response or a null config
                        // leaves the previous values in place.
                        var response = _activationService.GetBackensterConfig();
                        var config = response?.Config;

                        if (config != null)
                        {
                            // The response and its config are swapped together under
                            // _backensterLock, so readers that take the lock see a matching pair.
                            lock (_backensterLock)
                            {
                                _backensterResponse = response;
                                _backensterConfig = config;
                            }
                        }

                        // The timer is created on the first run whether or not a config came back.
                        // It uses a one-hour interval and is bound to the window's dispatcher, so
                        // its ticks run on the UI thread.
                        if (_backensterTimer == null)
                        {
                            _backensterTimer = new System.Windows.Threading.DispatcherTimer(new TimeSpan(1, 0, 0),
                                System.Windows.Threading.DispatcherPriority.Normal, backensterTimer_Tick, this.Dispatcher);
                        }
                        // Stop then Start restarts the countdown, so the next tick comes one hour
                        // after this refresh, not one hour after the previous tick.
                        _backensterTimer.Stop();
                        _backensterTimer.Start();
                    }
                    finally
                    {
                        _isRefreshingBackenster = false;
                    }
                });
            }
        }

        #endregion

        #region --- TRANSLATION ---

        /// <summary>
        /// Returns the service's response, or null when the flow stops early (offline auto-detect,
        /// a declined purchase, or a limits error). Errors raised by the service are returned in
        /// error rather than thrown. Anything thrown elsewhere is logged, reported through
        /// ReportTranslationResult and recorded, and whatever response exists by then is returned.
        /// </summary>
        private async Task<TranslateResponse> Translate(TranslateContext translateContext)
        {
            TranslateResponse translateResponse = null;
            try
            {
                ClearSyncs(false);
                // A missing or unparsable setting leaves keepFormatting false, because TryParse
                // sets its out value to false when it fails.
                if (Boolean.TryParse(SettingsHelper.GetSetting("keepFormatting"), out var keepFormatting)
                    && keepFormatting)
                {
                    ClearPartsOfSpeech(rtbSource, miHighlightPartsOfSpeechSource);
                }

                var sourceText = translateContext.OriginalText;
                var sourceCode = translateContext.LanguageFrom;
                var targetCode = translateContext.LanguageTo;
                // The translation is offline when there is no online service or the server check
                // fails. That check runs on the calling thread before anything is awaited.
                var isOfflineTranslate = _onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable();
                var fullVersion = await _settingsService.GetIsPaidVersion();

                // Offline translation needs an explicit source language. A blank code, meaning
                // auto-detect, stops the context and shows a notice.
                if (isOfflineTranslate && string.IsNullOrWhiteSpace(sourceCode))
                {
                    translateContext.Stop();

                    System.Windows.MessageBox.Show(Application.Current.MainWindow,
                            $"{Application.Current.TryFindResource("_loc_offline_translate_auto_language_error")}",
                            $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                    return null;
                }
                // Offline translation needs the paid version. The user is offered the purchase,
                // and the flow goes on only if that returns true.
                if (isOfflineTranslate && !fullVersion)
                {
                    fullVersion = await TranslateHelper.PurchaseFullVersion1(false, false);
                    if (!fullVersion)
                    {
                        return null;
                    }
                }

                Exception error = null;
                // Limits are checked only for online requests. A non-null result ends the method
                // with null before any service call.
                if (!isOfflineTranslate)
                {
                      error = await TranslateHelper.CheckLimits(_backensterConfig, sourceText, sourceCode, targetCode, fullVersion);
                }
                if (error != null)
                {
                    return null;
                }

                var translationService =
                    (!isOfflineTranslate
                    ? (ITranslationService)_onlineTranslationService
                    : (ITranslationService)_offlineTranslationService);

                // Each source block is cloned, and the runs of the clones are collected in
                // document order together with their texts, so texts[i] belongs to runs[i]. The
                // translated strings are later written into those runs, and the cloned blocks
                // replace the target document, which keeps the source formatting.
                var runs = new List<Run>();
                var texts = new List<string>();
                var resultBlocks = new List<Block>();
                foreach (Block block in rtbSource.Document.Blocks)
                {
                    var newBlock = block.Clone();
                    resultBlocks.Add(newBlock);
                    var tempRuns = newBlock.GetElementsOfType<Run>().ToArray();
                    runs.AddRange(tempRuns);
                    texts.AddRange(tempRuns.Select(r => r.Text));
                }

                // The request runs on a pool thread. Error dialogs are shown by the helper only
                // for online requests, while offline failures get their own messages further down.
                error = await DoAsyncWithWaiter(() =>
                {
                    if (keepFormatting)
                    {
                        // The request limit is 1000 characters when there is no config. With a
                        // config, paid users get CharacterCountRequestLimitPaid and free users get
                        // CharacterCountRequestLimitFree.
                        const int defaultRequestLimit = 1000;
                        var requestLimit = defaultRequestLimit;
                        if (_backensterConfig != null)
                        {
                            requestLimit = fullVersion ? _backensterConfig.CharacterCountRequestLimitPaid : _backensterConfig.CharacterCountRequestLimitFree;
                        }

                        translateResponse = translationService.TranslateArray(texts.ToArray(), sourceCode, targetCode, requestLimit, CancellationToken.None, 20, MAX_AGENT_TEXT_LENGTH);
                    }
                    else
                    {
                        // Without formatting, the whole OriginalText is sent in one call.
                        translateResponse = translationService.Translate(sourceText, sourceCode, targetCode);
                    }
                    return Task.CompletedTask;
                }, !isOfflineTranslate, new MainWindowProgressData { IsSourceBusy = true, IsTargetBusy = true });


                if (translateResponse != null)
                {
                    // A blank source code with a detected From language means auto-detect worked,
                    // which is recorded as its own event.
                    if (string.IsNullOrWhiteSpace(sourceCode) && !string.IsNullOrWhiteSpace(translateResponse.From))
                    {
                        _analyticsService?.RecordEvent(
                            "Main screen",
                            "Detect language");
                    }

                    translateResponse.IsOffline = isOfflineTranslate;
                    // To is overwritten with the requested target code.
                    translateResponse.To = targetCode;
                }

                // Offline errors are reported here. A missing language file offers to open the
                // offline settings tab, any other TranslateException shows only its message, and
                // any other exception also shows its full details.
                if (error != null && isOfflineTranslate)
                {
                    translateContext.Stop();
                    var transEx = error as TranslateException;
                    if (transEx != null)
                    {
                        if (transEx.Error == TranslateError.DownloadLanguageFile)
                        {
                            var result = MessageBox.Show($"{Application.Current.TryFindResource("msgOfflineTranslateWarning")}",
                                                            $"{Application.Current.TryFindResource("msgWarningTitle")}",
                                                            MessageBoxButton.YesNo, MessageBoxImage.Warning);
                            if (result == MessageBoxResult.Yes)
                            {
                                SettingsWindow.ShowSettingsWindow(SettingsTabs.Offline);
                            }
                        }
                        else
                        {
                            MessageBox.Show($"{Application.Current.TryFindResource("msgErrorContent")} {error.Message}",
                                            $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                                            MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                        $"{Application.Current.TryFindResource("msgErrorContent")} {error.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {error}",
                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // Success needs no error and a non-blank TranslatedText. Otherwise the target box
                // is emptied.
                var translatedText = translateResponse?.TranslatedText;
                if (error == null
                    && !String.IsNullOrWhiteSpace(translatedText))
                {
                    if (keepFormatting)
                    {
                        var translatedArray = translateResponse.TranslatedArray?.Cast<string>()?.ToArray();
                        var textsCount = translateResponse.TranslatedArray?.Length ?? 0;

                        // Only indexes present in both arrays are written, each with a space
                        // appended. For example, 3 runs and 5 translations write all 3 runs, while
                        // 5 runs and 3 translations leave the last 2 runs with their source text.
                        for (var i = 0; i < textsCount; i++)
                        {
                            if (runs.Count > i)
                            {
                                runs[i].Text = translatedArray[i] + " ";
                            }
                        }

                        // rtbTarget carries the "isRefreshed" tag while its document is rebuilt,
                        // and the tag is set to null afterwards. AddTransliteration marks the box
                        // the same way around its own insert.
                        rtbTarget.Tag = "isRefreshed";

                        rtbTarget.Document.Blocks.Clear();
                        rtbTarget.Document.Blocks.AddRange(resultBlocks);
                        // The history entry takes the window's SourceText, not the context's
                        // OriginalText.
                        AddHistoryItem(SourceText, translateResponse?.TranslatedText, translateResponse.From, translateResponse.Transliteration);
                        AddTransliteration(translateResponse.Transliteration);

                        rtbTarget.Tag = null;
                    }
                    else
                    {
                        AddHistoryItem(SourceText, translateResponse?.TranslatedText, translateResponse.From, translateResponse.Transliteration);
                        AddTransliteration(translateResponse.Transliteration);
                    }

                    // The response and the current config go on for further processing only after
                    // history and transliteration are done.
                    await TranslateHelper.ProcessTranslateResponse(translateResponse, _backensterConfig);
                }
                else
                {
                    TargetText = String.Empty;
                }

                // The context gets the translated text, which is null on failure, and is reported
                // along with the error, which is null on success. When bookmark sync is on, sync
                // runs after every translation attempt that reaches this point.
                translateContext.TranslatedText = translateResponse?.TranslatedText;
                ReportTranslationResult(translateContext, error);

                if (IsSyncBookmarks)
                {
                    SyncBookmarks();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
                ReportTranslationResult(translateContext, ex);
                _analyticsService?.RecordException(ex);
            }

            return translateResponse;
        }

        /// <summary>
        /// Looks a word up only while the dictionary panel is checked. When SourceText is
        /// non-blank, its first word replaces the argument, so dictionaryWord is used only when the
        /// box is blank.
        /// </summary>
        public void UpdateDictionary(string dictionaryWord = null)
        {
            if (btnDictionary.IsChecked.Value)
            {
                if (!String.IsNullOrWhiteSpace(SourceText))
                {
                    // For "hello world", ind is 5, and Substring(0, 6) gives "hello " which trims
                    // to "hello". Text with no space, tab or newline, or text that starts with
                    // one, so that ind is 0, is used whole.
                    var ind = SourceText.IndexOfAny(new[] { ' ', '\t', '\n' });
                    dictionaryWord = ind > 0 ? SourceText.Substring(0, ind + 1).Trim() : SourceText;
                }

                if (!String.IsNullOrWhiteSpace(dictionaryWord))
                    this.dictionaryControl.GetDictionaryAndMeanings(dictionaryWord, SourceLanguage, TargetLanguage);
                else
                {
                    // With no word to look up, the panel's own search still gets the window's
                    // languages.
                    this.dictionaryControl.SourceLanguage = SourceLanguage;
                    this.dictionaryControl.TargetLanguage = TargetLanguage;
                }
            }
        }

        #endregion

        #region --- HELPERS ---

        /// <summary>
        /// Runs the action on a new background thread instead of the pool. The thread carries the
        /// caller's culture and UI culture, so resource lookups and formatting match the caller.
        /// Being a background thread, it does not keep the process alive. An exception is logged
        /// and swallowed, so the caller gets no signal of failure.
        /// </summary>
        public static void DoAsync(System.Action action)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message, ex);
                }
            })
            {
                IsBackground = true,
                Name = "DoAsync Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            }.Start();
        }

        /// <summary>
        /// The callback always runs on the worker thread, inside finally, so any UI work in it must
        /// go through the dispatcher. When the function throws, the callback receives default(T),
        /// for example null for a reference type or 0 for an int.
        /// </summary>
        public static void DoAsync<T>(Func<T> function, Action<T> callback)
        {
            new Thread(() =>
            {
                T result = default(T);
                try
                {
                    result = function();
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message, ex);
                }
                finally
                {
                    if (callback != null)
                    {
                        callback(result);
                    }
                }
            })
            {
                IsBackground = true,
                Name = "DoAsync Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
            }.Start();
        }

        /// <summary>
        /// Locks the screen and sets the busy flags from progressData, which must not be null, then
        /// awaits the action on the pool. The Func&lt;Task&gt; overload of Task.Run unwraps the
        /// inner task, so its exception is caught here. The finally block resets every flag, the
        /// cancellation token and the progress text, and re-enables the screen even on failure. The
        /// method returns the exception or null. With handleError, it also shows a dialog, giving
        /// TranslateException and StorageException only their message and any other exception its
        /// full details.
        /// </summary>
        public async Task<Exception> DoAsyncWithWaiter(Func<Task> action, bool handleError                                            , MainWindowProgressData progressData)
        {
            Exception error = null;

            try
            {

                this.Dispatcher.Invoke(() =>
                {
                    ViewModel.IsMainScreenEnabled = false;
                    ViewModel.IsFileTranslationInProgress = progressData.IsFileTranslationInProgress;
                    ViewModel.IsSourceTextBusy = progressData.IsSourceBusy;
                    ViewModel.IsTargetTextBusy = progressData.IsTargetBusy;
                    ViewModel.IsStorageBusy = progressData.IsStorageBusy;
                    ViewModel.IsImageTranslationBusy = progressData.IsImageTranslationBusy;
                });
                await Task.Run(action);
            }
            catch (Exception ex)
            {
                error = ex;
                Log.Warn(ex.Message, ex);
            }
            finally
            {
                this.Dispatcher.Invoke(() =>
                {
                    ViewModel.IsFileTranslationInProgress = false;
                    ViewModel.IsSourceTextBusy = false;
                    ViewModel.IsTargetTextBusy = false;
                    ViewModel.IsStorageBusy = false;
                    ViewModel.IsImageTranslationBusy = false;
                    ViewModel.TranslationCancellationToken = null;
                    ViewModel.FileTranslationProgressText = null;
                    ViewModel.IsMainScreenEnabled = true;
                });
            }

            if (error != null && handleError)
            {
                var message = (error is TranslateException || error is StorageException)
                    ? $"{Application.Current.TryFindResource("msgErrorContent")} {error.Message}"
                    : $"{Application.Current.TryFindResource("msgErrorContent")} {error.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {error}";

                this.Dispatcher.Invoke(() =>
                    MessageBox.Show(message,
                        $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                        MessageBoxButton.OK, MessageBoxImage.Error));
            }

            return error;
        }

        /// <summary>
        /// Appends the transliteration as a new paragraph below the translation: a line break
        /// followed by a dark gray run tagged TRANSLITERATION_TAG. It does this only when the text
        /// is non-blank and the showTransliteration setting parses to true, so a missing or
        /// unparsable setting adds nothing.
        /// </summary>
        private void AddTransliteration(string transliteration)
        {
            if (!string.IsNullOrWhiteSpace(transliteration)
                && Boolean.TryParse(SettingsHelper.GetSetting("showTransliteration"), out var showTransliteration)
                && showTransliteration)
            {
                rtbTarget.Tag = "isRefreshed";
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(
                    new Run(transliteration ?? "")
                    {
                        Foreground = Brushes.DarkGray,
                        Tag = TRANSLITERATION_TAG
                    });
                rtbTarget.Document.Blocks.Add(paragraph);

                rtbTarget.Tag = null;
            }
        }

        #endregion
    }

}
