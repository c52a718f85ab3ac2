/*
 * Gates paid features, opens website translation and copies server favourites into local history
 * and bookmarks for the main window. Both CheckFullVersion methods read the paid flag from the
 * settings service; when it is false, one asks the user first and the other goes straight to the
 * purchase flow. LangLabelClick combines that flag, CheckFullVersion2 and a server check before it
 * opens the site dialog. SyncBookmarks merges favourites into the shared _historyItems and
 * _bookmarks collections and into storage, then selects the last item it touched in both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using static Evnelor.Translator.Services.Logger;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        /// <summary>
        /// Shows the upgrade prompt only when the program is not paid. A paid program returns true
        /// at once with no prompt.
        /// </summary>
        private async Task<bool> CheckFullVersion2()
        {
            var isFullVersion = await _settingsService.GetIsPaidVersion();
            if (!isFullVersion)
            {
                _analyticsService?.RecordEvent("Main screen", "Need Purchase popup");
                var msgRes4 = System.Windows.MessageBox.Show(this, $"{System.Windows.Application.Current.TryFindResource("upgradeConfirmation")}", $"{System.Windows.Application.Current.TryFindResource("msgConfirmationTitle")}", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                // The user's choice is recorded before it is acted on, so a Cancel is logged even
                // though nothing further happens.
                _analyticsService?.RecordEvent("Main screen", msgRes4 == MessageBoxResult.OK ? "Main screen: Need Purchase popup - Upgrade" : "Main screen: Need Purchase popup - Cancel");

                var msgRes5 = msgRes4 == MessageBoxResult.OK;
                if (msgRes5)
                {
                    // On OK the result of the purchase flow becomes the result of the check, so
                    // the caller goes on only if that flow reports success.
                    return await TranslateHelper.PurchaseFullVersion1(linkClick: false, needDemo: false);
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same check with no confirmation box. When the program is not paid it opens the purchase
        /// flow with needDemo set and returns false whatever that flow returns.
        /// </summary>
        private async Task<bool> CheckFullVersion()
        {            
            var isFullVersion = await _settingsService.GetIsPaidVersion();           
            if (!isFullVersion)
            {
                await TranslateHelper.PurchaseFullVersion1(linkClick: false, needDemo: true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Being async void, this handler lets nothing escape; failures inside the paid branch are
        /// caught and logged as warnings.
        /// </summary>
        private async void LangLabelClick(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Web button", new Dictionary<string, object> { { "language_from", SourceLanguage?.Name }, { "language_to", TargetLanguage?.Name } });
            var isFullVersion = await _settingsService.GetIsPaidVersion();
            // Only a paid program opens the site dialog. CheckFullVersion2 then reads the setting a
            // second time.
            if (isFullVersion)
            {
                try
                {
                    if (await CheckFullVersion2())
                    {
                        // With no server the dialog is not shown and a localized no-internet
                        // warning appears instead.
                        if (_onlineTranslationService.CheckServerAvailable())
                        {
                            var dlg = new OpenSiteDialog();
                            dlg.Owner = this;
                            var res = dlg.ShowDialog();

                            // ShowDialog returns a nullable bool, and only an explicit true loads
                            // the entered address; closing or cancelling counts as a close event.
                            if (res.HasValue && res.Value)
                            {
                                await RefreshSite(dlg.Address);
                            }
                            else
                            {
                                _analyticsService?.RecordEvent("Main screen", "Web translator - Click Close");
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(this, $"{System.Windows.Application.Current.TryFindResource("_loc_alert_no_internet")}", $"{System.Windows.Application.Current.TryFindResource("msgWarningTitle")}", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message, ex);
                }
            }
            else
            {
                // The resource is read with as string, so a missing or non-string resource passes
                // null as the title.
                await ShowUpgradeDialog(System.Windows.Application.Current.TryFindResource("_loc_alert_title_website_translation_not_available") as string);
            }
        }
        /// <summary>
        /// Async void, so callers cannot await it; any exception, even midway through the loop, is
        /// logged and the items handled before it stay applied.
        /// </summary>
        public async void SyncBookmarks()
        {
            try
            {
                HistoryItem prevHistoryItem = null;
                var favs = await _onlineTranslationService.GetFavourites(1000, 0);
                // Stops quietly when the response, its data or the array is null or empty.
                if (favs?.Data?.Favorites != null && favs?.Data?.Favorites.Length > 0)
                {
                    foreach(var fav in favs.Data.Favorites)
                    {
                        // Skips entries with a blank language or text or a non-positive id, since
                        // such an entry cannot be matched or stored.
                        if (fav != null && !string.IsNullOrWhiteSpace(fav.LanguageFrom) && !string.IsNullOrWhiteSpace(fav.LanguageTo) && !string.IsNullOrWhiteSpace(fav.TextFrom) && !string.IsNullOrWhiteSpace(fav.TextTo) && fav.Id > 0)
                        {
                            // Texts are compared after trimming and language codes exactly, so a
                            // favourite differing only by surrounding spaces reuses the existing
                            // history item.
                            var his = _historyItems.FirstOrDefault(h=>h.SourceText.Trim() == fav.TextFrom.Trim() && h.TargetText.Trim() == fav.TextTo.Trim() && h.SourceLanguageCode == fav.LanguageFrom && h.TargetLanguageCode == fav.LanguageTo);

                            if(his == null)
                            {
                                his = new HistoryItem() { SourceText = fav.TextFrom, TargetText = fav.TextTo, SourceLanguageCode = fav.LanguageFrom, TargetLanguageCode = fav.LanguageTo,IsFavourite = true };
                                // The code is looked up first as a full Code, then as a
                                // TwoLetterCode; if neither matches, the language stays null.
                                his.SourceLanguage = _languages.FirstOrDefault(l => l.Code == fav.LanguageFrom) ?? _languages.FirstOrDefault(l => l.TwoLetterCode == fav.LanguageFrom);
                                his.TargetLanguage = _languages.FirstOrDefault(l => l.Code == fav.LanguageTo) ?? _languages.FirstOrDefault(l => l.TwoLetterCode == fav.LanguageTo);

                                _storageService.AddHistoryItem(his);
                                // A new item goes to the top of both lists and into storage.
                                _bookmarks.Insert(0, his);
                                _historyItems.Insert(0, his);
                                prevHistoryItem = his;
                            }
                            else
                            {
                                // An existing item that is not yet a favourite is already in
                                // history, so it is only added to bookmarks; one that already is a
                                // favourite is left alone apart from the id check below.
                                if (his.IsFavourite == false)
                                {
                                    his.IsFavourite = true;
                                    _bookmarks.Insert(0, his);
                                    _storageService.UpdateHistoryItem(his);
                                    prevHistoryItem = his;
                                }
                            }

                            // The favourite id is stored with the item, so removing it later
                            // deletes the right favourite.
                            if (his.FavouriteId != fav.Id)
                            {
                                his.FavouriteId = fav.Id;
                                _storageService.UpdateHistoryItem(his);
                            }
                        }
                    }
                }
                // Because every touched item is inserted at index 0, prevHistoryItem is the one
                // now at the top; with nothing added or marked, the selection and prompts stay as
                // they were.
                if(prevHistoryItem != null)
                {
                    // The empty-list prompts are hidden because both lists now hold at least one
                    // item.
                    txtHistoryPrompt.Visibility = txtBookmarksPrompt.Visibility = System.Windows.Visibility.Collapsed;
                    historyListBox.SelectedItem = bookmarksListBox.SelectedItem = prevHistoryItem as object;
                    
                    historyListBox.ScrollIntoView(prevHistoryItem);
                    bookmarksListBox.ScrollIntoView(prevHistoryItem);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }
    }
}
