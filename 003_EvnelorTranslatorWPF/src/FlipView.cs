/*
 * Shows only the selected item by making every other item container Hidden rather than removing
 * it, so each container keeps its place in the layout. Containers get their visibility when they
 * are generated and again on each selection change, and on Loaded item 0 is selected if nothing is
 * selected yet.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Shows one item at a time, the selected one, on a FlipViewPanel; SelectedIndex turns the
    /// pages.
    /// </summary>
    public class FlipView : Selector
    {
        public FlipView()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(FlipViewPanel)));
            Loaded += (s, e) =>
            {
                if (SelectedIndex < 0 && Items.Count > 0)
                    SelectedIndex = 0;
            };
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            // A container made after the last selection change gets its visibility here, since the
            // loop in OnSelectionChanged only reaches containers that already exist.
            base.PrepareContainerForItemOverride(element, item);
            ((UIElement)element).Visibility = Equals(item, SelectedItem) ? Visibility.Visible : Visibility.Hidden;
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            for (var i = 0; i < Items.Count; i++)
            {
                if (ItemContainerGenerator.ContainerFromIndex(i) is UIElement container)
                    container.Visibility = i == SelectedIndex ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
