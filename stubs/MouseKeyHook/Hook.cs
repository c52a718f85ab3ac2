// Stand-in for MouseKeyHook (Gma.System.MouseKeyHook, not served), written from GlobalTextManager:
// Hook.GlobalEvents() and the three mouse events it subscribes to. A plain stand-in for a device
// hook: it installs no system-wide hook, so the events are kept but never raised.
using System;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event MouseEventHandler MouseDown;

        event MouseEventHandler MouseUp;

        event MouseEventHandler MouseDoubleClick;
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents() => new GlobalEvents();
    }

    internal sealed class GlobalEvents : IKeyboardMouseEvents
    {
        public event MouseEventHandler MouseDown;

        public event MouseEventHandler MouseUp;

        public event MouseEventHandler MouseDoubleClick;

        public void Dispose()
        {
        }
    }
}
