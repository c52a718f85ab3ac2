using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Three toggles that show or hide the source pane (left), the target pane (centre) and the
    /// side panel (right); all start shown. Each toggle raises its event, with the toggle as the
    /// sender, for the user's click and for a check that the click's handler makes (hiding one
    /// pane shows the other), not for a change made in code otherwise (restoring the layout).
    /// </summary>
    public class DockStateControlNew : StackPanel
    {
        internal readonly ToggleButton leftButton;
        internal readonly ToggleButton centerButton;
        internal readonly ToggleButton rightButton;
        private bool _clicking;

        public DockStateControlNew()
        {
            Orientation = Orientation.Horizontal;
            leftButton = AddToggle((s, e) => HeaderChecked?.Invoke(s, e));
            centerButton = AddToggle((s, e) => FooterChecked?.Invoke(s, e));
            rightButton = AddToggle((s, e) => SidebarChecked?.Invoke(s, e));
        }

        public event RoutedEventHandler HeaderChecked;
        public event RoutedEventHandler FooterChecked;
        public event RoutedEventHandler SidebarChecked;

        private ToggleButton AddToggle(RoutedEventHandler changed)
        {
            var toggle = new ToggleButton { IsChecked = true };
            toggle.Click += (s, e) => { _clicking = true; changed(s, e); _clicking = false; };
            toggle.Checked += (s, e) => { if (_clicking) changed(s, e); };
            Children.Add(toggle);
            return toggle;
        }
    }
}
