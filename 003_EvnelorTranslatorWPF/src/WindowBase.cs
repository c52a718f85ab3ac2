using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Base of the program's windows: keeps a window inside the working area of the screen it is
    /// on. With CanScale the content is scaled down to fit a screen smaller than the window
    /// instead of being cut.
    /// </summary>
    public class WindowBase : Window
    {
        public WindowBase()
        {
            Loaded += (s, e) => AdjustWindowSize();
        }

        public bool CanScale { get; set; }

        /// <summary>
        /// The working area of the window's screen, in device-independent units.
        /// </summary>
        public Rect GetScreenRect()
        {
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            return new Rect(fromDevice.Transform(new Point(area.Left, area.Top)), fromDevice.Transform(new Point(area.Right, area.Bottom)));
        }

        /// <summary>
        /// Moves the window back inside rect where it sticks out; a window larger than rect is
        /// aligned with its top-left corner.
        /// </summary>
        public void RelocateWindowIfNeed(Rect rect)
        {
            Left = Math.Max(rect.Left, Math.Min(Left, rect.Right - ActualWidth));
            Top = Math.Max(rect.Top, Math.Min(Top, rect.Bottom - ActualHeight));
        }

        /// <summary>
        /// Fits a normal (not maximized) window to the working area of its current screen.
        /// </summary>
        public void AdjustWindowSize()
        {
            if (WindowState != WindowState.Normal || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var rect = GetScreenRect();
            var scale = Math.Min(1, Math.Min(rect.Width / ActualWidth, rect.Height / ActualHeight));
            if (CanScale && scale < 1 && Content is FrameworkElement content)
                content.LayoutTransform = new ScaleTransform(scale, scale);
            if (ActualWidth > rect.Width)
                Width = rect.Width;
            if (ActualHeight > rect.Height)
                Height = rect.Height;
            RelocateWindowIfNeed(rect);
        }
    }
}
