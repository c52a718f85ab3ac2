/*
 * Sums the Size of every WrappedDownloadItem in a group and shows the total as whole megabytes,
 * such as "12mb".
 */
using System;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Converters
{
    public class TotalSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var group = value as CollectionViewGroup;
            if (group != null)
            {
                double size = 0;
                // Each Size is divided by 1048576 (2^20). Three items of 1572864 each give 4.5,
                // which Math.Round rounds to even, producing "4mb".
                foreach (WrappedDownloadItem item in group.Items)
                    size += item.Size / 1048576d;

                return $"{Math.Round(size)}mb";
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
