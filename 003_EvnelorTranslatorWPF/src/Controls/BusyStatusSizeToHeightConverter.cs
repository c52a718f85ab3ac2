/*
 * Maps a ring size to a pixel height for one-way bindings: Tiny 16, Small 25, Medium 50, Large 100
 * and Giant 150.
 */
using System;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Controls
{
    [ValueConversion(typeof(BusyStatusSize), typeof(Double))]
    class BusyStatusSizeToHeightConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws on null or on a value of another type. An integer outside the enum,
            // such as (BusyStatusSize)9, falls to the default of 32.
            var busySize = (BusyStatusSize)value;
            switch (busySize)
            {
                case BusyStatusSize.Tiny:
                    return 16d;
                case BusyStatusSize.Small:
                    return 25d;
                case BusyStatusSize.Medium:
                    return 50d;
                case BusyStatusSize.Large:
                    return 100d;
                case BusyStatusSize.Giant:
                    return 150d;
                default:
                    return 32d;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throws, so only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
