/*
 * Implements a single settings window. It loads stored toggles and voice speed into its controls,
 * writes each toggle back and records an analytics event when the user changes it, and drives an
 * account tab for sign-in, registration and logout through the activation service. The static
 * ShowSettingsWindow creates the window once, then on every call places it over the main window,
 * picks a tab and shows it. Closing only hides the window, and a hide handler then reapplies the
 * saved toggles to the main window and global hooks. SettingsHelper string keys are the shared
 * state read and written by the constructor, the checkbox handlers, OnClosing and the hide
 * handler. Account state decides which of three grids is visible and whether bookmark sync can be
 * switched on.
 */
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;
using Evnelor.Translator.WPF.Views.ViewModels;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Interop;
using System.Reflection;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;
using System.Windows.Input;
using System.Diagnostics.Eventing.Reader;
using System.Threading.Tasks;
using System.Globalization;
using System.Resources;

namespace Evnelor.Translator.WPF
{
    public partial class SettingsWindow : WindowBase, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Set only when sign-in or registration succeeds, then passed to DisplayUserInfo to switch
        /// the account tab to its info view.
        /// </summary>
        public UserInfo UserInfo { get; private set; }

        /// <summary>
        /// These services are resolved through GSP in the private constructor and kept for the
        /// window's lifetime.
        /// </summary>
        private readonly IAnalyticsService _analyticsService;
        private readonly IActivationService _activationService;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Creates the shared window on the first call and reuses it afterwards. Every call
        /// re-centers the window, selects a tab, refreshes the account view and shows it. Show is
        /// non-modal, so calling this while the window is already visible just reapplies the tab
        /// and position.
        /// </summary>
        public static void ShowSettingsWindow(SettingsTabs selectedTab = SettingsTabs.General, AccountTabModes? accountTabMode = null)
        {
            // Null when the application's main window is not a MainWindowNew; the new window then
            // has no owner and the positioning block below is skipped.
            var mainWindow = Application.Current.MainWindow as MainWindowNew;

            if (_instance == null)
            {
                _instance = new SettingsWindow
                {
                    Owner = mainWindow,
                    ShowInTaskbar = false
                };

                // Attached only once, when the instance is created. OnClosing cancels the close
                // and collapses the window, so this handler runs every time the user leaves
                // settings, and the hidden branch applies the saved toggles at that point.
                _instance.IsVisibleChanged += async (sender, e) =>
                {
                    if (!_instance.IsVisible)
                    {
                        // Each block acts only when the stored value parses as a bool, so a
                        // missing or unreadable setting leaves that feature in its current state.
                        // The same out variable is reused for every key.
                        if (bool.TryParse(SettingsHelper.GetSetting("translateSelectedText"), out var isTranslateConvenient))
                        {
                            // Selected-text translation needs both the toggle and a paid version.
                            // If either is missing, the global text manager is disposed, even when
                            // the toggle itself is on.
                            if (isTranslateConvenient && await GSP.Get<Common.ISettingsService>().GetIsPaidVersion())
                            {
                                GlobalTextManager.Instance.Initialize();
                            }
                            else
                            {
                                GlobalTextManager.Instance.Dispose();
                            }
                        }

                        if (bool.TryParse(SettingsHelper.GetSetting("translateLinks"), out isTranslateConvenient))
                        {
                            if (isTranslateConvenient)
                            {
                                KeyboardHook.InitInstance();
                            }
                            else
                            {
                                KeyboardHook.DisposeInstance();
                            }
                        }

                        if (bool.TryParse(SettingsHelper.GetSetting("translateByEnter"), out isTranslateConvenient))
                        {
                            // With translate-by-Enter on, the source box stops accepting Return as
                            // a new line; with it off, Return is accepted again.
                            mainWindow.rtbSource.AcceptsReturn = !isTranslateConvenient;
                        }

                        // Only a stored true starts a sync; false does nothing here, and syncing
                        // is never stopped from this handler.
                        if (bool.TryParse(SettingsHelper.GetSetting("syncBookmarks"), out isTranslateConvenient) && isTranslateConvenient)
                        {
                            mainWindow.SyncBookmarks();
                        }
                    }
                };

            }

            if (mainWindow != null)
            {
                // Shrinks the settings window to the main window's size whenever it is larger in
                // either dimension.
                if (_instance.Width > mainWindow.Width)
                {
                    _instance.Width = mainWindow.Width;
                }

                if (_instance.Height > mainWindow.Height)
                {
                    _instance.Height = mainWindow.Height;
                }

                // Centering uses a fixed 560 by 700 size rather than the window's actual size. For
                // example, a main window with Left 100 and Width 1000 gives Left = 100 + 500 - 280
                // = 320.
                double finalWidth = 560;
                double finalHeight = 700;

                _instance.Left = mainWindow.Left + mainWindow.Width / 2 - finalWidth / 2;
                _instance.Top = mainWindow.Top + mainWindow.Height / 2 - finalHeight / 2;
            }

            // The tab index is the enum's integer value, so the order of SettingsTabs must match
            // the order of the tabs in the control.
            _instance.tabControl.SelectedIndex = (int)selectedTab;
            // An explicit mode is applied only for the Account tab. Any other case reads the
            // stored user info, and DisplayUserInfo derives the view from it; a null result leads
            // to the login view.
            if (selectedTab == SettingsTabs.Account && accountTabMode != null)
            {
                _instance.SetAccountView(accountTabMode.Value);
            }
            else
            {
                var userInfo = GSP.Get<Common.ISettingsService>()?.GetUserInfo();
                _instance.DisplayUserInfo(userInfo);
            }

            _instance.Show();
        }

