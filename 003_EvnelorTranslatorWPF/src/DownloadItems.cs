using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace Evnelor.Translator.WPF
{
    public class DownloadItems : ObservableCollection<WrappedDownloadItem>, INotifyPropertyChanged
    {
        private string _filter = null;

        private ListCollectionView _cvDataFilterName;
        private ListCollectionView _cvDataFull;


        /// <summary>
        /// Bindings should use View: the full view while the filter is null or empty, else the
        /// filtered view, with a change notification on each switch.
        /// </summary>
        public ListCollectionView View
        {
            get
            {
                return string.IsNullOrEmpty(_filter) ? _cvDataFull : _cvDataFilterName;
            }
            set
            {
                // Replaces only the full view; the filtered view is rebuilt by Filter.
                this._cvDataFull = value;
            }
        }

        public DownloadItems()
        {
            _cvDataFull = new ListCollectionView(this);
        }

        public CollectionView CVDataFilterName => _cvDataFilterName;

        public CollectionView CVDataDataFull => _cvDataFull;

        public void Filter(string value)
        {
            _filter = value;
            // A fresh view on every call, so its Filter starts null and the combined delegate is
            // just the name predicate. It keeps this call's value, which ResetFilter does not clear.
            _cvDataFilterName = new ListCollectionView(this);
            _cvDataFilterName.Filter = _cvDataFilterName.Filter + (p => ((WrappedDownloadItem)p).LanguageName.IndexOf(value, StringComparison.OrdinalIgnoreCase) > -1);
            this.OnPropertyChanged("View");
        }

        public void ResetFilter()
        {
            // The filtered view is left in place; View falls back to the full view because the
            // filter is now null.
            _filter = null;
            this.OnPropertyChanged("View");
        }

        protected override event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        // The collection's own Count and indexer notifications reach the handlers of this event.
        protected override void OnPropertyChanged(PropertyChangedEventArgs e) => this.PropertyChanged?.Invoke(this, e);
    }
}
