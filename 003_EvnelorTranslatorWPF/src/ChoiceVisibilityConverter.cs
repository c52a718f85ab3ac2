/*
 * Maps a nullable bool binding to Visibility: only true shows the element, while false and null
 * collapse it.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    public class ChoiceVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-null value that is not a bool throws InvalidCastException.
            bool? source = (bool?)value;
            
            return source.HasValue && source.Value ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Ignores its input and always returns false.
            return false;
        }
    }
}
