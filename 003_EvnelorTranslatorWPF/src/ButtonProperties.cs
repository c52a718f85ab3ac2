/*
 * Registers two attached properties, Image and CornerRadius, that any element can carry so that a
 * style or template can read them. Each Get/Set pair only wraps GetValue and SetValue on the
 * registered property.
 */
using System.Windows;
using System.Windows.Media;

namespace Evnelor.Translator.WPF
{
    public class ButtonProperties
    {
        public static readonly DependencyProperty ImageProperty =
          DependencyProperty.RegisterAttached("Image", typeof(ImageSource),
            typeof(ButtonProperties), new UIPropertyMetadata(null));

        public static ImageSource GetImage(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(ImageProperty);
        }

        public static void SetImage(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(ImageProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so an element that never sets it reads the default
        /// CornerRadius, which is zero on every corner.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius),
            typeof(ButtonProperties));

        public static CornerRadius GetCornerRadius(DependencyObject obj)
        {
            return (CornerRadius)obj.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(DependencyObject obj, CornerRadius value)
        {
            obj.SetValue(CornerRadiusProperty, value);
        }
    }
}
