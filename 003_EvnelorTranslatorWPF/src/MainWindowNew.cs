/*
 * Runs the main window's startup when it loads, and defines a helper that times one translation
 * and packs its fields into an analytics dictionary. The Loaded handler records analytics first.
 * Inside a waiter call it then loads history, counts the run, fetches languages (online first,
 * offline as fallback), resolves history language codes, reads license info and fetches news and
 * version data. When that returns no error, it fills the language pickers with recent languages on
 * top and binds history and bookmarks. The optional features, intro, pro offer, update and news
 * prompts, tray icon, bookmark sync and updater follow in that order. Any exception stops the
 * remaining steps and is logged, and Topmost is cleared in every case.
 */
using System;
using System.Linq;

namespace Evnelor.Translator.WPF
{
    public partial class MainWindowNew : WindowBase, Evnelor.Translator.Common.IMainWindow
    {
        /// <summary>
        /// Looks up each code by exact match on Code in _languages, so a code with no match leaves
        /// that property null; the Loaded handler repeats the same two lookups inline.
        /// </summary>
        private void AssignHistoryItemLanguages(Evnelor.Translator.Common.HistoryItem h)
        {
            h.SourceLanguage = _languages.FirstOrDefault(l => h.SourceLanguageCode == l.Code);
            h.TargetLanguage = _languages.FirstOrDefault(l => h.TargetLanguageCode == l.Code);
        }

        /// <summary>
        /// The culture "en-US" matches the two-letter code "en" through TwoLetterISOLanguageName,
        /// while the Name comparison covers a culture whose full name equals that code;
        /// SourceLanguage must be set before calling.
        /// </summary>
        private bool IsSourceLanguageRecognizer(System.Speech.Recognition.RecognizerInfo r)
        {
            return r.Culture.TwoLetterISOLanguageName == SourceLanguage.TwoLetterCode || r.Culture.Name == SourceLanguage.TwoLetterCode;
        }

        private async System.Threading.Tasks.Task RunTranslateAndShowEngine()
        {
            await TranslateAndShowEngine();
        }

        /// <summary>
        /// Timing starts when the object is constructed and stops on Stop or Dispose, so wrapping
        /// it in a using block fixes the duration reported afterwards.
        /// </summary>
        class TranslateContext : System.IDisposable
        {

            /// <summary>
            /// Fractional seconds read live, e.g. 1500 ms elapsed gives 1.5; once stopped the value
            /// no longer grows.
            /// </summary>
            private double Duration => Stopwatch.Elapsed.TotalSeconds;

            public string Error { get; set; }

            public string OriginalText { get; set; }

            public string TranslatedText { get; set; }

            public string LanguageFrom { get; set; }

            public string LanguageTo { get; set; }

            private System.Diagnostics.Stopwatch Stopwatch { get; } = System.Diagnostics.Stopwatch.StartNew();

            /// <summary>
            /// The four base keys are always present, even with null values, while error and
            /// translated_text appear only when non-blank, so readers must treat those two as
            /// optional.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, object> ToDictionary()
            {
                var result = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "original_text", OriginalText },
                    { "language_from", LanguageFrom },
                    { "language_to", LanguageTo },
                    { "duration", Duration }
                };

                if (!string.IsNullOrWhiteSpace(Error))
                {
                    result["error"] = Error;
                }

                if (!string.IsNullOrWhiteSpace(TranslatedText))
                {
                    result["translated_text"] = TranslatedText;
                }

                return result;
            }

            public void Stop()
            {
                Stopwatch.Stop();
            }

