using System.Windows;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Asks for the address of the web page to translate; closes with DialogResult true and
    /// Address set once a valid http(s) address is entered.
    /// </summary>
    public class OpenSiteDialog : TextPromptWindow
    {
        public OpenSiteDialog() : base("_loc_open_site_title", Text("_loc_open_site_prompt"), "_loc_open_site_translate")
        {
            TextBox.Text = "https://";
        }

        public string Address { get; private set; }

        protected override void OnOk()
        {
            var address = TextBox.Text?.Trim();
            if (!address.IsValidUrl())
            {
                MessageBox.Show(this, Text("InvalidUrlWarning"), Text("msgWarningTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Address = address;
            DialogResult = true;
        }
    }
}