        /// <summary>
        /// Implements IWin32Window so this WPF window can be passed as an owner to Windows Forms
        /// APIs. A new helper is built on each read, and the handle is zero until the native window
        /// exists.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;


        /// <summary>
        /// The single shared window. Closing is always cancelled in OnClosing, so once set this is
        /// never cleared.
        /// </summary>
        private static SettingsWindow _instance;
        /// <summary>
        /// Null until ShowSettingsWindow has created the window, which attaches its owner and hide
        /// handler only to an instance it creates itself.
        /// </summary>
        public static SettingsWindow Instance => _instance;
        private readonly IUpdatesManager _updatesManager = UpdatesManager.Instance;

        /// <summary>
        /// Data context of the account tab, holding the username, email and password that sign-in
        /// and registration read. The password is filled from code in txtPassword_PasswordChanged.
        /// </summary>
        private readonly AccountModel _accountModel = new AccountModel();
        /// <summary>
        /// Registration error code that is handled as "email already registered", where the user is
        /// offered password recovery instead of an error.
        /// </summary>
        private const string REGISTRATION_DUPLICATE_ERROR = "REGISTRATION__EMAIL_ALREADY_TAKEN";

        /// <summary>
        /// Filled by DisplayUserInfo and bound to the logout grid. It is re-notified after a
        /// language change.
        /// </summary>
        public UserLicenseInfoViewModel LicenseInfoViewModel { get; } = new UserLicenseInfoViewModel();

        /// <summary>
        /// Built-in link values used until UpdateInfoFromBackenster replaces the whole object. Here
        /// SupportEmail is not given the mailto prefix that a fetched config receives. LinkedInURL
        /// and SiteURL are left unset, so they stay null unless the fetched config supplies them.
        /// </summary>
        private BackensterConfig _backensterConfig = new BackensterConfig
        {
            PrivacyURL = "https://translator-app.example/privacy-policy/",
            SupportEmail = "https://translator-app.example/en/support",
            TermsAndConditionsURL = "https://translator-app.example/",
            MoreAppsURL = "https://translator-app.example/products/",
            FaqURL = "https://translator-app.example/support/",
            TwitterURL = "https://twitter.com/exampletranslatorapp",
            FacebookURL = "https://www.facebook.com/exampletranslatorapp/",
            InstagramURL = "https://www.instagram.com/exampletranslatorapp/",
            OpenSourceURL = "https://translator-app.example/en/",
            TelegramURL = "https://telegram.org/exampletranslatorapp",
        };