            /// <summary>
            /// Dispose does nothing but stop the stopwatch, and stopping an already stopped
            /// Stopwatch has no effect, so a repeated Dispose is harmless.
            /// </summary>
            public void Dispose()
            {
                Stop();
            }
        }

        /// <summary>
        /// As an async void event handler it has no caller to catch failures, which is why the
        /// whole body sits in try/catch.
        /// </summary>
        private async void MainWindowNew_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Evnelor.Translator.Services.Logger.Log?.Info("MainWindow start loaded...");

                var isPaid = await this._settingsService.GetIsPaidVersion();
                var userInfo = Evnelor.Translator.Common.GSP.Get<Evnelor.Translator.Common.ISettingsService>()?.GetUserInfo();
                // A user counts as authorized when the stored email is non-blank, and in that case
                // the registration offer setting is switched off.
                var isAuthorized = !string.IsNullOrWhiteSpace(userInfo?.Email);
                if (isAuthorized)
                {
                    SettingsHelper.SetShowRegistrationOffer(false);
                }

                // Analytics info and identity are prepared before the first "Main screen" event is
                // recorded.
                await initAnalyticsInfo();
                await this._analyticsService.UpdateIdentity();
                this._analyticsService?.RecordEvent("Main screen", null, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "payment_state", isPaid ? "paid" : "trial" },
                    { "is_authorized", isAuthorized ? "true" : "false" }
                });

                // These locals are assigned inside the waiter lambda and read after it completes.
                bool showPro = false;
                Evnelor.Translator.Common.NewsResponse newsResponse = null;
                Evnelor.Translator.Common.VersionResponse versionResponse = null;

                // The progress data marks source and target as busy, and storage only when the
                // history or bookmarks grid is visible.
                var loadError = await DoAsyncWithWaiter(() =>
                {
                    var history = this._storageService.LoadHistory();
                    this._countingService.IncrementApplicationRuns();
                    // The offline service is used when the online service yields null or an empty
                    // list.
                    var languages = ((Evnelor.Translator.Common.ITranslationService)this._onlineTranslationService)?.GetLanguages();
                    if (languages == null || languages.Count == 0)
                    {
                        languages = ((Evnelor.Translator.Common.ITranslationService)this._offlineTranslationService)?.GetLanguages();
                    }

                    Evnelor.Translator.Services.Logger.Log?.Info("MainWindow GetLanguages executed");

                    // When both services return null, an empty Languages is used, so the later
                    // loops simply do nothing.
                    this._languages = languages != null ? new Languages(languages) : new Languages();

                    Evnelor.Translator.Services.Logger.Log?.Info("MainWindow LoadHistory executed");

                    history.ForEach(h =>
                    {
                        h.SourceLanguage = this._languages.FirstOrDefault(l => h.SourceLanguageCode == l.Code);
                        h.TargetLanguage = this._languages.FirstOrDefault(l => h.TargetLanguageCode == l.Code);
                    });
                    // History is shown newest first by descending Id; bookmarks are filtered from
                    // that collection, so they share its item instances and order.
                    this._historyItems = new System.Collections.ObjectModel.ObservableCollection<Evnelor.Translator.Common.HistoryItem>(history.OrderByDescending(h => h.Id));
                    this._bookmarks = new System.Collections.ObjectModel.ObservableCollection<Evnelor.Translator.Common.HistoryItem>(this._historyItems.Where(h => h.IsFavourite));

                    // The call blocks until the license read completes before the pro-offer
                    // decision below.
                    this.ReadLicenseInfo().Wait();

                    // The pro offer appears every Nth run: with N = 5 it shows on runs 5, 10, 15.
                    // N = 0 disables it and also avoids a modulo by zero.
                    showPro = this._backensterConfig != null && this._backensterConfig.ShowProVersionAtStartupNumber != 0 &&
                              this._countingService.ApplicationRuns % this._backensterConfig.ShowProVersionAtStartupNumber == 0;

                    newsResponse = this._activationService.GetNews();
                    versionResponse = this._activationService.GetVersionUpdate();

                    this._posLangs = Evnelor.Translator.Common.GSP.Get<Evnelor.Translator.Common.ITaggerService>().GetAvailableLangs();

                    return System.Threading.Tasks.Task.CompletedTask;
                }, true, new MainWindowProgressData { IsSourceBusy = true, IsTargetBusy = true, IsStorageBusy = this.historyGrid.Visibility == System.Windows.Visibility.Visible || this.bookmarksGrid.Visibility == System.Windows.Visibility.Visible });

                // When loading failed, all language and list binding is skipped, but the settings,
                // prompts and tray steps below still run.
                if (loadError == null)
                {
                    // Default en
                    var defaultSourceLanguage =
                        Languages.FirstOrDefault(l => l.Code == "en_GB") ??
                        Languages.FirstOrDefault(l => l.TwoLetterCode == "en") ??
                        Languages.FirstOrDefault();

                    // The target defaults to the first language with two-letter code "de", else
                    // the first in the list, just as the source falls back from en_GB to any
                    // English to the first language.
                    var defaultTargetLanguage = Languages.FirstOrDefault(l => l.TwoLetterCode == "de") ?? Languages.FirstOrDefault();

                    // The group header is the localized resource text, a space and the language
                    // count; if the resource is missing, interpolation yields only the space and
                    // the number.
                    string languageAllGroupName = $"{System.Windows.Application.Current.TryFindResource("_loc_language_all_languages")} {this._languages.Count}";
                    foreach (var language in _languages)
                    {
                        language.GroupName = languageAllGroupName;
                    }

                    this._autoDetectLanguage.GroupName = languageAllGroupName;

                    // The source list gets the auto-detect entry at index 0, while the target list
                    // is a copy without it, since a target cannot be auto-detected.
                    this._allLanguages = new Languages(_languages);
                    this._allLanguages.Insert(0, this._autoDetectLanguage);
                    this._targetLanguages = new Languages(_languages);

                    // Get recent languages
                    var recentLanguages = this._storageService.GetRecentLanguages(this._languages) as System.Collections.Generic.List<Evnelor.Translator.Common.Language>;

                    RECENT_GROUP_NAME = $"{System.Windows.Application.Current.TryFindResource("_loc_language_recently_used")}";

                    // Each recent language is inserted at index i, so they keep their stored order
                    // ahead of everything else; with two recents the source list starts r0, r1,
                    // auto-detect.
                    if (recentLanguages != null && recentLanguages.Count > 0)
                    {
                        for (int i = 0; i < recentLanguages.Count; i++)
                        {
                            recentLanguages[i].GroupName = RECENT_GROUP_NAME;
                            this._allLanguages.Insert(i, recentLanguages[i]);
                            this._targetLanguages.Insert(i, recentLanguages[i]);
                        }
                    }

                    this.selectSourceLanguage.ItemsSource = this._allLanguages;
                    this.selectTargetLanguage.ItemsSource = this._targetLanguages;

                    this.historyListBox.ItemsSource = this._historyItems;
                    this.txtHistoryPrompt.Visibility = this._historyItems.Count > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                    this.bookmarksListBox.ItemsSource = this._bookmarks;
                    this.txtBookmarksPrompt.Visibility = this._bookmarks.Count > 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                    // The newest history item is selected when history is non-empty.
                    var firstLanguage = this._historyItems.FirstOrDefault();
                    if (firstLanguage != null)
                    {
                        this.historyListBox.SelectedItem = firstLanguage;
                    }

                    // Defaults apply only when no language is set by this point; an existing value
                    // is kept.
                    if (this.TargetLanguage == null)
                    {
                        this.TargetLanguage = defaultTargetLanguage;
                    }

                    if (this.SourceLanguage == null)
                    {
                        this.SourceLanguage = defaultSourceLanguage;
                    }

                    // The codes can be null if the language list was empty.
                    this._analyticsService?.RecordEvent("Main screen", "Languages initialized", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["language_from"] = this.SourceLanguage?.Code,
                        ["language_to"] = this.TargetLanguage?.Code
                    });

                    Evnelor.Translator.Services.Logger.Log?.Info("MainWindow Languages gui updated");
                }

                // A missing or unparsable setting counts as false, and selected-text capture also
                // needs the paid version.
                var translateSelectedTextEnabled = bool.TryParse(SettingsHelper.GetSetting("translateSelectedText"), out var settingValue) && settingValue;
                if (translateSelectedTextEnabled && await this._settingsService.GetIsPaidVersion())
                {
                    Evnelor.Translator.WPF.GlobalTextManager.Instance.Initialize();
                }

                // The handler is attached whether or not the manager was initialized above.
                Evnelor.Translator.WPF.GlobalTextManager.Instance.GlobalTextCaptured += GlobalTextCaptured;

                if (bool.TryParse(SettingsHelper.GetSetting("translateLinks"), out settingValue) && settingValue)
                {
                    Evnelor.Translator.WPF.KeyboardHook.InitInstance();
                }

                // When translateByEnter is true, AcceptsReturn is turned off so Enter no longer
                // inserts a newline; an unparsable value leaves the box as it is.
                if (bool.TryParse(SettingsHelper.GetSetting("translateByEnter"), out settingValue))
                {
                    this.rtbSource.AcceptsReturn = !settingValue;
                }

                await PushNotificationHelper.SubscribeNotification();

                // The intro window is modal and the flag is cleared after it closes, so it appears
                // on one start only.
                if (this._backensterConfig != null && this._backensterConfig.EnableIntroScreen && SettingsHelper.GetShowIntro())
                {
                    this._analyticsService?.RecordPageView("Intro screen");

                    var window = new Evnelor.Translator.WPF.FlipViewWindow();
                    Evnelor.Translator.Services.Logger.Log?.Info("Show intro window");
                    window.ShowDialog();
                    SettingsHelper.SetShowIntro(false);
                }

                await this.OpenThankYouForInstallPage();

                if (showPro)
                {
                    await TranslateHelper.PurchaseFullVersion1(false, true);
                }

                if (this._backensterConfig != null)
                {
                    var currentVersion = Evnelor.Translator.Services.PiwikAnalyticsService.GetAppVersion();

                    // The update prompt needs an error-free response, a non-blank version that
                    // parses higher than the running one, and UpdateVersion enabled in the config.
                    if (versionResponse != null && versionResponse.Err == null && !string.IsNullOrWhiteSpace(versionResponse?.VersionUpdateData?.Version) && versionResponse.VersionUpdateData.VersionParsed > currentVersion && this._backensterConfig.UpdateVersion)
                    {
                        var result = System.Windows.MessageBox.Show(this, versionResponse.VersionUpdateData.Description, versionResponse.VersionUpdateData.Message, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                        if (result == System.Windows.MessageBoxResult.Yes)
                        {
                            this.RequestUpdate();
                        }
                    }

                    // The first news item in array order with an Id above the last shown one is
                    // chosen, and its Id is saved before display, so each start shows at most one
                    // item.
                    if (this._backensterConfig.ShowNews && newsResponse?.Err == null && newsResponse?.NewsData != null && newsResponse.NewsData.Length > 0)
                    {
                        var lastShownNewsId = SettingsHelper.GetLastShownNewsId();
                        var newsItem = newsResponse.NewsData.FirstOrDefault(n => n.Id > lastShownNewsId);
                        if (newsItem != null)
                        {
                            SettingsHelper.SetLastShownNewsId(newsItem.Id);
                            System.Windows.MessageBox.Show(this, newsItem.Description, newsItem.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }
                    }
                }

                this.UpdateDictionary("word");
                TrayHelper.Instance.ShowTrayIcon();

                if (this.IsSyncBookmarks)
                {
                    this.SyncBookmarks();
                }

                // The updater receives the configured update URL and the UpdateVersion flag.
                if (this.BackensterConfig != null)
                {
                    this._updatesManager.Initialize(this.BackensterConfig.SparkleUpdateURL, this.BackensterConfig.UpdateVersion);
                }
            }
            catch (Exception ex)
            {
                (Evnelor.Translator.Common.GSP.Get<Evnelor.Translator.Common.IAnalyticsService>())?.RecordException(ex);
                // The exception is sent to analytics when that service resolves, and is then
                // logged.
                Evnelor.Translator.Services.Logger.Log.Error("MainWindow load error", ex);
            }
            finally
            {
                // Topmost is reset whether loading succeeded or failed.
                this.Topmost = false;
                Evnelor.Translator.Services.Logger.Log.Info("MainWindow finish loaded");
            }
        }
    }
}
