using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Evnelor.Translator.WPF
{
    // The rich-text format bar of the main window. Each control shows the format of the current
    // selection (SetTextToolbar); "mixed" selections leave a box as it is or unselected.

    /// <summary>
    /// Font family picker: the installed families by name, or any typed name.
    /// </summary>
    public class FontFamilyControlNew : ComboBox
    {
        public FontFamilyControlNew()
        {
            IsEditable = true;
            ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(s => s);
        }
    }

    /// <summary>
    /// Font size picker with the usual sizes (double items, 12 selected) or any typed size.
    /// </summary>
    public class FontSizeControlNew : ComboBox
    {
        public FontSizeControlNew()
        {
            IsEditable = true;
            ItemsSource = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            SelectedItem = 12d;
        }
    }

    /// <summary>
    /// Font weight picker; its items are FontWeight values.
    /// </summary>
    public class FontWeightControlNew : ComboBox
    {
        public FontWeightControlNew()
        {
            ItemsSource = new[] { FontWeights.Light, FontWeights.Normal, FontWeights.SemiBold, FontWeights.Bold };
        }
    }

    /// <summary>
    /// Italic toggle.
    /// </summary>
    public class FontStyleControlNew : ToggleButton
    {
        public FontStyleControlNew()
        {
            Content = "I";
            FontStyle = FontStyles.Italic;
        }

        public void UpdateState(TextRange textRange)
        {
            IsChecked = Equals(textRange.GetPropertyValue(TextElement.FontStyleProperty), FontStyles.Italic);
        }
    }

    /// <summary>
    /// Shows the text or background colour of the selection as its own background.
    /// </summary>
    public class ColorSelectControlNew : Button
    {
        public void UpdateState(TextRange textRange, DependencyProperty property)
        {
            Background = textRange.GetPropertyValue(property) as Brush;
        }
    }
}