        /// <summary>
        /// Private, so instances come only from ShowSettingsWindow. The services and ViewModel are
        /// assigned before DataContext and InitializeComponent so that the XAML bindings find them
        /// already set.
        /// </summary>
        private SettingsWindow()
        {
            _analyticsService = GSP.Get<IAnalyticsService>();
            _activationService = GSP.Get<IActivationService>();
            _settingsService = GSP.Get<Common.ISettingsService>();
            ViewModel = new SettingsViewModel();

            DataContext = this;
            InitializeComponent();

            // Subscribes to a static event. The subscription lasts as long as the single window
            // does.
            SettingsService.OnLoginStatusChanged += OnLoginStatusChanged;

            // AdjustWindowSize runs each time the window is activated, not only on the first show.
            Activated += (s, e) => AdjustWindowSize();

            // Stored values are loaded before the Checked and Unchecked handlers are attached
            // further down. Filling the boxes here therefore does not write the values back or
            // record analytics events.
            if (Boolean.TryParse(SettingsHelper.GetSetting("translateSelectedText"), out var toggle)) cbTranslateSelectedText.IsChecked = toggle;
            if (Boolean.TryParse(SettingsHelper.GetSetting("showTransliteration"), out toggle)) cbShowTransliteration.IsChecked = toggle;
            if (Boolean.TryParse(SettingsHelper.GetSetting("syncBookmarks"), out toggle)) cbSyncronizeBookmarks.IsChecked = toggle;
            if (Boolean.TryParse(SettingsHelper.GetSetting("keepFormatting"), out toggle)) cbKeepFormatting.IsChecked = toggle;
            if (Boolean.TryParse(SettingsHelper.GetSetting("translateByEnter"), out toggle)) cbTranslateByEnter.IsChecked = toggle;
            if (Boolean.TryParse(SettingsHelper.GetSetting("highlightTranslate"), out toggle)) cbHighlightTranslate.IsChecked = toggle;

            // Voice speed is applied only when the stored value is an integer; otherwise the
            // slider keeps its XAML default.
            if (Int32.TryParse(SettingsHelper.GetSetting("voiceSpeed"), out Int32 value))
            {
                slVoiceSpeed.Value = value;
            }

            // The selection handler is detached while the list is filled, so marking the current
            // language as selected does not change App.Language, save settings or record an event.
            // It is reattached after the loop.
            cmbAppLanguage.SelectionChanged -= cmbAppLanguage_SelectionChanged;

            var curLanguage = App.Language;
            cmbAppLanguage.Items.Clear();
            foreach (var lang in App.Languages)
            {
                // Capitalizes the first letter of the native name with invariant rules; for
                // example "français" is shown as "Français". Tag keeps the CultureInfo that the
                // selection handler reads back.
                var item = new ComboBoxItem
                {
                    Content = lang.NativeName.Substring(0, 1).ToUpperInvariant() + lang.NativeName.Substring(1),
                    Tag = lang
                };

                cmbAppLanguage.Items.Add(item);
                item.IsSelected = lang.Equals(curLanguage);
            }

            cmbAppLanguage.SelectionChanged += cmbAppLanguage_SelectionChanged;

            // The rate button is always collapsed, so btnRate_Click is reachable only if something
            // else makes the button visible.
            btnRate.Visibility = Visibility.Collapsed;
            cbShowTransliteration.Checked += cbShowTransliteration_Checked;
            cbShowTransliteration.Unchecked += cbShowTransliteration_Checked;
            cbTranslateSelectedText.Checked += cbTranslateSelectedText_Checked;
            cbTranslateSelectedText.Unchecked += cbTranslateSelectedText_Checked;
            SubscribeSyncronizeBookmarksEvents();
            cbKeepFormatting.Checked += cbKeepFormatting_Checked;
            cbKeepFormatting.Unchecked += cbKeepFormatting_Checked;
            cbTranslateByEnter.Checked += cbTranslateByEnter_Checked;
            cbTranslateByEnter.Unchecked += cbTranslateByEnter_Checked;
            cbHighlightTranslate.Checked += cbHighlightTranslate_Checked;
            cbHighlightTranslate.Unchecked += cbHighlightTranslate_Checked;
            // The version shown in settings comes from the executing assembly's version.
            ViewModel.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();


            // The link config is fetched synchronously while the window is being constructed.
            UpdateInfoFromBackenster();

            // The account tab gets its own data context, separate from the window-level
            // DataContext set above.
            accountTab.DataContext = _accountModel;
        }

