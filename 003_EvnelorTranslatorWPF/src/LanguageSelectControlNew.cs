/*
 * Turns an editable ComboBox into a search box over Language items. Each text change filters the
 * items by a case-insensitive match anywhere in their Name and opens the drop-down. QueryString
 * keeps the last non-empty query and is cleared when the control gets keyboard focus.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Language picker with a search box: typing filters the languages by name. QueryString is
    /// what was typed since the picker last got the focus.
    /// </summary>
    public class LanguageSelectControlNew : ComboBox
    {
        public LanguageSelectControlNew()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
            StaysOpenOnEdit = true;
            DisplayMemberPath = nameof(Common.Language.Name);
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnSearchTextChanged));
            GotKeyboardFocus += (s, e) => QueryString = string.Empty;
        }

        public string QueryString { get; private set; } = string.Empty;

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text equal to the selected language's own name, as after picking one, counts as no
            // query, so the filter is removed and the full list shows again.
            var query = Text == (SelectedItem as Language)?.Name ? string.Empty : Text;
            Items.Filter = string.IsNullOrEmpty(query)
                ? null
                : (Predicate<object>)(o => (o as Language)?.Name?.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
            if (!string.IsNullOrEmpty(query))
            {
                QueryString = query;
                IsDropDownOpen = true;
            }
        }
    }
}
