namespace Evnelor.Translator.WPF.Views.ViewModels
{
    /// <summary>
    /// What the settings window shows besides the settings themselves.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private string _version;

        public string Version
        {
            get => _version;
            set
            {
                _version = value;
                NotifyPropertyChanged(nameof(Version));
            }
        }
    }
}
