/*
 * Builds, for a CollectionViewGroup, a horizontal StackPanel holding one image per item. Each
 * image is loaded from the item's relative ImagePath and styled by the application resource
 * imgTypeStyle, and the panel itself is the converted value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Converters
{
    public class GroupTypesImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var group = value as CollectionViewGroup;
            if (group != null && group.ItemCount > 0)
            {
                // TryFindResource returns null when the key is absent, and the images are then
                // created without a style.
                var style = Application.Current.TryFindResource("imgTypeStyle") as Style;
                var stackPanel = new StackPanel() { Orientation = Orientation.Horizontal };

                // Every item must be a WrappedDownloadItem; otherwise the foreach cast throws
                // InvalidCastException.
                foreach (WrappedDownloadItem item in group.Items)
                {
                    var img = new Uri(item.ImagePath, UriKind.Relative);
                    stackPanel.Children.Add(new Image()
                    {
                        Source = new System.Windows.Media.Imaging.BitmapImage(img),
                        Style = style,
                        Margin = new Thickness(3)
                    });
                }
                return stackPanel;
            }
            else
                return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
