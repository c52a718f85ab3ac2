/*
 * Panel that stacks every child over the full panel area, shifted by its Canvas.Left and
 * Canvas.Top values, so changing those offsets slides children in and out of view.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evnelor.Translator.WPF
{
    public class FlipViewPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            // Measure child UIElements
            foreach (UIElement child in this.InternalChildren)
            {
                if (child == null)
                    continue;
                child.Measure(availableSize);
            }

            return availableSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in this.InternalChildren)
            {
                double top = Canvas.GetTop(child);
                double left = Canvas.GetLeft(child);

                // Unset attached values read as NaN and are treated as 0. A child with Left of
                // -300 is arranged starting 300 pixels to the left of the panel.
                left = double.IsNaN(left) ? 0 : left;
                top = double.IsNaN(top) ? 0 : top;

                child.Arrange(new Rect(left, top, finalSize.Width, finalSize.Height));
            }

            return finalSize;
        }
    }
}
