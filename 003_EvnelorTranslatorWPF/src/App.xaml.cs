/*
 * Starts the translator as a single WPF instance. Main hooks assembly resolution and crash
 * logging, then either focuses a copy that is already running or builds the App, creates the
 * services named in the config file, applies the UI language and runs the main window. While the
 * application is active, a dispatcher timer sends an analytics ping every ten seconds on its own
 * background thread. The static Language property swaps the merged localization resource
 * dictionary and raises LanguageChanged, and ApplyLocalization fills the static Languages list it
 * chooses from.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;
    using System.Xml.Linq;
    using Translator.Common;
    using Services;
    using System.IO;
    using System.ComponentModel;
    using WPF.Properties;
    using System.Windows.Threading;

    /// <summary>Interaction logic for App.xaml</summary>
    public partial class App : Application
    {
        private const int PingPeriodSec = 10;
        /// <summary>
        /// Started in the constructor and then started or stopped by Activated and Deactivated, so
        /// pings run only while the app is active, apart from the time before its first
        /// deactivation.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer = new DispatcherTimer { Interval = new TimeSpan(0,0,PingPeriodSec) };
        /// <summary>
        /// Static, and each ApplyLocalization call appends to it; nothing removes entries.
        /// </summary>
        private static readonly List<CultureInfo> _languages = new List<CultureInfo>();

        /// <summary>
        /// Mirrors the Activated and Deactivated events.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// Private, so only Main creates the App.
        /// </summary>
        private App()
        {
            InitializeComponent();

            Activated += App_Activated;
            Deactivated += App_Deactivated;
            _dispatcherTimer.Tick += dispatcherTimer_Tick;
            _dispatcherTimer.Start();

            Logger.Log?.Info("App Constructor finished");
        }

        [STAThread]
        private static void Main()
        {
            try
            {
                Logger.Log?.Info("Application Start");

                // These handlers are attached before anything else runs, so failures during
                // service loading or window creation are still logged.
                AppDomain.CurrentDomain.AssemblyResolve += HostLoadManager.Instance.AssemblyResolveHandler;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // A non-null result means another copy is running, and that copy's window is
                // focused instead of starting a second one.
                var process = CommonHelper.GetRunningInstance();
                if (process == null)
                {
                    // Setting the current directory to the executable's folder makes relative
                    // paths resolve against the install folder rather than the folder the app was
                    // launched from.
                    var codeBase = Assembly.GetExecutingAssembly().Location;                    
                    var path = Path.GetDirectoryName(codeBase);
                    if (Directory.Exists(path))
                        Environment.CurrentDirectory = path;

                    // OnExplicitShutdown keeps a window closed during startup from ending the app
                    // before the main window exists; it is switched to OnMainWindowClose just
                    // before Run.
                    var app = new App {ShutdownMode = ShutdownMode.OnExplicitShutdown};
                    LoadServices();
                    // Fire-and-forget, so startup does not wait on analytics.
                    Task.Run(() => GSP.Get<IAnalyticsService>()?.RecordPageView("App Open"));
                    var backensterConfig = GSP.Get<IActivationService>()?.GetBackensterConfig()?.Config;
                    // Localization is applied only when the activation config explicitly enables
                    // it; a missing config counts as disabled.
                    app.ApplyLocalization(backensterConfig?.EnableLocalization == true);

                    var window = new MainWindowNew();
                    app.MainWindow = window;
                    window.Closing += MainWindow_Closing;
                    app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    // Run blocks until shutdown, so the "Application Finish" log follows the close
                    // of the main window.
                    app.Run(window);
                }
                else
                {
                    Logger.Log?.Info("Another instance already running...");
                    CommonHelper.FocusProcessWindow(process);
                }
                Logger.Log?.Info("Application Finish");
            }
            catch (Exception e)
            {
                Logger.Log.Fatal(e.Message, e);
                GSP.Get<IAnalyticsService>()?.RecordException(e);
                // Shows the full exception text, including the stack trace.
                MessageBox.Show(e.ToString());
            }
        }

        private static void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordPageView("App Close");
            TrayHelper.Instance.HideTrayIcon();
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordException(e.Exception);
            Logger.Log?.Fatal("App crash", e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the as-cast passes null.
            GSP.Get<IAnalyticsService>()?.RecordException(e.ExceptionObject as Exception);
            Logger.Log?.Fatal("App crash", e.ExceptionObject as Exception);
        }

        public static event EventHandler LanguageChanged;
        public static List<CultureInfo> Languages => _languages;

        /// <summary>
        /// Each service element's type attribute is resolved with Type.GetType, and the type is
        /// created only if it has a public parameterless constructor; the instance is not kept
        /// here. An unresolvable name is skipped silently, but a missing attribute throws, which
        /// jumps to the catch and leaves the later services uncreated.
        /// </summary>
        private static void LoadServices()
        {
            try
            {
                Logger.Log?.Info("LoadServices");
                var cfgDoc = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                foreach (var item in cfgDoc.Descendants("service"))
                {
                    var val = item.Attribute("type").Value;
                    var type = Type.GetType(val);
                    if (type != null && type.GetConstructor(new Type[0]) != null)
                    {
                        Activator.CreateInstance(type);
                        Logger.Log?.InfoFormat("Service {0} created", type);
                    }
                }
            }
            catch (Exception e)
            {
                GSP.Get<IAnalyticsService>()?.RecordException(e);
                Logger.Log?.Error("LoadServices", e);
                // This runs before ApplyLocalization, so the resources come only from whatever
                // App.xaml merges; TryFindResource gives null for a missing key, which
                // interpolates as empty text.
                MessageBox.Show(
                    $"{Current.TryFindResource("msgErrorContent")} {e.Message}\n" +
                    $"{Current.TryFindResource("msgDetailsContent")} {e}",
                    $"{Current.TryFindResource("_loc_alert_title_error")}", MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        private void App_Activated(object sender, EventArgs e)
        {
            IsActive = true;
            _dispatcherTimer.Start();
        }

        private void App_Deactivated(object sender, EventArgs e)
        {
            IsActive = false;
            _dispatcherTimer.Stop();
        }

        /// <summary>
        /// Each tick starts a new thread. IsBackground keeps it from holding the process open at
        /// exit, and copying the cultures makes the ping use the UI thread's culture.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, object e)
        {
            // We use Thread instead Task for prevent  hang app when the internet cable is disconnected
            new Thread(() => { GSP.Get<IAnalyticsService>()?.RecordPing(); })
             {
                IsBackground = true,
                Name = $"{nameof(dispatcherTimer_Tick)} Thread",
                CurrentCulture = Thread.CurrentThread.CurrentCulture,
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture
             }.Start();
        }
        /// <summary>
        /// Reads the comma-separated availableLocales setting, for example "en, de ,fr" becomes en,
        /// de and fr after Trim, and logs and skips codes that CultureInfo rejects. When enabled,
        /// it matches the saved SelectedLanguage, or else the OS UI culture, against that list by
        /// two-letter code, so a saved de-AT picks de.
        /// </summary>
        public void ApplyLocalization(bool enableLocalization)
        {
            // Without the appSettings entry only English is offered.
            string[] locCodes = (SettingsHelper.GetSetting("availableLocales") ?? "en").Split(',');
            foreach (string locCode in locCodes)
            {
                try
                {
                    _languages.Add(new CultureInfo(locCode.Trim()));
                }
                catch (Exception)
                {
                    Logger.Log?.ErrorFormat("Language locale invalid: {0}", locCode);
                }
            }
            
            CultureInfo culture = null;
            if (enableLocalization)
            {
                culture = Settings.Default.SelectedLanguage ?? Thread.CurrentThread.CurrentUICulture;
                culture = _languages.FirstOrDefault(
                    x => string.Equals(x.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.InvariantCultureIgnoreCase));
            }

            // If there is no match, or localization is off, the DefaultLanguage setting is used
            // and then "en"; the result is cut to its neutral two-letter culture, so fr-CA becomes
            // fr.
            culture = culture ?? Settings.Default.DefaultLanguage ?? new CultureInfo("en");
            Language = new CultureInfo(culture.TwoLetterISOLanguageName);
        }

        private static CultureInfo _language;
        public static CultureInfo Language
        {
            get
            {
                // Until the first set, this falls back to the thread's UI culture.
                return _language ?? Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // Setting the culture already in use skips the dictionary reload and the event.
                if (Equals(value, _language)) return;

                try
                {
                    // Only the calling thread's cultures change, and they stay changed even if the
                    // dictionary swap below fails.
                    Thread.CurrentThread.CurrentCulture = value;
                    Thread.CurrentThread.CurrentUICulture = value;
                    var dict = new ResourceDictionary();
                    try
                    {
                        // If lang.xx.xaml cannot be loaded, assigning Source throws and the
                        // generic lang.xaml is used instead.
                        dict.Source = new Uri($"Localization/lang.{value.TwoLetterISOLanguageName}.xaml", UriKind.Relative);
                    }
                    catch (Exception)
                    {
                        dict.Source = new Uri($"Localization/lang.xaml", UriKind.Relative);
                    }

                    // The new dictionary goes into the old one's index, so its lookup precedence
                    // among the merged dictionaries does not change.
                    var oldDict = Current.Resources.MergedDictionaries.FirstOrDefault
                        (d => d.Source != null && d.Source.OriginalString.StartsWith("Localization"));

                    if (oldDict != null)
                    {
                        var index = Current.Resources.MergedDictionaries.IndexOf(oldDict);
                        Current.Resources.MergedDictionaries.Remove(oldDict);
                        Current.Resources.MergedDictionaries.Insert(index, dict);
                    }
                    else
                    {
                        Current.Resources.MergedDictionaries.Add(dict);
                    }
                    // Assigned only after the swap succeeds; any failure is only logged as a
                    // warning.
                    _language = value;
                    LanguageChanged?.Invoke(Current, new EventArgs());
                }
                catch (Exception e)
                {
                    Logger.Log.Warn(e.Message, e);
                }
            }
        }
    }
}
