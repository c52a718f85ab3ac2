/*
 * Shows the wait cursor across the application for a using block, and on Dispose restores the
 * override that was active before. Nested instances must be disposed in reverse order.
 */
using System;
using System.Windows.Input;

namespace Evnelor.Translator.WPF.Controls
{
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _prev;

        public WaitCursor()
        {
            _prev = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _prev;
        }
    }
}
