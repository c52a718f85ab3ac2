/*
 * Shared enums for download state, settings and account tabs, taskbar edges and modifier keys,
 * plus the handler signature for captured text and its x and y position.
 */
using System;

namespace Evnelor.Translator.WPF
{
    public enum DownloadState
    { 
        NotInstalled,
        Downloading,
        Paused,
        Installed,
        HasUpdate,
        InQueue
    }

    public enum SettingsTabs
    {
        General, Offline, Account, Info, AppInfo
    }

    public enum AccountTabModes
    {
        Login, Create, Info
    }

    public enum TaskBarLocation
    {
        TOP, BOTTOM, LEFT, RIGHT
    }

    /// <summary>
    /// Bit flags, so combinations add up: Control | Shift is 6.
    /// </summary>
    [Flags]
    public enum ModKeys : uint
    {
        None = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Win = 8
    }

    public delegate void GlobalTextCapturedEventHandler(string text, double x, double y);
}
