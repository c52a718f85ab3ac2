/*
 * Static Windows helpers: open the OS language and keyboard settings, check the Windows version,
 * and bring another running process to the front. GetRunningInstance finds a process with the same
 * name as the current one but a different Id, and FocusProcessWindow then restores that process's
 * main window and focuses it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace Evnelor.Translator.WPF
{
  public static class CommonHelper
  {
        const int SW_SHOW = 5;
        /// <summary>
        /// SW_RESTORE (9) is the ShowWindow command that restores a minimized or maximized window
        /// to its normal size and place.
        /// </summary>
        const int SW_RESTORE = 9;
        const int SW_SHOWDEFAULT = 10;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(System.Runtime.InteropServices.HandleRef hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr WindowHandle);
        public static void OpenSpeechSettings()
    {
      try
      {

        // On Windows 10 the Settings app's region and language page opens through its URI.
        // Otherwise the Control Panel regional options open on the keyboard page.
        if (IsWindows10())
          Process.Start("ms-settings:regionlanguage");

        else
          Process.Start("control", @"/name Microsoft.RegionalAndLanguageOptions /page /p:""keyboard""");
      }
      catch (Exception ex)
      {
        // Both texts come from application resources. TryFindResource gives null for a missing
        // key, which string.Format renders as empty, so the box still shows the exception message.
        MessageBox.Show(string.Format("{0} {1}", Application.Current.TryFindResource("msgErrorContent"), ex.Message), string.Format("{0}", Application.Current.TryFindResource("_loc_alert_title_error")), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private static bool IsWindows7OrLower
    {
      get
      {
        int majorVersion = Environment.OSVersion.Version.Major;
        int minorVersion = Environment.OSVersion.Version.Minor;
        // The version is folded into one number. For example, 6.1 becomes 6 + 1/10.0 = 6.1, which
        // passes, and 6.2 becomes 6.2, which fails.
        double version = majorVersion + (minorVersion / 10.0);
        return version <= 6.1;
      }
    }

    public static bool IsWindows8OrHigher()
    {
      var version = Environment.OSVersion.Version;
      // Windows 8 reports 6.2, so 6.2 and up, or any major version above 6, counts.
      return (version.Major > 6) || ((version.Major == 6) && (version.Minor >= 2));
    }

    public static bool IsWindows10()
    {
      // A missing registry key or ProductName value makes this throw. In OpenSpeechSettings that
      // lands in the catch and shows the error box.
      using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
      {
        var productName = (string)rkey.GetValue("ProductName");
        return productName.StartsWith("Windows 10");
      }
    }

        public static void FocusProcessWindow(Process process)
        {
            if (process != null)
            {
                IntPtr hWnd = process.MainWindowHandle;

                // The window is restored first, so a minimized window is visible before it is made
                // the foreground window.
                ShowWindowAsync(new System.Runtime.InteropServices.HandleRef(null, hWnd), SW_RESTORE);
                SetForegroundWindow(hWnd);
            }
        }

        /// <summary>
        /// Returns the first process with the given name other than the caller, or null if there is
        /// none. A null or blank name falls back to the current process's own name.
        /// </summary>
        public static Process GetRunningInstance(string processName = null)
    {
      // find the current process
      Process currentProcess = Process.GetCurrentProcess();

      if (string.IsNullOrWhiteSpace(processName))
        processName = currentProcess.ProcessName;

      // get the list of all processes by that name
      Process[] processesByName = Process.GetProcessesByName(processName);
      // try to find the process with the different Id
      foreach (var process in processesByName)
      {
        // GetProcessesByName also lists the calling process, so it is skipped by Id.
        if (process.Id != currentProcess.Id)
        {
          return process;
        }
      }

      return null;
    }
  }
}
