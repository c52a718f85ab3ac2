/*
 * Gives a group header the image for the language of its first item by passing that item's
 * language image path through LanguageImageConverter. Empty groups and values that are not groups
 * yield UnsetValue.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Converters
{
    public class GroupLangImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var group = value as CollectionViewGroup;
            if (group != null && group.ItemCount > 0)
            {
                WrappedDownloadItem file = group.Items[0] as WrappedDownloadItem;
                // A missing item, language or path becomes an empty string, which
                // LanguageImageConverter answers with UnsetValue.
                return _languageImageConverter.Convert(file?.Item?.Language?.ImagePath ?? string.Empty, targetType, parameter, culture);
            }
            else
                return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        private static LanguageImageConverter _languageImageConverter = new LanguageImageConverter();
    }
}
