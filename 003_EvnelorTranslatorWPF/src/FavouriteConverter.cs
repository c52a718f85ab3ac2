/*
 * Picks a star image path for a favourite flag. The ConverterParameter, compared
 * case-insensitively, selects the image set, and each branch returns the filled image when the
 * flag is true and the empty one when it is false.
 */
namespace Evnelor.Translator.WPF
{
    using System;
    using System.Windows;
    using System.Windows.Data;

    public class FavouriteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not bool, null included, return UnsetValue so the binding uses its
            // fallback.
            if (value is bool isFavourite)
            {
                var color = parameter?.ToString();
                if (string.Equals(color, "blue", StringComparison.InvariantCultureIgnoreCase))
                {
                    return isFavourite ? "Resources/starFilled.png" : "Resources/starEmpty.png";
                }
                else if (string.Equals(color, "gray", StringComparison.InvariantCultureIgnoreCase))
                {
                    return isFavourite ? "Resources/2019/star_add_bookmarks@2x.png" : "Resources/2019/star@2x.png";
                }
                else if (string.Equals(color, "targetTranslate", StringComparison.InvariantCultureIgnoreCase))
                {
                    // targetTranslate yields the same pair as gray, while history differs only in
                    // its empty-star image.
                    return isFavourite ? "Resources/2019/star_add_bookmarks@2x.png" : "Resources/2019/star@2x.png";
                }
                else if (string.Equals(color, "history", StringComparison.InvariantCultureIgnoreCase))
                {
                    return isFavourite ? "Resources/2019/star_add_bookmarks@2x.png" : "Resources/2019/star_history@2x.png";
                }

                // Used for a missing parameter or any value not matched above.
                return isFavourite ? "Resources/bt_star_1_ipad.png" : "Resources/bt_star_ipad.png";
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Supports only one-way bindings.
            throw new InvalidOperationException();
        }
    }
}
