/*
 * This partial window builds its whole visual tree in code: InitializeComponent creates the
 * toolbar, the format bar, the site bar, the source and target panes (each a rich text box
 * overlaid by a hosted WinForms web browser), the image pane, and the history, bookmarks and
 * dictionary side panel, then nests them in grids. It builds them through small helpers that
 * attach click handlers, set localized text by resource key, assign grid cells and overlay busy
 * indicators. Busy states, the enabled state and document progress bind to flags on the view
 * model, and the two text boxes bind to the SourceText and TargetText dependency properties. The
 * remaining private handlers keep the two web pages scrolled together, build analytics parameters
 * and events, open the post-install page once, offer an upgrade, and open sign-in and support
 * windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.WPF.Controls;

using static Evnelor.Translator.Services.Logger;

using DataFormats = System.Windows.Forms.DataFormats;


namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for MainWindowNew.xaml
    /// </summary>
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        /// <summary>
        /// Registered without metadata, so the value starts as null and no change callback runs;
        /// GetChoiceLanguageInfo copes with null through the null-conditional read of Name.
        /// </summary>
        public static readonly DependencyProperty SourceLanguageProperty =
               DependencyProperty.Register(nameof(SourceLanguage), typeof(Language), typeof(MainWindowNew));

        public static readonly DependencyProperty TargetLanguageProperty =
          DependencyProperty.Register(nameof(TargetLanguage), typeof(Language), typeof(MainWindowNew));

        /// <summary>
        /// InitializeComponent binds this to rtbSource through RichTextBoxHelper.TextProperty, and
        /// TargetText to rtbTarget the same way.
        /// </summary>
        public static readonly DependencyProperty SourceTextProperty =
           DependencyProperty.Register(nameof(SourceText), typeof(string), typeof(MainWindowNew));
        public static readonly DependencyProperty TargetTextProperty =
           DependencyProperty.Register(nameof(TargetText), typeof(string), typeof(MainWindowNew));

        #region Private methods

        /// <summary>
        /// Copies the source page's root HTML scroll offset to the target page. If either page has
        /// no document or no HTML element, the lookup throws, and the exception is only logged as a
        /// warning.
        /// </summary>
        private void SourceWindow_onscroll(object sender, EventArgs e)
        {
            try
            {
                targetBrowser.Document.GetElementsByTagName("HTML")[0].ScrollTop = sourceBrowser.Document.GetElementsByTagName("HTML")[0].ScrollTop;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs after each load of the target page and attaches TargetWindow_onscroll to that
        /// document's window, so scrolling the target drives the source.
        /// </summary>
        private void targetBrowser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                targetBrowser.Document.Window.AttachEventHandler("onscroll", TargetWindow_onscroll);
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Mirror of SourceWindow_onscroll: the target's root HTML scroll offset is written to the
        /// source page, with failures logged as warnings.
        /// </summary>
        private void TargetWindow_onscroll(object sender, EventArgs e)
        {
            try
            {
                sourceBrowser.Document.GetElementsByTagName("HTML")[0].ScrollTop = targetBrowser.Document.GetElementsByTagName("HTML")[0].ScrollTop;
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message, ex);
            }
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // A change in the display settings, such as resolution or monitor layout, makes the
            // window recompute its size.
            AdjustWindowSize();
        }

        /// <summary>
        /// Builds the analytics parameters for a language choice. For example, with queryString
        /// "cat" the result has use_search "true" and search_query "cat". With null or whitespace
        /// it has use_search "false" and no search_query key. A missing language gives a null name
        /// value.
        /// </summary>
        private Dictionary<string, object> GetChoiceLanguageInfo(string queryString)
        {
            bool use_search = !string.IsNullOrWhiteSpace(queryString);
            var parameters = new Dictionary<string, object>
            {
                ["language_from"] = SourceLanguage?.Name,
                ["language_to"] = TargetLanguage?.Name,
                ["use_search"] = use_search.ToString().ToLower()
            };
            if (use_search)
            {
                parameters.Add("search_query", queryString);
            }
            return parameters;
        }

        private async Task OpenThankYouForInstallPage()
        {
            var address = _backensterConfig?.InstallThankPageFirstOpen;
            // Nothing happens without a configured address or once the settings flag has been
            // cleared.
            if (string.IsNullOrWhiteSpace(address) || !SettingsHelper.ShowThanksForInstall)
            {
                return;
            }

            var url = new UriBuilder(address);
            // An address whose path is only "/" or empty is treated as having no page and is
            // skipped.
            if (url.Path.Length <= 1)
            {
                return;
            }

            var platform = "windows";
            var uuid = _settingsService.GetAppUuid();
            // Replaces any query already in the configured address with the platform and the app
            // id.
            url.Query = $"platform={platform}&uuid={uuid}";

            await ShellHelper.LaunchUrlAsync(url.Uri.AbsoluteUri);

            // The flag is cleared only after the launch returns, so an exception from
            // LaunchUrlAsync leaves it set and the page is tried again on a later call.
            SettingsHelper.ShowThanksForInstall = false;

            var parameters = new Dictionary<string, object>
            {
                ["url"] = address,
                ["platform"] = platform,
                ["uuid"] = uuid
            };
            // The event records the configured address, not the URL with the query that was
            // opened.
            _analyticsService.RecordEvent("Main screen", "Thank you install page open", parameters);
        }

        /// <summary>
        /// Writes the error message into the context (or clears it on success) before the context
        /// is turned into event parameters. The context is changed even when the analytics service
        /// is null.
        /// </summary>
        private void ReportTranslationResult(TranslateContext translateContext, Exception exception = null)
        {
            translateContext.Error = exception != null ? exception.Message : null;
            _analyticsService?.RecordEvent("Main screen", exception == null ? "Translate" : "Translate error", translateContext.ToDictionary());
        }

        private async Task ShowUpgradeDialog(string message)
        {
            // The body is the given message, a newline, then the localized upgrade text; a missing
            // resource key yields null from TryFindResource and so an empty part.
            var messageBox = new CustomMessageBox(
                        Application.Current.MainWindow,
                        string.Empty,
                         $"{message}\n{Application.Current.TryFindResource("_loc_alert_message_buy_proversion")}",
                        $"{Application.Current.TryFindResource("_loc_alert_button_upgrade")}",
                        $"{Application.Current.TryFindResource("_loc_close")}",
                        null);
            var res = messageBox.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true (the upgrade button)
            // starts the purchase.
            if (res != null && res.Value) await TranslateHelper.PurchaseFullVersion1(false, true);
        }


        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Click Signin");
            // Sign-in is handled in the settings window's Account tab.
            SettingsWindow.ShowSettingsWindow(SettingsTabs.Account);
        }

       
        private void btnSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _analyticsService.RecordEvent("Main screen", "Click Support");
                // The support form gets the stored user's email, or null when there is no user
                // info.
                var user =  _settingsService.GetUserInfo();
                var window = new SupportRequestWindow(user?.Email) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };                               
                window.ShowDialog(); 
            }
            catch (Exception ex)
            {
                // Any failure while opening the support window is logged with its full exception
                // text instead of being rethrown.
                Log?.Warn(ex.ToString());
            }
        }
        #endregion

        #region Layout

        /// <summary>
        /// These element fields are assigned by InitializeComponent and stay null until it has run;
        /// mainWindow is the window itself.
        /// </summary>
        internal MainWindowNew mainWindow;
        internal Grid mainGrid;
        internal ColumnDefinition translateColumn;
        internal ColumnDefinition sideColumn;
        internal Grid toolsGrid;
        internal Button btnAgent;
        internal Button btnNew;
        internal Button btnOpen;
        internal Button btnSave;
        internal Button btnPrint;
        internal LanguageSelectControlNew selectSourceLanguage;
        internal Button btnSwap;
        internal LanguageSelectControlNew selectTargetLanguage;
        internal Button btnTranslate;
        internal Button btnSupport;
        internal Button btnPurchases;
        internal Button btnActivate;
        internal Button btnSettings;
        internal Button btnLogin;
        internal Grid textFormatGrid;
        internal FontFamilyControlNew fontFamilyControl;
        internal FontSizeControlNew fontSizeControl;
        internal FontWeightControlNew fontWeightControl;
        internal FontStyleControlNew fontStyleControl;
        internal ColorSelectControlNew foregroundColorControl;
        internal ColorSelectControlNew backgroundColorControl;
        internal TextAlignControlNew textAlignControl;
        internal TwoStateControlNew viewStateControl;
        internal TwoButtonControlNew textZoomControl;
        internal DockStateControlNew dockStateControl;
        internal Grid translateGrid;
        internal Grid siteGrid;
        internal TextBox txtSite;
        internal Button btnRefreshSite;
        internal Button btnCloseSite;
        internal Grid layoutGrid;
        internal ColumnDefinition firstColumn;
        internal ColumnDefinition secondColumn;
        internal RowDefinition firstRow;
        internal RowDefinition secondRow;
        internal Border sourceBorder;
        internal Grid sourceGrid;
        internal Grid sourceTranslateTextGrid;
        internal RichTextBox rtbSource;
        internal ContextMenu rtbSourceContextMenu;
        internal Separator separatorPartsOfSpeechSource;
        internal MenuItem miHighlightPartsOfSpeechSource;
        internal Button btnClearSource;
        internal Button btnRecognizeSpeech;
        internal Button btnPhoto;
        internal Button btnDocument;
        internal Button btnAudioFile;
        internal Button btnOpenSite;
        internal Button btnPaste;
        internal Button btnCopySourceText;
        internal Button btnSpeakSource;
        internal Button btnStopSpeakSource;
        internal Grid sourceBrowserGrid;
        internal System.Windows.Forms.WebBrowser sourceBrowser;
        internal GridSplitter horizontalSplitter;
        internal GridSplitter verticalSplitter;
        internal Border targetBorder;
        internal Grid targetGrid;
        internal Grid targetTranslateTextGrid;
        internal RichTextBox rtbTarget;
        internal ContextMenu rtbTargetContextMenu;
        internal Separator separatorPartsOfSpeechTarget;
        internal MenuItem miHighlightPartsOfSpeechTarget;
        internal Grid translateResultGrid;
        internal Image engineImage;
        internal TextBlock engineText;
        internal TextBlock rtbSuggest;
        internal Button btnBookmark;
        internal Button btnShare;
        internal Button btnCopyTargetText;
        internal Button btnSpeakTarget;
        internal Button btnStopSpeakTarget;
        internal Grid targetBrowserGrid;
        internal System.Windows.Forms.WebBrowser targetBrowser;
        internal Grid imageGrid;
        internal ZoomBorder imgZoom;
        internal Grid imgGrid;
        internal Image imgToTranslate;
        internal Image imgTranslateResult;
        internal Border imgHighlightCopy;
        internal Button btnCloseImage;
        internal Button btnReloadImage;
        internal Slider imageSlider;
        internal Button btnBookmarkImage;
        internal Button btnCopyImage;
        internal Button btnShareImage;
        internal Button btnReturnImageText;
        internal Grid storageGrid;
        internal ToggleButton btnHistory;
        internal ToggleButton btnDictionary;
        internal ToggleButton btnBookmarks;
        internal Grid historyGrid;
        internal TextBlock txtOneLineDummy;
        internal ListBox historyListBox;
        internal ContextMenu historyMenu;
        internal MenuItem historyAddToBookmarks;
        internal MenuItem historyRemoveFromBookmarks;
        internal MenuItem historyDeleteItem;
        internal Separator historySeparator;
        internal MenuItem historyDeleteAllItems;
        internal MenuItem historySyncBookmarks;
        internal Border txtHistoryPrompt;
        internal Grid bookmarksGrid;
        internal ListBox bookmarksListBox;
        internal ContextMenu bookmarksMenu;
        internal MenuItem bookmarksRemoveFromBookmarks;
        internal Separator bookmarksSeparator;
        internal MenuItem bookmarksDeleteAllItems;
        internal MenuItem bookmarksSyncBookmarks;
        internal Border txtBookmarksPrompt;
        internal DictionaryControlNew dictionaryControl;

        /// <summary>
        /// Builds bottom-up: each pane is created, arranged by FillGrid and Place, and finally
        /// wrapped in a FileBusyIndicator that becomes the window Content. The TextBox style added
        /// to Resources makes every TextBox in the window run textBox_GotFocus. Several panes share
        /// one cell: the browser grids lie over the text grids, imageGrid over layoutGrid, and
        /// bookmarks and dictionary over history. The collapsed visibilities at the end decide
        /// which pane shows first. ViewModel must already be set, because each binding takes its
        /// current value as Source.
        /// </summary>
        public void InitializeComponent()
        {
            mainWindow = this;

            var textBoxStyle = new Style(typeof(TextBox));
            textBoxStyle.Setters.Add(new EventSetter(UIElement.GotFocusEvent, new RoutedEventHandler(textBox_GotFocus)));
            Resources.Add(typeof(TextBox), textBoxStyle);

            // Tool bar
            btnAgent = CreateButton(btnAgent_Click, "_loc_main_agent");
            btnNew = CreateButton(btnNew_Click, "_loc_main_new");
            btnOpen = CreateButton(btnOpen_Click, "_loc_menu_open");
            btnSave = CreateButton(btnSave_Click, "_loc_menu_save");
            btnPrint = CreateButton(btnPrint_Click, "_loc_main_print");
            selectSourceLanguage = new LanguageSelectControlNew();
            selectSourceLanguage.SelectionChanged += sourceLanguage_SelectionChanged;
            btnSwap = CreateButton(btnSwap_Click, "_loc_main_swap");
            selectTargetLanguage = new LanguageSelectControlNew();
            selectTargetLanguage.SelectionChanged += targetLanguage_SelectionChanged;
            btnTranslate = CreateButton(btnTranslate_Click, "_loc_main_translate");
            btnSupport = CreateButton(btnSupport_Click, "_loc_main_support");
            btnPurchases = CreateButton(btnPurchases_Click, "_loc_menu_purchase");
            btnActivate = CreateButton(btnActivate_Click, "_loc_purchase_activate_programm");
            btnSettings = CreateButton(btnSettings_Click, "_loc_menu_settings");
            btnLogin = CreateButton(btnLogin_Click, "_loc_main_sign_in");
            toolsGrid = FillGrid(new Grid(), Orientation.Horizontal,
                btnAgent, btnNew, btnOpen, btnSave, btnPrint, selectSourceLanguage, btnSwap, selectTargetLanguage,
                btnTranslate, btnSupport, btnPurchases, btnActivate, btnSettings, btnLogin);

            // Text format bar
            fontFamilyControl = new FontFamilyControlNew();
            fontSizeControl = new FontSizeControlNew();
            fontWeightControl = new FontWeightControlNew();
            fontStyleControl = new FontStyleControlNew();
            foregroundColorControl = WithText(new ColorSelectControlNew(), "_loc_main_text_color");
            backgroundColorControl = WithText(new ColorSelectControlNew(), "_loc_main_background_color");
            textAlignControl = new TextAlignControlNew();
            viewStateControl = new TwoStateControlNew();
            textZoomControl = new TwoButtonControlNew { LeftContent = "A+", RightContent = "A-" };
            dockStateControl = new DockStateControlNew();
            fontFamilyControl.SelectionChanged += (s, e) => ApplyFormat(fontFamilyControl, TextElement.FontFamilyProperty,
                fontFamilyControl.SelectedItem == null ? null : new FontFamily((string)fontFamilyControl.SelectedItem));
            fontSizeControl.SelectionChanged += (s, e) => ApplyFormat(fontSizeControl, TextElement.FontSizeProperty, fontSizeControl.SelectedItem);
            fontWeightControl.SelectionChanged += (s, e) => ApplyFormat(fontWeightControl, TextElement.FontWeightProperty, fontWeightControl.SelectedItem);
            fontStyleControl.Click += (s, e) => ApplyFormat(fontStyleControl, TextElement.FontStyleProperty,
                fontStyleControl.IsChecked == true ? FontStyles.Italic : FontStyles.Normal);
            foregroundColorControl.Click += colorControl_Click;
            backgroundColorControl.Click += colorControl_Click;
            WithText(textAlignControl.rbLeft, "_loc_main_align_left");
            WithText(textAlignControl.rbCenter, "_loc_main_align_center");
            WithText(textAlignControl.rbRight, "_loc_main_align_right");
            WithText(textAlignControl.rbJustify, "_loc_main_align_justify");
            viewStateControl.SetResourceReference(TwoStateControlNew.LeftContentProperty, "_loc_main_vertical");
            viewStateControl.SetResourceReference(TwoStateControlNew.RightContentProperty, "_loc_main_horizontal");
            viewStateControl.LeftChecked += viewStateControl_VerticalChecked;
            viewStateControl.RightChecked += viewStateControl_HorizontalChecked;
            textZoomControl.LeftClick += textZoomControl_LeftClick;
            textZoomControl.RightClick += textZoomControl_RightClick;
            WithText(dockStateControl.leftButton, "_loc_main_panel_source");
            WithText(dockStateControl.centerButton, "_loc_main_panel_target");
            WithText(dockStateControl.rightButton, "_loc_main_panel_side");
            dockStateControl.HeaderChecked += dockStateControl_HeaderChecked;
            dockStateControl.FooterChecked += dockStateControl_FooterChecked;
            dockStateControl.SidebarChecked += dockStateControl_SidebarChecked;
            textFormatGrid = FillGrid(new Grid(), Orientation.Horizontal,
                fontFamilyControl, fontSizeControl, fontWeightControl, fontStyleControl, foregroundColorControl,
                backgroundColorControl, textAlignControl, viewStateControl, textZoomControl, dockStateControl);

            // Site address bar
            txtSite = new TextBox();
            txtSite.KeyDown += txtSite_KeyDown;
            btnRefreshSite = CreateButton(btnRefreshSite_Click, "_loc_main_refresh");
            btnCloseSite = CreateButton(btnCloseSite_Click, "_loc_close");
            siteGrid = FillGrid(new Grid(), Orientation.Horizontal, txtSite, btnRefreshSite, btnCloseSite);
            siteGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);

            // Source side
            rtbSource = new RichTextBox();
            rtbSource.ContextMenuOpening += rtbSource_ContextMenuOpening;
            rtbSource.KeyDown += rtbSource_KeyDown;
            rtbSource.PreviewMouseDoubleClick += rtbSource_PreviewMouseDoubleClick;
            rtbSource.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(rtbSource_ScrollChanged));
            rtbSource.SelectionChanged += rtbSource_SelectionChanged;
            rtbSource.TextChanged += rtbSource_TextChanged;
            // Text set in code (a translation, a history item) reaches the box; typed text goes back
            // through TextChanged.
            rtbSource.SetBinding(RichTextBoxHelper.TextProperty, new Binding(nameof(SourceText)) { Source = this });

            separatorPartsOfSpeechSource = new Separator();
            miHighlightPartsOfSpeechSource = WithText(new MenuItem(), "_loc_main_highlight_pos");
            for (var i = 0; i < 8; i++)
                miHighlightPartsOfSpeechSource.Items.Add(CreateMenuItem(miHighlightPartsOfSpeechSource_Click, "_loc_pos_" + PARTS_OF_SPEECH[i]));
            miHighlightPartsOfSpeechSource.Items.Add(CreateMenuItem(miClearPartsOfSpeechSource_Click, "_loc_main_clear"));
            rtbSourceContextMenu = new ContextMenu();
            rtbSourceContextMenu.Items.Add(separatorPartsOfSpeechSource);
            rtbSourceContextMenu.Items.Add(miHighlightPartsOfSpeechSource);
            rtbSource.ContextMenu = rtbSourceContextMenu;

            btnClearSource = CreateButton(btnClearSource_Click, "_loc_main_clear");
            btnRecognizeSpeech = CreateButton(btnRecognize_Click, "_loc_main_dictate");
            btnPhoto = CreateButton(btnImage_Click, "_loc_main_image");
            btnDocument = CreateButton(btnFile_Click, "_loc_main_document");
            btnAudioFile = CreateButton(btnOpenAudio_Click, "_loc_main_audio_file");
            btnOpenSite = CreateButton(LangLabelClick, "_loc_main_website");
            btnPaste = CreateButton(btnPaste_Click, "_loc_main_paste");
            btnCopySourceText = CreateButton(btnCopyText_Click, "_loc_main_copy");
            btnSpeakSource = CreateButton(btnSpeak_Click, "_loc_main_listen");
            btnStopSpeakSource = CreateButton(btnStopSpeak_Click, "_loc_main_stop");
            var sourceButtons = FillGrid(new Grid(), Orientation.Horizontal,
                btnClearSource, btnRecognizeSpeech, btnPhoto, btnDocument, btnAudioFile, btnOpenSite,
                btnPaste, btnCopySourceText, btnSpeakSource, btnStopSpeakSource);

            sourceTranslateTextGrid = FillGrid(new Grid(), Orientation.Vertical, rtbSource, sourceButtons);
            sourceTranslateTextGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);

            sourceBrowser = new System.Windows.Forms.WebBrowser();
            sourceBrowser.DocumentCompleted += sourceBrowser_DocumentCompleted;
            sourceBrowser.Navigating += sourceBrowser_Navigating;
            sourceBrowserGrid = new Grid();
            sourceBrowserGrid.Children.Add(new System.Windows.Forms.Integration.WindowsFormsHost { Child = sourceBrowser });

            sourceGrid = new Grid();
            sourceGrid.Children.Add(sourceTranslateTextGrid);
            sourceGrid.Children.Add(sourceBrowserGrid);
            AddBusyIndicator(sourceGrid, nameof(ViewModel.IsSourceTextBusy));
            sourceBorder = new Border { Child = sourceGrid };

            horizontalSplitter = new GridSplitter();
            verticalSplitter = new GridSplitter();

            // Target side
            rtbTarget = new RichTextBox();
            rtbTarget.ContextMenuOpening += rtbTarget_ContextMenuOpening;
            rtbTarget.PreviewMouseDoubleClick += txtTarget_PreviewMouseDoubleClick;
            rtbTarget.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(rtbTarget_ScrollChanged));
            rtbTarget.SelectionChanged += txtTarget_SelectionChanged;
            rtbTarget.TextChanged += rtbTarget_TextChanged;
            rtbTarget.SetBinding(RichTextBoxHelper.TextProperty, new Binding(nameof(TargetText)) { Source = this });

            separatorPartsOfSpeechTarget = new Separator();
            miHighlightPartsOfSpeechTarget = WithText(new MenuItem(), "_loc_main_highlight_pos");
            for (var i = 0; i < 8; i++)
                miHighlightPartsOfSpeechTarget.Items.Add(CreateMenuItem(miHighlightPartsOfSpeechTarget_Click, "_loc_pos_" + PARTS_OF_SPEECH[i]));
            miHighlightPartsOfSpeechTarget.Items.Add(CreateMenuItem(miClearPartsOfSpeechTarget_Click, "_loc_main_clear"));
            rtbTargetContextMenu = new ContextMenu();
            rtbTargetContextMenu.Items.Add(separatorPartsOfSpeechTarget);
            rtbTargetContextMenu.Items.Add(miHighlightPartsOfSpeechTarget);
            rtbTarget.ContextMenu = rtbTargetContextMenu;

            engineImage = new Image();
            engineImage.MouseLeftButtonDown += engineImage_MouseLeftButtonDown;
            engineText = new TextBlock();
            engineText.MouseLeftButtonDown += engineImage_MouseLeftButtonDown;
            rtbSuggest = new TextBlock();
            var suggestStyle = new Style(typeof(Run));
            suggestStyle.Setters.Add(new EventSetter(ContentElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SuggestTranslation_MouseLeftButtonDown)));
            rtbSuggest.Resources.Add(typeof(Run), suggestStyle);
            var suggestRun = new Run();
            suggestRun.SetResourceReference(Run.TextProperty, "_loc_suggest_title");
            rtbSuggest.Inlines.Add(suggestRun);
            btnBookmark = CreateButton(btnBookmark_Click, "_loc_main_bookmark");
            btnShare = CreateButton(btnShare_Click, "_loc_main_share");
            btnCopyTargetText = CreateButton(btnCopyText_Click, "_loc_main_copy");
            btnSpeakTarget = CreateButton(btnSpeak_Click, "_loc_main_listen");
            btnStopSpeakTarget = CreateButton(btnStopSpeak_Click, "_loc_main_stop");
            // The engine and the suggest link show only after an online translation, the buttons
            // always.
            translateResultGrid = FillGrid(new Grid(), Orientation.Horizontal, engineImage, engineText, rtbSuggest);
            var targetButtons = FillGrid(new Grid(), Orientation.Horizontal,
                translateResultGrid, btnBookmark, btnShare, btnCopyTargetText, btnSpeakTarget, btnStopSpeakTarget);

            targetTranslateTextGrid = FillGrid(new Grid(), Orientation.Vertical, rtbTarget, targetButtons);
            targetTranslateTextGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);

            targetBrowser = new System.Windows.Forms.WebBrowser();
            targetBrowser.DocumentCompleted += targetBrowser_DocumentCompleted;
            targetBrowserGrid = new Grid();
            targetBrowserGrid.Children.Add(new System.Windows.Forms.Integration.WindowsFormsHost { Child = targetBrowser });

            targetGrid = new Grid();
            targetGrid.Children.Add(targetTranslateTextGrid);
            targetGrid.Children.Add(targetBrowserGrid);
            AddBusyIndicator(targetGrid, nameof(ViewModel.IsTargetTextBusy));
            targetBorder = new Border { Child = targetGrid };

            // Source and target layout
            firstColumn = new ColumnDefinition();
            secondColumn = new ColumnDefinition();
            firstRow = new RowDefinition();
            secondRow = new RowDefinition { Height = GridLength.Auto };
            layoutGrid = new Grid();
            layoutGrid.ColumnDefinitions.Add(firstColumn);
            layoutGrid.ColumnDefinitions.Add(secondColumn);
            layoutGrid.RowDefinitions.Add(firstRow);
            layoutGrid.RowDefinitions.Add(secondRow);
            layoutGrid.Children.Add(Place(sourceBorder, 0, 0));
            layoutGrid.Children.Add(Place(horizontalSplitter, 1, 0));
            Grid.SetColumnSpan(horizontalSplitter, 2);
            layoutGrid.Children.Add(Place(verticalSplitter, 0, 1));
            verticalSplitter.HorizontalAlignment = HorizontalAlignment.Left;
            layoutGrid.Children.Add(Place(targetBorder, 0, 1));

            // Image translation
            imgToTranslate = new Image();
            imgTranslateResult = new Image();
            imgHighlightCopy = new Border();
            imgGrid = new Grid();
            imgGrid.Children.Add(imgToTranslate);
            imgGrid.Children.Add(imgTranslateResult);
            imgGrid.Children.Add(imgHighlightCopy);
            imgZoom = new ZoomBorder { Child = imgGrid };

            btnCloseImage = CreateButton(btnCloseImage_Click, "_loc_close");
            btnReloadImage = CreateButton(btnReloadImage_Click, "_loc_main_refresh");
            imageSlider = new Slider();
            imageSlider.ValueChanged += imageSlider_ValueChanged;
            btnBookmarkImage = CreateButton(btnBookmarkImage_Click, "_loc_main_bookmark");
            btnCopyImage = CreateButton(btnCopyImage_Click, "_loc_main_copy");
            btnShareImage = CreateButton(btnShareImage_Click, "_loc_main_share");
            btnReturnImageText = CreateButton(btnReturnImageText_Click, "_loc_main_show_text");
            var imageButtons = FillGrid(new Grid(), Orientation.Horizontal,
                btnCloseImage, btnReloadImage, imageSlider, btnBookmarkImage, btnCopyImage, btnShareImage, btnReturnImageText);

            imageGrid = FillGrid(new Grid(), Orientation.Vertical, imgZoom, imageButtons);
            imageGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            AddBusyIndicator(imageGrid, nameof(ViewModel.IsImageTranslationBusy));

            translateGrid = FillGrid(new Grid(), Orientation.Vertical, siteGrid, layoutGrid);
            translateGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            translateGrid.Children.Add(Place(imageGrid, 1, 0));

            // History
            txtOneLineDummy = new TextBlock();
            historyListBox = new ListBox
            {
                ItemTemplate = CreateStorageItemTemplate(favouriteHistory_MouseLeftButtonDown, deleteHistoryItem_MouseLeftButtonDown)
            };
            historyListBox.ContextMenuOpening += historyMenu_ContextMenuOpening;
            historyListBox.KeyDown += historyListBox_KeyDown;
            historyListBox.PreviewMouseLeftButtonDown += historyListBox_MouseLeftButtonDown;
            historyListBox.SelectionChanged += historyListBox_SelectionChanged;

            historyAddToBookmarks = CreateMenuItem(historyAddToBookmarks_Click, "_loc_main_add_bookmark");
            historyRemoveFromBookmarks = CreateMenuItem(historyRemoveFromBookmarks_Click, "_loc_main_remove_bookmark");
            historyDeleteItem = CreateMenuItem(historyDeleteItem_Click, "_loc_main_delete");
            historySeparator = new Separator();
            historyDeleteAllItems = CreateMenuItem(historyDeleteAllItems_Click, "_loc_main_delete_all");
            historySyncBookmarks = CreateMenuItem(miSyncBookmarks_Click, "_loc_main_sync_bookmarks");
            historyMenu = new ContextMenu();
            historyMenu.Items.Add(historyAddToBookmarks);
            historyMenu.Items.Add(historyRemoveFromBookmarks);
            historyMenu.Items.Add(historyDeleteItem);
            historyMenu.Items.Add(historySeparator);
            historyMenu.Items.Add(historyDeleteAllItems);
            historyMenu.Items.Add(historySyncBookmarks);
            historyListBox.ContextMenu = historyMenu;

            txtHistoryPrompt = new Border { ContextMenu = new ContextMenu() };
            txtHistoryPrompt.ContextMenu.Items.Add(CreateMenuItem(miSyncBookmarks_Click, "_loc_main_sync_bookmarks"));
            txtHistoryPrompt.ContextMenuOpening += txtHistoryPrompt_ContextMenuOpening;

            historyGrid = new Grid();
            historyGrid.Children.Add(txtOneLineDummy);
            historyGrid.Children.Add(historyListBox);
            historyGrid.Children.Add(txtHistoryPrompt);

            // Bookmarks
            bookmarksGrid = new Grid { ContextMenu = new ContextMenu() };
            bookmarksGrid.ContextMenu.Items.Add(CreateMenuItem(miSyncBookmarks_Click, "_loc_main_sync_bookmarks"));

            bookmarksListBox = new ListBox
            {
                ItemTemplate = CreateStorageItemTemplate(favouriteBookmarks_MouseLeftButtonDown, deleteBookmark_MouseLeftButtonDown)
            };
            bookmarksListBox.ContextMenuOpening += bookmarksMenu_ContextMenuOpening;
            bookmarksListBox.KeyDown += historyListBox_KeyDown;
            bookmarksListBox.PreviewMouseLeftButtonDown += historyListBox_MouseLeftButtonDown;
            bookmarksListBox.SelectionChanged += historyListBox_SelectionChanged;

            bookmarksRemoveFromBookmarks = CreateMenuItem(bookmarksRemoveFromBookmarks_Click, "_loc_main_remove_bookmark");
            bookmarksSeparator = new Separator();
            bookmarksDeleteAllItems = CreateMenuItem(bookmarksDeleteAllItems_Click, "_loc_main_delete_all");
            bookmarksSyncBookmarks = CreateMenuItem(miSyncBookmarks_Click, "_loc_main_sync_bookmarks");
            bookmarksMenu = new ContextMenu();
            bookmarksMenu.Items.Add(bookmarksRemoveFromBookmarks);
            bookmarksMenu.Items.Add(bookmarksSeparator);
            bookmarksMenu.Items.Add(bookmarksDeleteAllItems);
            bookmarksMenu.Items.Add(bookmarksSyncBookmarks);
            bookmarksListBox.ContextMenu = bookmarksMenu;

            txtBookmarksPrompt = new Border { ContextMenu = new ContextMenu() };
            txtBookmarksPrompt.ContextMenu.Items.Add(CreateMenuItem(miSyncBookmarks_Click, "_loc_main_sync_bookmarks"));
            txtBookmarksPrompt.ContextMenuOpening += txtHistoryPrompt_ContextMenuOpening;

            bookmarksGrid.Children.Add(bookmarksListBox);
            bookmarksGrid.Children.Add(txtBookmarksPrompt);

            // Storage panel
            btnHistory = WithText(new ToggleButton { IsChecked = true }, "_loc_main_history");
            btnHistory.Click += btnHistory_Click;
            btnDictionary = WithText(new ToggleButton(), "_loc_main_dictionary");
            btnDictionary.Click += btnDictionary_Click;
            btnBookmarks = WithText(new ToggleButton(), "_loc_main_bookmarks");
            btnBookmarks.Click += btnBookmarks_Click;
            var storageButtons = FillGrid(new Grid(), Orientation.Horizontal, btnHistory, btnDictionary, btnBookmarks);

            dictionaryControl = new DictionaryControlNew();

            storageGrid = FillGrid(new Grid(), Orientation.Vertical, storageButtons, historyGrid);
            storageGrid.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
            storageGrid.Children.Add(Place(bookmarksGrid, 1, 0));
            storageGrid.Children.Add(Place(dictionaryControl, 1, 0));
            AddBusyIndicator(storageGrid, nameof(ViewModel.IsStorageBusy));

            // Main grid
            translateColumn = new ColumnDefinition();
            sideColumn = new ColumnDefinition { Width = GridLength.Auto };
            mainGrid = new Grid();
            mainGrid.ColumnDefinitions.Add(translateColumn);
            mainGrid.ColumnDefinitions.Add(sideColumn);
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition());
            mainGrid.Children.Add(Place(toolsGrid, 0, 0));
            Grid.SetColumnSpan(toolsGrid, 2);
            mainGrid.Children.Add(Place(textFormatGrid, 1, 0));
            mainGrid.Children.Add(Place(translateGrid, 2, 0));
            mainGrid.Children.Add(Place(storageGrid, 1, 1));
            Grid.SetRowSpan(storageGrid, 2);

            mainGrid.SetBinding(IsEnabledProperty, new Binding(nameof(ViewModel.IsMainScreenEnabled)) { Source = ViewModel });

            // The document progress holds the main grid, not the other way round: the grid is
            // disabled while a translation runs, and the cancel button must stay enabled.
            var fileBusyIndicator = new FileBusyIndicator { Content = mainGrid, CancelCommand = ViewModel.CancelTranslationCommand };
            fileBusyIndicator.SetBinding(FileBusyIndicator.IsBusyProperty, new Binding(nameof(ViewModel.IsFileTranslationInProgress)) { Source = ViewModel });
            fileBusyIndicator.SetBinding(FileBusyIndicator.BusyTextProperty, new Binding(nameof(ViewModel.FileTranslationProgressText)) { Source = ViewModel });
            fileBusyIndicator.SetBinding(FileBusyIndicator.ProgressProperty, new Binding(nameof(ViewModel.FileTranslationProgress)) { Source = ViewModel });
            fileBusyIndicator.SetResourceReference(FileBusyIndicator.CancelButtonTextProperty, "_loc_cancel");
            Content = fileBusyIndicator;

            // Start with the texts one above the other, alignment on the source box, history in the
            // side panel, no site, image or engine shown, and the target buttons off until there is
            // a target text.
            viewStateControl.rightRadioButton.IsChecked = true;
            textAlignControl.CommandTarget = rtbSource;
            siteGrid.Visibility = sourceBrowserGrid.Visibility = targetBrowserGrid.Visibility = imageGrid.Visibility = translateResultGrid.Visibility =
                bookmarksGrid.Visibility = dictionaryControl.Visibility = Visibility.Collapsed;
            UpdateTargetButtons();
        }

        private static Button CreateButton(RoutedEventHandler click, string textKey)
        {
            // The label follows the resource key, so it changes with the interface language.
            var button = WithText(new Button(), textKey);
            button.Click += click;
            return button;
        }

        private static MenuItem CreateMenuItem(RoutedEventHandler click, string textKey)
        {
            var menuItem = WithText(new MenuItem(), textKey);
            menuItem.Click += click;
            return menuItem;
        }

        /// <summary>
        /// Shows the text of the resource key as the element's header (menu items) or content. It
        /// follows a change of the interface language.
        /// </summary>
        private static T WithText<T>(T element, string textKey) where T : FrameworkElement
        {
            // MenuItem is a HeaderedItemsControl and gets its Header set; every other element gets
            // ContentControl.ContentProperty. SetResourceReference works like DynamicResource, so
            // the text updates when the resource changes.
            element.SetResourceReference(element is HeaderedItemsControl ? HeaderedItemsControl.HeaderProperty : ContentControl.ContentProperty, textKey);
            return element;
        }

        private static T Place<T>(T element, int row, int column) where T : UIElement
        {
            // The row comes first: Place(verticalSplitter, 0, 1) puts it in row 0, column 1. The
            // element is returned so it can be added inline.
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        /// <summary>
        /// Lays a BusyIndicator over all rows of a pane, shown while the view model's flag is set.
        /// </summary>
        private void AddBusyIndicator(Grid pane, string isBusyPath)
        {
            var busyIndicator = new BusyIndicator();
            busyIndicator.SetBinding(BusyIndicator.IsBusyProperty, new Binding(isBusyPath) { Source = ViewModel });
            // Panes made only of overlaid children have no row definitions and get a span of 1;
            // imageGrid, with two rows, gets 2. Added last, the indicator lies above the pane's
            // other children.
            Grid.SetRowSpan(busyIndicator, Math.Max(1, pane.RowDefinitions.Count));
            pane.Children.Add(busyIndicator);
        }

        private static Grid FillGrid(Grid grid, Orientation orientation, params UIElement[] children)
        {
            // Each child goes to the next free index, then an Auto definition is added for it. For
            // example, three children laid out horizontally land in columns 0, 1 and 2, all Auto,
            // and callers afterwards set one of them to Star, as siteGrid does for the address
            // box. Counting starts from the definitions the grid already has.
            foreach (var child in children)
            {
                if (orientation == Orientation.Horizontal)
                {
                    Grid.SetColumn(child, grid.ColumnDefinitions.Count);
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                }
                else
                {
                    Grid.SetRow(child, grid.RowDefinitions.Count);
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                grid.Children.Add(child);
            }
            return grid;
        }

        /// <summary>
        /// History and bookmarks share this row layout: a favourite icon, the trimmed source text
        /// and a delete icon, both icons 16 units wide, with only the click handlers differing.
        /// Bindings use HistoryItem property names, so items need IsFavourite and
        /// SourceTextTrimmed.
        /// </summary>
        private static DataTemplate CreateStorageItemTemplate(MouseButtonEventHandler favouriteHandler, MouseButtonEventHandler deleteHandler)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var favourite = new FrameworkElementFactory(typeof(Image));
            favourite.AddHandler(UIElement.MouseLeftButtonDownEvent, favouriteHandler);
            // FavouriteConverter turns the IsFavourite value into the icon image, with "history"
            // as its parameter.
            favourite.SetBinding(Image.SourceProperty, new Binding(nameof(HistoryItem.IsFavourite)) { Converter = new FavouriteConverter(), ConverterParameter = "history" });
            favourite.SetValue(WidthProperty, 16d);
            panel.AppendChild(favourite);

            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(HistoryItem.SourceTextTrimmed)));
            panel.AppendChild(text);

            var delete = new FrameworkElementFactory(typeof(Image));
            delete.AddHandler(UIElement.MouseLeftButtonDownEvent, deleteHandler);
            // The bitmap is created once per template, so every row made from it shares the same
            // delete image.
            delete.SetValue(Image.SourceProperty, new BitmapImage(new Uri("pack://application:,,,/Translator.WPF;component/Resources/stop_small.png")));
            delete.SetValue(WidthProperty, 16d);
            panel.AppendChild(delete);

            return new DataTemplate { VisualTree = panel };
        }

        #endregion

    }
}
