using System;
using System.Windows.Forms;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// The program's global hot-key hook, switched on and off by the translateLinks setting. Its
    /// message-only window receives the WM_HOTKEY messages of hot keys registered for it and
    /// raises KeyPressed with the modifiers and key.
    /// </summary>
    public sealed class KeyboardHook : NativeWindow, IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private static KeyboardHook _instance;

        private KeyboardHook()
        {
            CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
        }

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        public static void InitInstance()
        {
            _instance = _instance ?? new KeyboardHook();
        }

        public static void DisposeInstance()
        {
            _instance?.Dispose();
            _instance = null;
        }

        public void Dispose()
        {
            DestroyHandle();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                // lParam holds the modifiers in its low word and the virtual key in its high word.
                var lParam = m.LParam.ToInt64();
                KeyPressed?.Invoke(this, new KeyPressedEventArgs((ModKeys)(lParam & 0xFFFF), (Keys)((lParam >> 16) & 0xFFFF)));
            }
            base.WndProc(ref m);
        }
    }
}
