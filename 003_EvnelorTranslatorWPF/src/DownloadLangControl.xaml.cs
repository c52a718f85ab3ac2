/*
 * Lists the downloadable offline language models and the Windows speech entries, works out whether
 * each one is installed, and lets the user start, cancel or delete downloads. The list is built
 * the first time the control becomes visible and is rebuilt after an application language change.
 * Each later visibility change recomputes the state of every entry that is not currently
 * downloading. Starting and cancelling go through a downloader that is fetched on first use, and
 * its progress and completion events update the same wrapped items. Downloads are gated by a
 * purchase check, and analytics events are recorded for start, completion, cancel, delete and
 * search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.WPF.Properties;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for DownloadLangControl.xaml
    /// </summary>
    public partial class DownloadLangControl : UserControl
    {
        #region Private Fields

        /// <summary>
        /// Text file inside an installed model folder that holds the installed version. It is
        /// written when a download completes and compared with the item's expected version on
        /// refresh.
        /// </summary>
        private const string VERSION_FILE = "version.txt";
        readonly IAnalyticsService _analyticsService;
        readonly ISettingsService _settingsService;
        /// <summary>
        /// Backing field for Downloader, filled on first access; read it through the property so
        /// the event handlers get attached.
        /// </summary>
        IModelDownloader _downloader;

        /// <summary>
        /// Set by App.LanguageChanged. On the next show, Items is cleared and rebuilt so that the
        /// type names are looked up again from the current resources.
        /// </summary>
        bool _langChanged;
        /// <summary>
        /// True while the search box shows its placeholder after losing focus empty;
        /// btnSearch_Click then resets the filter instead of filtering on the placeholder text.
        /// </summary>
        bool _resetFilter;
        /// <summary>
        /// Single start time shared by all items; a completion's download_time is measured from the
        /// most recent start.
        /// </summary>
        DateTime _startDownload;
        DateTime _completedDownload;
        bool _isDownloadBannerEnabled;

        #endregion

        #region Public Properties

        /// <summary>
        /// Resolved through GSP on first access, and the progress and completion handlers are
        /// attached only when a downloader is returned. A null result is retried on the next
        /// access, and callers use ?. so their operations do nothing meanwhile.
        /// </summary>
        IModelDownloader Downloader
        {
            get
            {
                if (_downloader == null)
                {
                    _downloader = GSP.Get<IModelDownloader>();
                    if (_downloader != null)
                    {
                        _downloader.DownloadProgressChanged += Downloader_DownloadProgressChanged;
                        _downloader.DownloadModelCompleted += Downloader_DownloadModelCompleted;
                    }
                }
                return _downloader;
            }
        }

        /// <summary>
        /// The setter is also reached from the constructor's background task, so the banner
        /// visibility change is sent to the banner's dispatcher with Invoke; the field itself is
        /// set on the calling thread.
        /// </summary>
        public bool IsDownloadBannerEnabled
        {
            get { return _isDownloadBannerEnabled; }
            set
            {
                _isDownloadBannerEnabled = value;
                gridDownloadBanner.Dispatcher.Invoke(() => gridDownloadBanner.Visibility = value  ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// DownloadItems collection declared in the control's XAML resources under the key "items".
        /// It is null if the resource is missing or of another type, and the visibility handler
        /// checks for that.
        /// </summary>
        DownloadItems Items
        {
            get { return Resources["items"] as DownloadItems; }
        }

        #endregion

        #region Ctors

        /// <summary>
        /// The activation check runs on a thread-pool task, so the banner state is applied only
        /// once GetActivationInfo completes.
        /// </summary>
        public DownloadLangControl()
        {
            InitializeComponent();

            _analyticsService = GSP.Get<IAnalyticsService>();
            _settingsService = GSP.Get<ISettingsService>();

            IsVisibleChanged += DownloadLangControl_IsVisibleChanged;
            App.LanguageChanged += App_LanguageChanged;


            var settingsService = GSP.Get<ISettingsService>();
            Task.Run(async () =>
            {
                var acceptInfo = await settingsService.GetActivationInfo();
                // A null IsActivated counts as not activated, and only then the banner shows.
                IsDownloadBannerEnabled = acceptInfo.IsActivated != true;
            });

        }

        #endregion

        #region Handlers

        /// <summary>
        /// Only flags the change; the rebuild waits until the control is next shown, in
        /// DownloadLangControl_IsVisibleChanged.
        /// </summary>
        private void App_LanguageChanged(object sender, EventArgs e)
        {
            _langChanged = true;
        }

        /// <summary>
        /// Fires on both show and hide, and works only when the control is visible, the main window
        /// is a MainWindowNew and Items exists. It first builds the list if needed, then recomputes
        /// each item's state from the speech engines and the models and temp folders. Any exception
        /// is reported through a deferred message box.
        /// </summary>
        private void DownloadLangControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var mw = GSP.Get<IMainWindow>() as MainWindowNew;
                if (IsVisible && mw != null && Items != null)
                {
                    // Existing items, including any with a download in progress, are kept unless
                    // the list is empty or the language changed.
                    if (Items.Count == 0 || _langChanged)
                    {
                        if (_langChanged) { Items.Clear(); _langChanged = false; }
                        // The speech resource is XML whose root holds language elements; only
                        // elements that carry a code attribute are matched against the app's
                        // languages.
                        var doc = XDocument.Parse(Properties.Resources.windows_speech);
                        var langs = doc.Root.Elements("language").Where(n => n.Attribute("code") != null);
                        foreach (var lang in mw.Languages)
                        {
                            // Languages without OpenNMT get no rows, except those with the
                            // two-letter codes "en" and "fr", which are always kept.
                            if (!lang.HasOpenNMT && lang.TwoLetterCode != "en" && lang.TwoLetterCode != "fr")
                                continue;
                            foreach (var di in lang.DownloadItems)
                            {
                                // Each of the language's own download items is wrapped with a type
                                // name looked up in the resources.
                                var item = new WrappedDownloadItem(di) { TypeName = GetTypeName(di.Type) };
                                Items.Add(item);
                            }
                            // The language's full Code is matched against the code attribute. A
                            // "true" recognition or synthesizing value, in any letter case, adds a
                            // Windows recognition or voice row; this code sets no server path for
                            // those rows.
                            var l = langs.FirstOrDefault(x => lang.Code == x.Attribute("code").Value);
                            if (l != null)
                            {
                                if (l.Attribute("recognition") != null && l.Attribute("recognition").Value.ToLowerInvariant() == "true")
                                {
                                    var di = new DownloadItem { Language = lang, Type = ModelType.WindowsRecognition };
                                    var item = new WrappedDownloadItem(di) { TypeName = GetTypeName(ModelType.WindowsRecognition) };
                                    Items.Add(item);
                                }
                                if (l.Attribute("synthesizing") != null && l.Attribute("synthesizing").Value.ToLowerInvariant() == "true")
                                {
                                    var di = new DownloadItem { Language = lang, Type = ModelType.Voice };
                                    var item = new WrappedDownloadItem(di) { TypeName = GetTypeName(ModelType.Voice) };
                                    Items.Add(item);
                                }
                            }
                        }
                    }

                    Logger.Log?.Info("DownloadLangControl_IsVisibleChanged");

                    // installed recognizers
                    IEnumerable<string> recognizers = null;
                    // InstalledRecognizers can throw. When it does, recognizers stays null, the
                    // error is only logged, and no recognition row is marked installed.
                    try
                    {
                        var reslts = SpeechRecognitionEngine.InstalledRecognizers();
                        // Gives two-letter ISO names, which are compared below with each
                        // language's Code, so a recognition row matches only when its Code has
                        // that two-letter form.
                        recognizers = reslts?.Select(r => r.Culture.TwoLetterISOLanguageName);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log?.Error("DownloadLangControl_IsVisibleChanged error", ex);
                    }

                    // installed winspeech voices
                    var synthesizer = new SpeechSynthesizer();
                    // The voices are read before the synthesizer is disposed; the later query runs
                    // over the collection that was already returned.
                    var installedVoices = synthesizer.GetInstalledVoices();
                    synthesizer.Dispose();
                    var voices = installedVoices?.Select(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName).Distinct();

                    DirectoryInfo diModels = new DirectoryInfo(_settingsService.GetModelsFolder());
                    // Both enumerations are lazy and null when the folder is missing. Each
                    // FirstOrDefault below walks the whole directory tree again for every item.
                    var dims = diModels.Exists ? diModels.EnumerateDirectories("*", SearchOption.AllDirectories) : null;

                    DirectoryInfo diTemp = new DirectoryInfo(_settingsService.GetTempFolder());
                    var files = diTemp.Exists ? diTemp.EnumerateFiles("*.zip", SearchOption.AllDirectories) : null;

                    // Items that are downloading are left alone. The others are reset to
                    // NotInstalled with zero progress and then tested in this order: Windows
                    // recognizer, Windows voice, an install reported by the item whose folder
                    // exists, and finally a partial zip or a folder found by path.
                    foreach (var item in Items)
                    {
                        if (item.DownloadState == DownloadState.Downloading)
                            continue;
                        // Strips every ".zip" and turns slashes into backslashes. For example
                        // "models/de/base.zip" becomes "models\de\base", which is then used as a
                        // substring to search the temp and models folders.
                        var localPath = item.ServerPath?.Replace(".zip", "").Replace("/", "\\");
                        item.ProgressPercentage = 0;
                        item.DownloadState = DownloadState.NotInstalled;

                        if (item.Type == ModelType.WindowsRecognition && recognizers != null &&
                            recognizers.Contains(item?.Item?.Language?.Code ?? ""))
                        {
                            item.DownloadState = DownloadState.Installed;
                        }
                        else if (item.Type == ModelType.Voice && voices != null && voices.Contains(item?.Item?.Language?.Code ?? ""))
                        {
                            item.DownloadState = DownloadState.Installed;
                        }
                        else if (!string.IsNullOrWhiteSpace(localPath) && item.Item != null && item.Item.IsInstalled && Directory.Exists(item.Item.LocalPath))
                        {
                            item.LocalPath = item.Item.LocalPath;
                            item.DownloadState = DownloadState.Installed;
                        }
                        else if (!string.IsNullOrWhiteSpace(localPath))
                        {
                            // A zip in the temp folder means an interrupted download. It is marked
                            // Paused, with progress equal to bytes on disk over CompressedSize;
                            // for example 30 MB of a 120 MB archive gives 25.
                            if (files != null)
                            {
                                var df = files.FirstOrDefault(d => d.FullName.Contains(localPath));
                                if (df != null && df.Exists)
                                {
                                    item.LocalPath = df.FullName;
                                    item.ProgressPercentage = (int)(df.Length * 100 / item.CompressedSize);
                                    item.DownloadState = DownloadState.Paused;
                                }
                            }
                            // A matching models folder is checked after the zip and overrides
                            // Paused. The item becomes HasUpdate unless version.txt parses to a
                            // version at least item.Item.Version. For example, "1.2" against an
                            // expected 1.1 gives Installed, while a missing or unparsable file
                            // leaves HasUpdate.
                            if (dims != null)
                            {
                                var d = dims.FirstOrDefault(dir => dir.FullName.Contains(localPath));
                                if (d != null)
                                {
                                    item.LocalPath = d.FullName;
                                    item.DownloadState = DownloadState.HasUpdate;
                                    var ver = Path.Combine(d.FullName, VERSION_FILE);
                                    if (File.Exists(ver))
                                    {
                                        var txt = File.ReadAllText(ver);
                                        // The initial value is replaced by TryParse's out value
                                        // either way; only the parse result decides the
                                        // comparison.
                                        System.Version remote = new System.Version();
                                        if (System.Version.TryParse(txt, out remote))
                                            if (remote >= item.Item.Version)
                                                item.DownloadState = DownloadState.Installed;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error box is queued at ContextIdle with BeginInvoke, so it opens after
                // pending dispatcher work instead of inside the visibility change.
                var act = new Action(() =>
                {
                    MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                });
                Dispatcher.BeginInvoke(act, DispatcherPriority.ContextIdle);

            }
        }

        /// <summary>
        /// The purchase check runs first and returns when it fails. The banner is hidden once the
        /// check passes. Rows with a server path need an existing downloads folder and free space
        /// for both the archive and the unpacked model: a 200 MB model with an 80 MB zip needs 280
        /// MB. Rows without a server path open the Windows speech settings instead.
        /// </summary>
        async void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var purchased = await TranslateHelper.PurchaseFullVersion1(false, true);
                if (!purchased)
                    return;
                IsDownloadBannerEnabled = false;
                var btn = sender as Button;
                if (btn.DataContext is WrappedDownloadItem di)
                {
                    if (!string.IsNullOrEmpty(di.ServerPath))
                    {
                        var diSettings = new DirectoryInfo(_settingsService.GetDownloadsFolder());
                        long freeSpace;

                        if (!diSettings.Exists)
                        {
                            MessageBox.Show($"{Application.Current.TryFindResource("downloadsFolderAbsent")}", $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            freeSpace = DriveHelper.GetDiskFreeSpace(diSettings);
                            if (di.Size + di.CompressedSize > freeSpace)
                            {
                                MessageBox.Show($"{Application.Current.TryFindResource("downloadsFreeSpaceWarning")}", $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                // The state becomes Downloading only when DownloadItem returns
                                // true. The start time and the analytics event are recorded
                                // whatever it returns.
                                if (Downloader?.DownloadItem(di, false) == true)
                                    di.DownloadState = DownloadState.Downloading;
                                _startDownload = DateTime.Now;

                                _analyticsService?.RecordEvent("Setting screen",
                                    "Offline -  Start Download Language",
                                    new Dictionary<string, object>
                                    {
                                        { "language_pack", di.LanguageName },
                                        { "size", di.Size.ToString() }
                                    });
                            }
                        }
                    }
                    else
                    {
                        CommonHelper.OpenSpeechSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only progress that carries a WrappedDownloadItem as its user state is applied; the
        /// percentage is copied onto that item.
        /// </summary>
        void Downloader_DownloadProgressChanged(object sender, DownloadModelProgressChangedArgs e)
        {
            if (e.UserState is WrappedDownloadItem item)
            {
                item.ProgressPercentage = e.ProgressPercentage;
            }
        }

        /// <summary>
        /// Handles three outcomes. A pause sets Paused and shows an error only for a non-cancelled
        /// failure. Success sets Installed and writes version.txt so the next refresh sees
        /// Installed rather than HasUpdate. Failure deletes the folder, sets NotInstalled and shows
        /// the error unless the download was cancelled.
        /// </summary>
        void Downloader_DownloadModelCompleted(object sender, DownloadModelCompletedArgs e)
        {
            try
            {
                if (e.UserState is WrappedDownloadItem item)
                {
                    // The path is normalised to backslashes before the Directory.Exists checks
                    // below.
                    item.LocalPath = item.LocalPath?.Replace("/", "\\");
                    if (e.IsPaused)
                    {
                        item.DownloadState = DownloadState.Paused;
                        if (!e.Cancelled && e.Error != null)
                            MessageBox.Show($"{Application.Current.TryFindResource("downloadError")}", $"{Application.Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        if (e.Error == null)
                        {
                            item.ProgressPercentage = 0;
                            item.DownloadState = DownloadState.Installed;
                            // The version file is written only when LocalPath is an existing
                            // folder; otherwise the item is still marked Installed.
                            if (Directory.Exists(item.LocalPath))
                            {
                                var ver = Path.Combine(item.LocalPath, VERSION_FILE);
                                File.WriteAllText(ver, item.Item.Version.ToString());
                            }

                            _completedDownload = DateTime.Now;
                            // Two events share one name: this one carries the duration and the
                            // size in MB (52428800 bytes gives "50.00"), and the next one carries
                            // the language pack name.
                            _analyticsService?.RecordEvent("Setting screen",
                                "Offline - Downloaded Language",
                                new Dictionary<string, object>
                                {
                                    { "download_time", (_completedDownload - _startDownload).TotalSeconds },
                                    { "size", (item.Size / 1024.0 / 1024.0).ToString("F2") }
                                });
                            _analyticsService?.RecordEvent("Setting screen",
                                "Offline - Downloaded Language",
                                new Dictionary<string, object>
                                {
                                    { "language_pack", item.LanguageName },
                                    { "size", (item.Size / 1024.0 / 1024.0).ToString("F2") }
                                });
                        }
                        else
                        {
                            item.ProgressPercentage = 0;
                            item.DownloadState = DownloadState.NotInstalled;
                            if (Directory.Exists(item.LocalPath))
                                Directory.Delete(item.LocalPath, true);
                            if (!e.Cancelled)
                            {
                                var err = e.Error;
                                MessageBox.Show(
                                $"{Application.Current.TryFindResource("msgErrorContent")} {err.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {err.ToString()}",
                                $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The progress reset and the file cleanup happen only when the downloader reports that it
        /// cancelled. The analytics event is recorded either way.
        /// </summary>
        void btnCancelDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe?.DataContext is WrappedDownloadItem di)
                {
                    if (Downloader?.CancelDownload(di) == true)
                    {
                        di.ProgressPercentage = 0;
                        di.DownloadState = DownloadState.NotInstalled;
                        ClearFolder(di.LocalPath);
                    }
                    _analyticsService?.RecordEvent("Setting screen",
                            "Offline - Cancel Download Language",
                            new Dictionary<string, object>
                            {
                                        { "language_pack", di.LanguageName },
                                        { "size", di.Size.ToString() }
                            });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// LocalPath can be an unpacked folder or a partial zip file, as set in the refresh, so
        /// both are tried. Any failure is swallowed.
        /// </summary>
        private void ClearFolder(string localPath)
        {
            try
            {
                if (Directory.Exists(localPath))
                {
                    Directory.Delete(localPath, true);
                }
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                }
            }
            catch { /*ignore*/ }

        }

        /// <summary>
        /// Acts only on Installed rows. For a downloaded model, the folder is deleted after an OK
        /// confirmation; if the folder is already gone, the row is marked NotInstalled without
        /// asking. For Windows speech rows, the speech settings are opened instead.
        /// </summary>
        void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                if (fe?.DataContext is WrappedDownloadItem di)
                {
                    if (di.DownloadState == DownloadState.Installed)
                    {
                        if (!string.IsNullOrEmpty(di.ServerPath))
                        {
                            if (Directory.Exists(di.LocalPath))
                            {
                                if (MessageBox.Show($"{Application.Current.TryFindResource("msgDeleteHistoryItemConfirm")}", $"{Application.Current.TryFindResource("msgConfirmationTitle")}", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                                {
                                    Directory.Delete(di.LocalPath, true);
                                    di.DownloadState = DownloadState.NotInstalled;
                                    _analyticsService?.RecordEvent("Setting screen",
                                    "Offline - Delete Download Language",
                                    new Dictionary<string, object>
                                    {
                                        { "language_pack", di.LanguageName },
                                        { "size", di.Size.ToString() }
                                    });
                                }
                            }
                            else
                            {
                                di.DownloadState = DownloadState.NotInstalled;
                            }
                            // A cancelled confirmation leaves the item installed, and its record too.
                            if (di.DownloadState == DownloadState.NotInstalled)
                                Downloader?.DeleteInstalledItem(di);
                        }
                        else
                        {
                            CommonHelper.OpenSpeechSettings();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"{Application.Current.TryFindResource("msgErrorContent")} {ex.Message}\n{Application.Current.TryFindResource("msgDetailsContent")} {ex.ToString()}",
                    $"{Application.Current.TryFindResource("_loc_alert_title_error")}",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Private


        /// <summary>
        /// Looks up the resource key for the model type and returns that string. If the resource is
        /// missing or is not a string, it falls back to the type's description.
        /// </summary>
        private string GetTypeName(ModelType itemType)
        {
            var resKey = itemType.GetResourceKey();
            if (TryFindResource(resKey) is string res)
            {
                return res;
            }
            return itemType.ToDescription();
        }

        /// <summary>
        /// Walks the DataGrid's visual tree (Decorator, ScrollViewer, ItemsPresenter, StackPanel of
        /// GroupItems). Index 0 scrolls to the top. Otherwise the offset is the first group's
        /// height plus the target group's height times (index−1): with 40 and 30 at index 3, the
        /// offset is 100. The target group's expander is then opened, and any failure is ignored.
        /// </summary>
        private void ScrollToItem(WrappedDownloadItem item)
        {
            try
            {
                // Find the decorator for the DataGrid.
                var border = VisualTreeHelper.GetChild(dataGrid1, 0) as Decorator;

                if (border != null)
                {
                    // Get scroll viewer and scroll content.
                    if (border.Child is ScrollViewer scrollViewer)
                    {
                        int idx = Items.IndexOf(item);
                        if (idx == 0)
                        {
                            scrollViewer.ScrollToVerticalOffset(0);
                        }
                        else
                        {
                            ItemsPresenter itemsPresenter = scrollViewer.Content as ItemsPresenter;
                            StackPanel panel = VisualTreeHelper.GetChild(itemsPresenter, 0) as StackPanel;
                            GroupItem untitledGi = panel.Children[0] as GroupItem;
                            GroupItem groupItem = panel.Children.Cast<GroupItem>().FirstOrDefault(g => (g.Content as CollectionViewGroup).Items.Contains(item));
                            var childCount = groupItem != null ? VisualTreeHelper.GetChildrenCount(groupItem) : 0;
                            if (childCount > 0)
                            {
                                Expander expander = VisualTreeHelper.GetChild(groupItem, 0) as Expander;
                                double offSet = untitledGi.ActualHeight + groupItem.ActualHeight * (idx - 1);
                                scrollViewer.ScrollToVerticalOffset(offSet);
                                expander.IsExpanded = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Focuses the grid and brings the selected row into view. It then sets the vertical offset
        /// to the row's top Y measured relative to the scroll viewer. When no row container has
        /// been generated, only ScrollIntoView takes effect.
        /// </summary>
        private void ScrollToSelection()
        {
            dataGrid1.Focus();
            dataGrid1.ScrollIntoView(dataGrid1.SelectedItem);
            var row = dataGrid1.ItemContainerGenerator.ContainerFromItem(dataGrid1.SelectedItem) as FrameworkElement;

            // Scroll the newly selected item into view
            dataGrid1.ScrollIntoView(dataGrid1.SelectedItem);
            row = dataGrid1.ItemContainerGenerator.ContainerFromItem(dataGrid1.SelectedItem) as FrameworkElement;

            // Find the decorator for the DataGrid.
            var border = VisualTreeHelper.GetChild(dataGrid1, 0) as Decorator;

            if (border != null)
            {
                // Get scroll viewer and scroll content.
                if (border.Child is ScrollViewer scrollViewer)
                {
                    row = dataGrid1.ItemContainerGenerator.ContainerFromItem(dataGrid1.SelectedItem) as FrameworkElement;
                    if (row != null)
                    {
                        Point relativePoint = row.TransformToAncestor(scrollViewer).Transform(new Point(0, 0));
                        scrollViewer.ScrollToVerticalOffset(relativePoint.Y);
                    }

                }
            }

        }
        #endregion

        #region Xaml Event Handlers

        /// <summary>
        /// The TextBox Tag holds the placeholder text. Focusing while the placeholder is shown
        /// clears it, switches to black text and turns filter mode back on.
        /// </summary>
        private void textBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (textBox.Text == textBox.Tag?.ToString())
                {
                    textBox.Text = string.Empty;
                    textBox.Foreground = Brushes.Black;
                    _resetFilter = false;
                }
            }
        }

        /// <summary>
        /// Leaving the box empty restores the placeholder in light grey and sets _resetFilter, so
        /// the next search clears the filter.
        /// </summary>
        private void textBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = textBox.Tag?.ToString() ?? string.Empty;
                    textBox.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#D0D0D0"));
                    _resetFilter = true;
                }
            }
        }

        /// <summary>
        /// Clears the filter when the box holds the placeholder; otherwise filters by the typed
        /// text and records a search event.
        /// </summary>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            if (_resetFilter)
            {
                //Clear out any filtering on the CollectionView
                Items.ResetFilter();
            }
            else
            {
                Items.Filter(tb_search.Text);
                _analyticsService?.RecordEvent("Setting screen", "Offline - Use Search");
            }
        }

        async void button_UpdateClick(object sender, RoutedEventArgs e)
        {
            var _onlineTranslationService = GSP.Get<IOnlineTranslationService>();
            // A missing translation service counts the same as an unreachable server.
            // CheckServerAvailable is called synchronously on the UI thread.
            var isOffline = _onlineTranslationService == null || !_onlineTranslationService.CheckServerAvailable();

            if(isOffline)
            {
                MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("sendRequestError")}", $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The purchase result is not used here; the handler only opens the purchase flow.
            await TranslateHelper.PurchaseFullVersion1(false, true);
        }


        #endregion Xaml Event Handlers


    }
}
