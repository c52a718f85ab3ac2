/*
 * Checks that an image path names an existing embedded resource before a binding uses it,
 * returning either the path unchanged or UnsetValue.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Converters
{
    public class LanguageImageConverter : IValueConverter
    {
        /// <summary>
        /// Static and case-insensitive, so it is shared by every instance. Only paths that were
        /// found are cached, so a missing path is checked again on each call.
        /// </summary>
        private static readonly HashSet<string> ExistingResources = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var val = value as string;
            if (val != null)
            {
                if (ExistingResources.Contains(val))
                {
                    return value;
                }
                else
                {
                    // Example: "/Translator.WPF;component/Images/en.png" becomes "/Images/en.png",
                    // and Substring(1) passes "Images/en.png" to ResourceHelper. The original
                    // string is what gets returned and cached.
                    var relativeValue = val.Replace("/Translator.WPF;component", "");
                    if (relativeValue.Length > 1 && ResourceHelper.Instance.ResourceExists(relativeValue.Substring(1)))
                    {
                        ExistingResources.Add(val);
                        return value;
                    }
                }
            }

            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