        /// <summary>
        /// A successful login turns off the registration offer; logging out leaves that setting
        /// unchanged.
        /// </summary>
        private void OnLoginStatusChanged(object sender, bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                SettingsHelper.SetShowRegistrationOffer(false);
            }
        }

        public SettingsViewModel ViewModel { get; }

        /// <summary>
        /// Must stay paired with UnsubscribeSyncronizeBookmarksEvents: two subscribes in a row
        /// would attach the handlers twice and record each change twice.
        /// </summary>
        private void SubscribeSyncronizeBookmarksEvents()
        {
            cbSyncronizeBookmarks.Checked += cbSyncronizeBookmarks_Checked;
            cbSyncronizeBookmarks.Unchecked += cbSyncronizeBookmarks_Checked;
        }

        private void UnsubscribeSyncronizeBookmarksEvents()
        {
            cbSyncronizeBookmarks.Checked -= cbSyncronizeBookmarks_Checked;
            cbSyncronizeBookmarks.Unchecked -= cbSyncronizeBookmarks_Checked;
        }

        /// <summary>
        /// Detaches only the bookmark-sync handlers while the action runs, so code can set that
        /// checkbox without saving it again or recording an event. Other checkboxes still fire. The
        /// finally block reattaches the handlers even if the action throws.
        /// </summary>
        private void WithDisabledEvents(Action action)
        {
            try
            {
                UnsubscribeSyncronizeBookmarksEvents();
                action.Invoke();
            }
            finally
            {
                SubscribeSyncronizeBookmarksEvents();
            }
        }

        /// <summary>
        /// Saves the toggles again and then cancels the close, collapsing the window instead. The
        /// single instance therefore survives, and its hide handler applies the settings.
        /// highlightTranslate is not written here and relies on its own handler.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            SettingsHelper.SetSetting("translateSelectedText", cbTranslateSelectedText.IsChecked == true);
            SettingsHelper.SetSetting("showTransliteration", cbShowTransliteration.IsChecked == true);
            SettingsHelper.SetSetting("syncBookmarks", cbSyncronizeBookmarks.IsChecked == true);
            SettingsHelper.SetSetting("keepFormatting", cbKeepFormatting.IsChecked == true);
            SettingsHelper.SetSetting("translateByEnter", cbTranslateByEnter.IsChecked == true);

            // A missing or unreadable stored speed parses as 0. For example, stored 100 and slider
            // 120.5 gives (int)120.5 = 120, which differs from 100, so 120 is saved and
            // "voice_speed:120%" is recorded.
            Int32.TryParse(SettingsHelper.GetSetting("voiceSpeed"), out int voiceSpeed);
            if (voiceSpeed != (int)slVoiceSpeed.Value)
            {
                SettingsHelper.SetSetting("voiceSpeed", (int)slVoiceSpeed.Value);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Change Voice Speed",
                    $"voice_speed:{(int)slVoiceSpeed.Value}%"
                );
            }

            e.Cancel = true;
            Visibility = Visibility.Collapsed;
            // Refreshes the settings part of the shared analytics info after the window is hidden.
            Misc.AnalyticsInfoExtensions.FillSettingsInfo(Translator.Services.Misc.AnalyticsInfo.Instance);
        }

        /// <summary>
        /// Concatenating with string.Empty shows the response's string form, or an empty text when
        /// the response is null. A non-null config replaces the built-in one as a whole, so any
        /// link it lacks becomes null.
        /// </summary>
        private void UpdateInfoFromBackenster()
        {
            var response = _activationService.GetBackensterConfig();
            txtBackenster.Text = response + string.Empty;

            var backensterConfig = response?.Config;
            if (backensterConfig != null)
            {
                _backensterConfig = backensterConfig;
                // Prefixes the fetched support address so that it can be opened as a mailto URI.
                _backensterConfig.SupportEmail = "mailto:" + backensterConfig.SupportEmail;

                // The language label and picker are made visible only when the fetched config
                // enables localization; otherwise they keep their XAML visibility.
                if (backensterConfig.EnableLocalization)
                {
                    lbAppLanguage.Visibility = cmbAppLanguage.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from another thread and returns, so the
        /// control updates below always run on the dispatcher. A non-empty email selects the info
        /// view and enables bookmark sync. Otherwise sync is unchecked and disabled and the login
        /// view is shown.
        /// </summary>
        private async void DisplayUserInfo(UserInfo userInfo)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    await Dispatcher.BeginInvoke(new Action<UserInfo>(DisplayUserInfo), userInfo);
                    return;
                }

                // Runs inside WithDisabledEvents so that unchecking sync for a signed-out user
                // does not overwrite the stored setting or record an analytics event.
                WithDisabledEvents(() =>
                {
                    if (!string.IsNullOrWhiteSpace(userInfo?.Email))
                    {
                        SetAccountView(AccountTabModes.Info);
                        cbSyncronizeBookmarks.IsEnabled = true;
                        lbSyncronizeBookmarks.IsEnabled = true;
                        hintSyncronizeBookmarks.Text = Application.Current.TryFindResource("_loc_intro_page5_description")?.ToString();
                    }
                    else
                    {
                        cbSyncronizeBookmarks.IsChecked = false;
                        cbSyncronizeBookmarks.IsEnabled = false;
                        lbSyncronizeBookmarks.IsEnabled = false;
                        hintSyncronizeBookmarks.Text = Application.Current.TryFindResource("SyncronizeTranslationHistoryHint")?.ToString();
                        SetAccountView(AccountTabModes.Login);
                    }
                });

                // License details are loaded after the view switch and only then bound to the
                // logout grid.
                await LicenseInfoViewModel.UpdateLicenseInfo(userInfo);
                gridAccountLogOut.DataContext = LicenseInfoViewModel;
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Handles both Checked and Unchecked. The HasValue guard skips the indeterminate state, so
        /// only a real on or off value is saved and recorded. The handlers below follow the same
        /// pattern.
        /// </summary>
        private void cbShowTransliteration_Checked(object sender, RoutedEventArgs e)
        {
            if (cbShowTransliteration.IsChecked.HasValue)
            {
                SettingsHelper.SetSetting("showTransliteration", (bool)cbShowTransliteration.IsChecked);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Transliteration - Switch",
                    "transliteration:" + (cbShowTransliteration.IsChecked.Value ? "on" : "off")
               );
            }
        }

        private void cbTranslateSelectedText_Checked(object sender, RoutedEventArgs e)
        {
            if (cbTranslateSelectedText.IsChecked.HasValue)
            {
                SettingsHelper.SetSetting("translateSelectedText", (bool)cbTranslateSelectedText.IsChecked);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "Translate selected text - Switch",
                    "translate_selected:" + (cbTranslateSelectedText.IsChecked.Value ? "on" : "off")
               );
            }
        }

        /// <summary>
        /// Also reached from programmatic changes unless those are wrapped in WithDisabledEvents.
        /// </summary>
        private void cbSyncronizeBookmarks_Checked(object sender, RoutedEventArgs e)
        {
            if (cbSyncronizeBookmarks.IsChecked.HasValue)
            {
                SettingsHelper.SetSetting("syncBookmarks", cbSyncronizeBookmarks.IsChecked.Value);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Syncronize bookmarks - Switch",
                    "syncronize_bookmarks:" + (cbSyncronizeBookmarks.IsChecked.Value ? "on" : "off")
               );
            }
        }

        private void cbKeepFormatting_Checked(object sender, RoutedEventArgs e)
        {
            if (cbKeepFormatting.IsChecked.HasValue)
            {
                SettingsHelper.SetSetting("keepFormatting", (bool)cbKeepFormatting.IsChecked);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Keep formatting when translating text - Switch",
                    "keep_formatting:" + (cbKeepFormatting.IsChecked.Value ? "on" : "off")
                );
            }
        }

        private void cbTranslateByEnter_Checked(object sender, RoutedEventArgs e)
        {
            if (cbTranslateByEnter.IsChecked.HasValue)
            {
                SettingsHelper.SetSetting("translateByEnter", (bool)cbTranslateByEnter.IsChecked);
                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Translate with Enter - Switch",
                    "use_enter:" + (cbTranslateByEnter.IsChecked.Value ? "on" : "off")
                );
            }
        }

        /// <summary>
        /// Turning highlighting off clears existing highlights in the main window at once. Turning
        /// it on only saves the setting.
        /// </summary>
        private void cbHighlightTranslate_Checked(object sender, RoutedEventArgs e)
        {
            if (cbHighlightTranslate.IsChecked.HasValue)
            {
                var isChecked = cbHighlightTranslate.IsChecked.Value;
                SettingsHelper.SetSetting("highlightTranslate", isChecked);
                if (!isChecked)
                {
                    if (Application.Current.MainWindow is MainWindowNew mainWindow)
                        mainWindow.ClearHightlightingInText();
                }

                _analyticsService.RecordEvent(
                    "Setting screen",
                    "General - Mark translated paragraphs - Switch",
                    "translated_paragraphs:" + (cbHighlightTranslate.IsChecked.Value ? "on" : "off")
                );
            }
        }

        /// <summary>
        /// A preview handler, so it runs before the checkbox toggles. It acts only when the box is
        /// currently off and the version is not paid: it asks for confirmation and starts a
        /// purchase on OK. No prompt appears when the main window is not a MainWindowNew.
        /// </summary>
        private async void cbTranslateSelectedText_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(cbTranslateSelectedText.IsChecked.HasValue && cbTranslateSelectedText.IsChecked.Value))
            {
                if (!await _settingsService.GetIsPaidVersion())
                {
                    if (Application.Current.MainWindow is MainWindowNew mainWindow)
                    {
                        var mbResult = MessageBox.Show(
                            this,
                            string.Format("{0}", Application.Current.TryFindResource("upgradeConfirmation")),
                            string.Format("{0}", Application.Current.TryFindResource("msgConfirmationTitle")),
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Question
                        );

                        var result = mbResult == MessageBoxResult.OK && await TranslateHelper.PurchaseFullVersion1(false, false);
                        if (result)
                        {
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignores items whose Tag is not a CultureInfo. Otherwise it switches the app language,
        /// persists it in the user settings, refreshes the license view model and records the
        /// language's English name.
        /// </summary>
        private void cmbAppLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedLangComboBoxItem = cmbAppLanguage.SelectedItem as ComboBoxItem;

            if (selectedLangComboBoxItem?.Tag is CultureInfo selectedLang)
            {
                App.Language = selectedLang;
                Properties.Settings.Default.SelectedLanguage = selectedLang;
                Properties.Settings.Default.Save();

                LicenseInfoViewModel.NotifyPropertiesChanged();

                _analyticsService.RecordEvent(
                   "Setting screen",
                   "General - Change Language",
                   "app_language:" + selectedLang.EnglishName
               );
            }
        }

        /// <summary>
        /// Prefers the stored user info and falls back to asking the activation service. The
        /// support dialog is modal and receives the email, which is null when neither source has a
        /// user.
        /// </summary>
        private async void btnSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _analyticsService.RecordEvent("Setting screen", "App info - Click Support Request");

                var userInfo = _settingsService.GetUserInfo();
                if (userInfo == null)
                {
                    userInfo = (await _activationService.GetUserInfo())?.Data;
                }

                var dlg = new SupportRequestWindow(userInfo?.Email)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };

                dlg.ShowDialog();
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// The string passed in becomes the prefix of the analytics event name, telling which tab
        /// the click came from.
        /// </summary>
        private async void btnPolicy_Click(object sender, RoutedEventArgs e)
        {
            await ShowPrivatePolicy("Account - Creating account");
        }

        private async void btnConditions_Click(object sender, RoutedEventArgs e)
        {
            await ShowTermsAndConditions("Account - Creating account");
        }

        private async void btnAppInfoConditions_Click(object sender, RoutedEventArgs e)
        {
            await ShowTermsAndConditions("App info");
        }

        private async void btnAppInfoPolicy_Click(object sender, RoutedEventArgs e)
        {
            await ShowPrivatePolicy("App info");
        }

        /// <summary>
        /// Opens the URL through the shell. The event is recorded only when Process.Start does not
        /// throw, because it comes after the call. The method contains no await, so it runs
        /// synchronously.
        /// </summary>
        private async Task ShowPrivatePolicy(string sourceTabName)
        {
            try
            {
                Process.Start(_backensterConfig.PrivacyURL);
                _analyticsService.RecordEvent("Setting screen", $"{sourceTabName} - Click Private Policy");
            }
            catch (Exception exc)
            {

            }
        }

        private async Task ShowTermsAndConditions(string sourceTabName)
        {
            try
            {
                Process.Start(_backensterConfig.TermsAndConditionsURL);
                _analyticsService.RecordEvent("Setting screen", $"{sourceTabName} - Click Terms and Conditions");
            }
            catch (Exception exc)
            {
            }
        }



        /// <summary>
        /// Only records the click.
        /// </summary>
        private void btnRate_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService.RecordEvent("Setting screen", "App info - Click Rate");
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so changes in nested selectors such as the
        /// language combo box also arrive here. The OriginalSource check keeps only the tab
        /// control's own changes.
        /// </summary>
        private async void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!Equals(e.OriginalSource, tabControl)) return;

            try
            {
                if (generalTab.IsSelected)
                {
                    _analyticsService.RecordEvent("Setting screen", "General");
                }
                else if (offlineTab.IsSelected)
                {
                    // The download banner is refreshed before the Offline event is recorded.
                    await UpdateDownloadLangControl();

                    _analyticsService.RecordEvent("Setting screen", "Offline");
                }
                else if (accountTab.IsSelected)
                {
                    _analyticsService.RecordEvent("Setting screen", GetAccountViewName());
                }
                else if (appInfoTab.IsSelected)
                {
                    _analyticsService.RecordEvent("Setting screen", "App Info");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses reflection to reach the WebBrowser's private ActiveX object and set its Silent
        /// property to true, which suppresses script error dialogs. If the field does not exist it
        /// does nothing. If the object is not created yet, it retries when the browser is Loaded.
        /// </summary>
        public void HideScriptErrors(WebBrowser wb)
        {
            FieldInfo fld = typeof(WebBrowser).GetField("_axIWebBrowser2",
                BindingFlags.Instance | BindingFlags.NonPublic);

            if (fld == null)
                return;

            var obj = fld.GetValue(wb);

            if (obj == null)
            {
                wb.Loaded += (o, s) => HideScriptErrors(wb);
                return;
            }

            obj.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, obj, new object[] { true });
        }

        private async void Hyperlink_OpenSource_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_backensterConfig.OpenSourceURL);
                _analyticsService.RecordEvent("Setting screen", "App info - Click Open Source");
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// The sender decides which link to open and which event to record; an unrecognized sender
        /// does neither. A link that is null or whitespace, such as an unset LinkedInURL, is
        /// recorded but not opened.
        /// </summary>
        private async void imgSocial_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var socialLink = null as string;
                if (sender == imgFacebook)
                {
                    socialLink = _backensterConfig.FacebookURL;
                    _analyticsService.RecordEvent("Setting screen", "App info - Click Facebook");
                }
                else if (sender == imgInstagram)
                {
                    socialLink = _backensterConfig.InstagramURL;
                    _analyticsService.RecordEvent("Setting screen", "App info - Click Instagram");
                }
                else if (sender == imgLinked)
                {
                    socialLink = _backensterConfig.LinkedInURL;
                    _analyticsService.RecordEvent("Setting screen", "App info - Click LinkedIn");
                }
                else if (sender == imgTwitter)
                {
                    socialLink = _backensterConfig.TwitterURL;
                    _analyticsService.RecordEvent("Setting screen", "App info - Click Twitter");
                }
                else if (sender == imgTelegram)
                {
                    socialLink = _backensterConfig.TelegramURL;
                    _analyticsService.RecordEvent("Setting screen", "App info - Click Telegram");
                }


                if (!string.IsNullOrWhiteSpace(socialLink))
                {
                    Process.Start(socialLink);
                }
            }
            catch (Exception exc)
            {
            }
        }
      
        /// <summary>
        /// Maps the visible account grid to its analytics screen name, with Info as the fallback.
        /// </summary>
        private string GetAccountViewName()
        {
            var mode = GetAccountViewMode();
            switch (mode)
            {
                case AccountTabModes.Login: return "Account - Cylania account";
                case AccountTabModes.Create: return "Account - Creating account";
            }

            return "Account - Info";
        }

        /// <summary>
        /// Sign-in wins if several grids are visible, then create; anything else counts as Info.
        /// </summary>
        private AccountTabModes GetAccountViewMode()
        {
            return gridAccountSignIn.Visibility == Visibility.Visible
                ? AccountTabModes.Login : (gridAccountCreate.Visibility == Visibility.Visible ? AccountTabModes.Create : AccountTabModes.Info);
        }

        /// <summary>
        /// Makes exactly one of the three account grids visible. The screen event is recorded only
        /// when the mode really changes while the account tab is selected. For example, Login to
        /// Create on the selected tab records "Account - Creating account".
        /// </summary>
        private void SetAccountView(AccountTabModes mode)
        {
            var oldMode = GetAccountViewMode();

            gridAccountSignIn.Visibility = mode == AccountTabModes.Login ? Visibility.Visible : Visibility.Collapsed;
            gridAccountCreate.Visibility = mode == AccountTabModes.Create ? Visibility.Visible : Visibility.Collapsed;
            gridAccountLogOut.Visibility = mode == AccountTabModes.Info ? Visibility.Visible : Visibility.Collapsed;

            if (oldMode != mode && accountTab.IsSelected)
            {
                _analyticsService.RecordEvent("Setting screen", GetAccountViewName());
            }
        }

        private void Hyperlink_CreateAccount_Click(object sender, RoutedEventArgs e)
        {
            SetAccountView(AccountTabModes.Create);
        }

        private void Hyperlink_SignIn_Click(object sender, RoutedEventArgs e)
        {
            SetAccountView(AccountTabModes.Login);
        }

        /// <summary>
        /// Records the click, then opens the fixed password-recovery page in the browser rather
        /// than calling RestorePassword.
        /// </summary>
        private async void Hyperlink_ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Click Restore password");

            await ShellHelper.LaunchUrlAsync("https://translator-app.example/billing/auth/forgot-password");
        }

        /// <summary>
        /// Stops with a warning when the email fails validation. A null response from the service
        /// is treated as failure; any other response counts as "password sent".
        /// </summary>
        private async Task RestorePassword(string email)
        {
            if (!Extensions.IsValidEmailAddress(email))
            {
                MessageBox.Show(
                   this,
                   string.Format("{0}", Application.Current.TryFindResource("_loc_support_request_correct")),
                   string.Format("{0}", Application.Current.TryFindResource("msgWarningTitle")),
                   MessageBoxButton.OK,
                   MessageBoxImage.Exclamation
               );
                return;
            }

            var response = await _activationService.RecoverPassword(email);
            if (response != null)
            {
                MessageBox.Show(
                    this,
                    string.Format("{0}", Application.Current.TryFindResource("RegistrationPasswordSent")),
                    string.Format("{0}", Application.Current.TryFindResource("msgInfoTitle")),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            else
            {
                MessageBox.Show(
                   this,
                   string.Format("{0}", Application.Current.TryFindResource("OperationFailed")),
                   string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                   MessageBoxButton.OK,
                   MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// The email warning's visibility follows the email box's own validity, but the login
        /// request is sent only when the whole sign-in grid is valid. Success requires a response
        /// with no error message and a user in its data.
        /// </summary>
        private async void button_SignInClick(object sender, RoutedEventArgs e)
        {
            _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Click Login button");

            bool sucess = false;
            try
            {
                grid_EmailValidSignIn.Visibility = tb_email_signin.IsValid() ? Visibility.Collapsed : Visibility.Visible;

                if (gridAccountSignIn.IsValid() && _accountModel != null)
                {
                    var response = await _activationService.Login(_accountModel.Email, _accountModel.Password);
                    if (response != null && response.ErrorMessage == null)
                    {
                        var userInfo = response.Data?.User;
                        if (userInfo != null)
                        {
                            UserInfo = response.Data?.User;
                            sucess = true;
                        }
                        else
                        {
                            MessageBox.Show(
                                Application.Current.MainWindow,
                                string.Format("{0}", Application.Current.TryFindResource("_loc_bad_username_or_pass")),
                                string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );

                            // Two separate error events are recorded here, one with the error code
                            // and one with a plain "error" label.
                            _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Error Alert", new Dictionary<string, object> { ["error_code"] = response.ErrorCode });
                            _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Error Alert", "error");
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            Application.Current.MainWindow,
                            string.Format("{0}", Application.Current.TryFindResource("_loc_bad_username_or_pass")),
                            string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );

                        // The response may be null in this branch, hence the null-conditional
                        // reads for the error details.
                        _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Error Alert", new Dictionary<string, object> { ["error"] = response?.ErrorMessage, ["error_code"] = response?.ErrorCode });
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.Format("{0}", Application.Current.TryFindResource("_loc_bad_username_or_pass")),
                    string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Error Alert", new Dictionary<string, object> { ["error"] = ex.Message });
            }

            // Post-login steps run only on success: refresh the analytics identity and the banner,
            // record the sign-in, show the user, then turn on bookmark sync. The sync setting is
            // saved directly, and the checkbox is set with its handlers detached so no second save
            // or event occurs.
            if (sucess)
            {
                await _analyticsService.UpdateIdentity();
                await UpdateDownloadLangControl();

                _analyticsService.RecordEvent("Signin", null, new Dictionary<string, object> { ["type"] = "Email" });

                if (UserInfo != null)
                {
                    DisplayUserInfo(UserInfo);
                }

                SettingsHelper.SetSetting("syncBookmarks", true);
                WithDisabledEvents(() => cbSyncronizeBookmarks.IsChecked = true);
            }
        }

        /// <summary>
        /// Awaited after tab switches, sign-in, logout and registration so the download banner
        /// follows the current activation state.
        /// </summary>
        private Task UpdateDownloadLangControl()
        {
            return Task.Run(async () =>
            {
                var activationInfo = await _settingsService.GetActivationInfo();
                // The upgrade banner is for unpaid users: a null or false IsActivated shows it.
                downloadLangControl.IsDownloadBannerEnabled = activationInfo.IsActivated != true;
            });
        }

        /// <summary>
        /// The UI switches to the logged-out state before the service call. The identity and banner
        /// are refreshed only if logout succeeds. Whatever the result, the login view is shown and
        /// bookmark sync is turned off.
        /// </summary>
        private async void button_Logout_Click(object sender, RoutedEventArgs e)
        {
            _analyticsService.RecordEvent("Setting screen", "Account - Cylania account - Click Logout button");

            DisplayUserInfo(null);
            bool isSuccess = await _activationService.Logout();

            if (isSuccess)
            {
                await _analyticsService.UpdateIdentity();
                await UpdateDownloadLangControl();

                _analyticsService.RecordEvent("Logout", null, new Dictionary<string, object> { ["type"] = "Email" });
            }

            SetAccountView(AccountTabModes.Login);
            SettingsHelper.SetSetting("syncBookmarks", false);
            WithDisabledEvents(() => cbSyncronizeBookmarks.IsChecked = false);
        }

        private async void button_CreateAccount_OnClick(object sender, RoutedEventArgs e)
        {
            _analyticsService.RecordEvent("Setting screen", "Account - Click Create account button");

            bool success = false;
            try
            {
                // As in sign-in, the email warning follows the email box alone, while the request
                // needs the whole create grid to be valid.
                grid_EmailValidCreate.Visibility = tb_email_create.IsValid() ? Visibility.Collapsed : Visibility.Visible;

                if (gridAccountCreate.IsValid() && _accountModel != null)
                {
                    var response = await _activationService.RegisterUser(_accountModel.Username, _accountModel.Email, _accountModel.Password);
                    // Accepted responses have no error message and either no code or the duplicate
                    // code. For example, a null message with any other code falls to the error
                    // branch below.
                    if (response != null && response.ErrorMessage == null && (response.ErrorCode == null || response.ErrorCode == REGISTRATION_DUPLICATE_ERROR))
                    {
                        // An error code can arrive without an error message. Any code is recorded,
                        // but only the duplicate-email code is handled here; others are errors below.
                        if (response.ErrorCode != null)
                        {
                            _analyticsService.RecordEvent("Setting screen", "Account - Creating account - Error Alert", new Dictionary<string, object> { ["error_code"] = response.ErrorCode });
                        }

                        if (response.ErrorCode == REGISTRATION_DUPLICATE_ERROR)
                        {
                            // On Yes, a recovery request is sent and the "password sent" message
                            // is shown whatever the request returns.
                            var mbResult = MessageBox.Show(
                                this,
                                string.Format("{0}", Application.Current.TryFindResource("_loc_duplicate_email")),
                                string.Format("{0}", Application.Current.TryFindResource("msgInfoTitle")),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Information
                            );


                            if (mbResult == MessageBoxResult.Yes)
                            {
                                await _activationService.RecoverPassword(_accountModel.Email);

                                MessageBox.Show(
                                    this,
                                    string.Format("{0}", Application.Current.TryFindResource("RegistrationPasswordSent")),
                                    string.Format("{0}", Application.Current.TryFindResource("msgInfoTitle")),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information
                                );

                                _analyticsService.RecordEvent("Setting screen", "Account - Creating account - Restore Password");
                            }
                        }
                        else
                        {
                            // A response with neither an error message nor a code counts as a
                            // successful registration.
                            UserInfo = response?.Data?.User;
                            success = true;
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            this,
                            string.Format("{0}", Application.Current.TryFindResource("RegistrationUnknownError")),
                            string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );

                        _analyticsService.RecordEvent("Setting screen", "Account - Creating account - Error Alert", new Dictionary<string, object>()
                        {
                            ["error"] = response?.ErrorMessage,
                            ["error_code"] = response?.ErrorCode
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception during registration shows the bad-credentials message and records
                // the exception message.
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.Format("{0}", Application.Current.TryFindResource("_loc_bad_username_or_pass")),
                    string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                _analyticsService.RecordEvent("Setting screen", "Account - Creating account - Error Alert", new Dictionary<string, object> { ["error"] = ex.Message });
            }

            // Same follow-up as sign-in, except bookmark sync is left unchanged.
            if (success)
            {
                await _analyticsService.UpdateIdentity();
                await UpdateDownloadLangControl();

                _analyticsService.RecordEvent("Signup", null, new Dictionary<string, object> { ["type"] = "Email" });
                DisplayUserInfo(UserInfo);
            }
        }

        /// <summary>
        /// Copies the password into the account model on every change; sign-in and registration
        /// read it from there.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is Xceed.Wpf.Toolkit.WatermarkPasswordBox passwordBox)
            {
                _accountModel.Password = passwordBox.Password;
            }
        }

        /// <summary>
        /// Records the click even when no URL is configured, then returns without opening anything.
        /// </summary>
        private void btnMoreApps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _analyticsService.RecordEvent("Setting screen", "Account - Click Download All");
                var url = _backensterConfig?.MoreAppsURL;
                if (url == null) return;
                Process.Start(url);
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Delegates to the shared updates manager, which runs the update check with its own UI.
        /// </summary>
        private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            _updatesManager.CheckUpdateWithUI();
        }

        /// <summary>
        /// SiteURL is not in the built-in config, so it is set only when the fetched config
        /// provides it.
        /// </summary>
        private async void Hyperlink_Cylania_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_backensterConfig.SiteURL);
            }
            catch (Exception exc)
            {
            }
        }
    }
}
