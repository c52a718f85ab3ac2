using System.Windows.Controls;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// A running busy indicator, shown while a lookup is in progress.
    /// </summary>
    public class WaiterControl : ProgressBar
    {
        public WaiterControl()
        {
            IsIndeterminate = true;
            Width = 60;
            Height = 6;
        }
    }
}
