/*
 * Runs a notification-area icon (Windows Forms) for a WPF app and a lazily created AgentWindow
 * popup, all through one shared instance reached via Instance. ShowTrayIcon builds the icon, its
 * context menu and its event handlers on the first call only; later calls just refresh the tooltip
 * and make the icon visible. Any click other than a right click toggles the popup at the physical
 * cursor position. Opening the context menu closes the popup and relabels the items from
 * application resources. The static menu handlers record an analytics event, and most then bring
 * the main window forward.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;

using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

using WinForms = System.Windows.Forms;

using WinPoint = System.Drawing.Point;

namespace Evnelor.Translator.WPF
{
    public class TrayHelper
    {
        WinForms.NotifyIcon _notifyIcon;
        AgentWindow _popup;
        /// <summary>
        /// Created on first access to Instance and never reset in this class.
        /// </summary>
        static TrayHelper _instance;        

        /// <summary>
        /// Reads the cursor in physical screen pixels, which is why the result goes to
        /// PixelLocation rather than Location.
        /// </summary>
        [DllImport("USER32.DLL", SetLastError=true)]
        static extern bool GetPhysicalCursorPos(ref WinPoint lpPoint);

        [DllImport("USER32.DLL")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Kept as fields so OnContextMenuPopup can relabel them; their click handlers are static,
        /// so they cannot touch instance state.
        /// </summary>
        readonly WinForms.MenuItem _mainWindowItem = new WinForms.MenuItem("Main window", mainWindow_Click);
        readonly WinForms.MenuItem _proVersionItem = new WinForms.MenuItem("Pro-version", proVersion_Click);
        readonly WinForms.MenuItem _settingsItem = new WinForms.MenuItem("Settings", settings_Click);
        readonly WinForms.MenuItem _aboutItem = new WinForms.MenuItem("About", about_Click);
        readonly WinForms.MenuItem _exitItem = new WinForms.MenuItem("Exit", exit_Click);

        public AgentWindow Popup
        {
            get
            {
                // Built on first access, with AllowsTransparency set right after construction and
                // before any IsOpen assignment.
                if (_popup == null)
                {
                    _popup = new AgentWindow();
                    _popup.AllowsTransparency = true;
                }

                return _popup;
            }
        }

        public static TrayHelper Instance =>  _instance ?? (_instance = new TrayHelper());

        TrayHelper()
        {
            
        }

        public void ShowTrayIcon()
        {
            // Creates the icon only once, so the menu and click handlers are never attached twice.
            if (_notifyIcon == null)
            {
                _notifyIcon = new WinForms.NotifyIcon
                {
                    Icon = Properties.Resources.logo,
                    Text = "Cylania Translator",
                    ContextMenu = new WinForms.ContextMenu(new[]
                    {
                        _mainWindowItem,
                        _proVersionItem,
                        _settingsItem,
                        _aboutItem,
                        new WinForms.MenuItem("-"),
                        _exitItem
                    }),
                };
                _notifyIcon.ContextMenu.Popup += OnContextMenuPopup;
                _notifyIcon.ContextMenu.Collapse += OnContextMenuCollapse;
                _notifyIcon.MouseClick += OnNotifyIconClick;
            }
            // Overwrites the initial tooltip with the resource lookup, which is null when the key
            // is missing.
            _notifyIcon.Text = System.Windows.Application.Current.TryFindResource("_loc_mac_cylania")?.ToString();
            _notifyIcon.Visible = true;
        }

        private void OnContextMenuCollapse(object sender, EventArgs e)
        {
        }

        public void HideTrayIcon()
        {
            // Only hides the icon; it is kept so ShowTrayIcon can show it again without
            // rebuilding.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
        }

        public async Task ShowPopup()
        {
            
            var workingArea = WinForms.Screen.PrimaryScreen.WorkingArea;
            
            // The working-area edges are passed through ConvertHelper.TransformFromPixels, and one
            // unit is taken off each so the point falls just inside the bottom-right corner; if
            // they convert to 1920 and 1040, the popup goes to (1919, 1039) through Location.
            var dpiwidth = ConvertHelper.TransformFromPixels(workingArea.Right);
            var dpiheight = ConvertHelper.TransformFromPixels(workingArea.Bottom);

            var x = dpiwidth - 1.0;
            var y = dpiheight - 1.0;

            Logger.Log?.Info($"Show Agent Params: ({x}, {y})" + $", WorkingArea - {WinForms.Screen.PrimaryScreen.WorkingArea}" +
                $", Bounds - {WinForms.Screen.PrimaryScreen.Bounds}, screen count - {WinForms.Screen.AllScreens.Length}");

            await ShowPopup(x, y, withTranslate: false, isPixelLocation: false);
        }

        /// <summary>
        /// isPixelLocation chooses PixelLocation or Location; both truncate to int, so 1919.7
        /// becomes 1919.
        /// </summary>
        public async Task ShowPopup(double x, double y, bool withTranslate = false, bool isPixelLocation = true)
        {
            // The popup is opened before its position is assigned.
            Popup.IsOpen = true;
            if (isPixelLocation)
            {
                Popup.PixelLocation = new WinPoint((int)x, (int)y);
            }
            else
            {
                Popup.Location = new WinPoint((int)x, (int)y);
            }

            if (withTranslate)
            {
                // Forces a fresh layout, waits 50 ms, then queues Translate at ApplicationIdle so
                // it runs after pending layout and render work.
                Popup.InvalidateArrange();
                Popup.InvalidateMeasure();
                Popup.InvalidateVisual();
                await Task.Delay(TimeSpan.FromMilliseconds(50));
                // The lambda is async void, so this await ends at the lambda's first await, not
                // when Translate completes.
                await Popup.Dispatcher.BeginInvoke(new Action(async () =>
                {                    
                    await Popup.Translate();
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        public void HidePopup()
        {
            Popup.IsOpen = false;
        }

        private void OnNotifyIconClick(object sender, WinForms.MouseEventArgs e)
        {
            // Right clicks are left to the context menu.
            if (e.Button != WinForms.MouseButtons.Right)
            {
                // Flips IsOpen and keeps the new value; the popup is repositioned only when it
                // opens.
                var popupState = Popup.IsOpen = !Popup.IsOpen;

                if (popupState)
                {
                    WinPoint position = new WinPoint();
                    GetPhysicalCursorPos(ref position);
                    Popup.PixelLocation = position;
                }
            }

        }

        private void OnContextMenuPopup(object sender, EventArgs e)
        {
            HidePopup();
            bool isFullVersion = false;
            if (!isFullVersion)
            {
                // Each label falls back to its current text when the resource key is missing.
                _proVersionItem.Text = System.Windows.Application.Current.TryFindResource("_loc_menu_purchase")?.ToString() ?? _proVersionItem.Text;
                _proVersionItem.Visible = true;
            }
            else
            {
                _proVersionItem.Visible = false;
            }
            _mainWindowItem.Text = System.Windows.Application.Current.TryFindResource("miMainWindow")?.ToString() ?? _mainWindowItem.Text;
            _settingsItem.Text = System.Windows.Application.Current.TryFindResource("_loc_menu_settings")?.ToString() ?? _settingsItem.Text;
            _aboutItem.Text = System.Windows.Application.Current.TryFindResource("settings_about")?.ToString() ?? _aboutItem.Text;
            _exitItem.Text = System.Windows.Application.Current.TryFindResource("miExit")?.ToString() ?? _exitItem.Text;
        }

        static void mainWindow_Click(object sender, EventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "tray", "mainWindow");

            // Acts only when the main window is a MainWindowNew, restoring its last visible state
            // before activating it.
            if (System.Windows.Application.Current.MainWindow is MainWindowNew mainWindow)
            {
                mainWindow.WindowState = mainWindow.LastVisibleState;
                mainWindow.Activate();
            }
        }

        static async void proVersion_Click(object sender, EventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "tray", "proVersion");

            // Brings the main window forward and closes any open settings window before starting
            // the purchase flow.
            mainWindow_Click(sender, e);
            SettingsWindow.Instance?.Close();
            await TranslateHelper.PurchaseFullVersion1(false, true);
        }

        static void settings_Click(object sender, EventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "tray", "settings");
            mainWindow_Click(sender, e);
            SettingsWindow.ShowSettingsWindow(SettingsTabs.General);
        }

        static void about_Click(object sender, EventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "tray", "about");
            mainWindow_Click(sender, e);
            SettingsWindow.ShowSettingsWindow(SettingsTabs.Info);
        }

        static void exit_Click(object sender, EventArgs e)
        {
            GSP.Get<IAnalyticsService>()?.RecordEvent("gui", "tray", "exit");
            // Exit closes the main window rather than calling Shutdown directly.
            Application.Current.MainWindow.Close();
        }

    }
}
