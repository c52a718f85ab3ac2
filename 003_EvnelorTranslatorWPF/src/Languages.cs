using System.Collections.Generic;
using System.Collections.ObjectModel;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// A language list the pickers bind to.
    /// </summary>
    public class Languages : ObservableCollection<Language>
    {
        public Languages()
        {
        }

        public Languages(IEnumerable<Language> languages) : base(languages)
        {
        }
    }
}
