/*
 * Shows a filterable list of languages through the "languagesCvs" CollectionViewSource resource,
 * which the ItemsSource setter feeds. Typing in the filter box stores the text in upper case and
 * calls UpdateLangListBox, which groups by GroupName only while the filter is empty, refreshes the
 * view and clears the selection while filtering. Each time the control becomes visible it
 * refreshes the view and moves the IsSelected flag in the Languages collection to the entry whose
 * Code matches the selected item. The list's SelectionChanged handler is detached during this work
 * and attached again afterwards, so these changes are not forwarded to callers.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Interaction logic for AgentLanguageSelectControl.xaml
    /// </summary>
    public partial class AgentLanguageSelectControl : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(AgentLanguageSelectControl));
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AgentLanguageSelectControl));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(AgentLanguageSelectControl));

        /// <summary>
        /// Raised from cmbLanguages_SelectionChanged; while it has no subscribers, SelectedItem is
        /// not updated from the list either.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set
            {
                SetValue(ItemsSourceProperty, value);
                // The view built from this source is what languagesListBox shows, and the filter
                // handler below is attached to it.
                LangCollection.Source = value;
                LangCollection.Filter += new FilterEventHandler(LangCollection_Filter);  
            }
        }
        public Predicate<object> FilterPredicate { get; set; }
        /// <summary>
        /// If FilterPredicate is null, only the typed filter applies. This handler makes the view's
        /// Filter non-null, so UpdateLangListBox never installs LanguageFilter: it is applied here.
        /// </summary>
        private void LangCollection_Filter(object sender, FilterEventArgs e)
        {
            var predicate = FilterPredicate;
            e.Accepted = (predicate == null || predicate(e.Item)) && LanguageFilter(e.Item);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set
            {
                SetValue(SelectedItemProperty, value);
                // The reference check stops a loop: cmbLanguages_SelectionChanged sets this
                // property from the list, so the list already holds the value and is not assigned
                // again.
                if (languagesListBox.SelectedItem != value)
                {
                    languagesListBox.SelectedItem = value;
                }
            }
        }

        private CollectionViewSource LangCollection => Resources["languagesCvs"] as CollectionViewSource;
        /// <summary>
        /// Null when the source is not a Languages collection.
        /// </summary>
        private Languages AllLanguages => LangCollection.Source as Languages;

        /// <summary>
        /// Selection captured when the control last became visible, used to find the matching entry
        /// by Code.
        /// </summary>
        private Language _beforeLanguage;
        /// <summary>
        /// Upper-cased filter text; null or empty means every item passes LanguageFilter.
        /// </summary>
        private string _filterString = string.Empty;

        public AgentLanguageSelectControl()
        {
            InitializeComponent();
            IsVisibleChanged += TrayLanguageSelectControl_IsVisibleChanged;         
        }       

        private void TrayLanguageSelectControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && languagesListBox.ItemsSource is CollectionView)
            {
                (languagesListBox.ItemsSource as CollectionView)?.Refresh();

                if (languagesListBox.SelectedItem != null)
                {
                    _beforeLanguage = languagesListBox.SelectedItem as Language;

                    // Only the first flagged language is cleared. For example, with the flag on
                    // "en" and "de" selected, "en" loses IsSelected and the entry with Code "de"
                    // gains it.
                    var current = AllLanguages.FirstOrDefault(l => l.IsSelected);
                    if (current != null)
                        current.IsSelected = false;

                    var newCurrent = AllLanguages.FirstOrDefault(l => l.Code == _beforeLanguage.Code);
                    if (newCurrent != null)
                        newCurrent.IsSelected = true;
                }

                // Removing before adding keeps exactly one subscription, however often visibility
                // changes.
                languagesListBox.SelectionChanged -= cmbLanguages_SelectionChanged;
                languagesListBox.SelectionChanged += cmbLanguages_SelectionChanged;
            }
            else
            {
                // A hidden control forwards no selection changes.
                languagesListBox.SelectionChanged -= cmbLanguages_SelectionChanged;
            }
        }

        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            _filterString = (sender as TextBox)?.Text.ToUpperInvariant();
    
            // For example, typing "fr" stores "FR", which turns grouping off; clearing the box
            // turns it back on.
            UpdateLangListBox(string.IsNullOrEmpty(_filterString));
        }

        public void UpdateLangListBox(bool isGrouped)
        {
            // Detached so that regrouping, refreshing and clearing the selection raise nothing
            // outward.
            languagesListBox.SelectionChanged -= cmbLanguages_SelectionChanged;

            if(isGrouped)
            {
                if (LangCollection.GroupDescriptions.Count == 0)                
                    LangCollection.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "GroupName" });
            }
            else
            {
                if (LangCollection.GroupDescriptions.Count > 0)                
                    LangCollection.GroupDescriptions.Clear();
            }

            // A filter is installed only when the view has none, so an existing filter is not
            // replaced.
            if (languagesListBox.ItemsSource is CollectionView cv && cv.Filter == null)
            {
                cv.Filter = LanguageFilter;
            }

            (languagesListBox.ItemsSource as CollectionView)?.Refresh();

            if (!isGrouped)
            {
                // While filtering, the earlier selection is dropped so the filtered list starts
                // with nothing selected.
                languagesListBox.SelectedItem = null;
            }

            languagesListBox.SelectionChanged += cmbLanguages_SelectionChanged;
        }

        private void cmbLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectionChanged != null)
            {
                SelectedItem = languagesListBox.SelectedItem;
                SelectionChanged(sender, e);
            }
        }
                
        /// <summary>
        /// Passes every item when the filter is empty. Otherwise it accepts a Language whose
        /// UpperName starts with the filter text and whose group is not the recent group. For
        /// example, "EN" accepts UpperName "ENGLISH", but only outside the recent group.
        /// </summary>
        private bool LanguageFilter(object item)
        {
            if (String.IsNullOrEmpty(_filterString))
            {
                return true;
            }
            else
            {
                Language lang = item as Language;
                return lang != null && lang.UpperName.StartsWith(_filterString) && lang.GroupName != MainWindowNew.RECENT_GROUP_NAME;
            }
        }

    }
}
