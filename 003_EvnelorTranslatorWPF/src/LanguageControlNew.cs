using System.Windows.Controls;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interface language picker of the settings window; its items are ComboBoxItems tagged with
    /// their CultureInfo.
    /// </summary>
    public class LanguageControlNew : ComboBox
    {
    }
}
