/*
 * Opens a prompt that shows the source text and fills its box with the current translation for the
 * user to correct. On OK, a non-blank correction is sent on a pool thread through
 * IOnlineTranslationService, together with both language codes, both texts and the engine name. A
 * missing service counts as a failure. A message then reports success or failure, and the window
 * closes.
 */
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// "Suggest a better translation": the user corrects the translation shown for the source
    /// text, and the correction goes to the backend with the engine that translated.
    /// </summary>
    public class SuggestWindow : TextPromptWindow
    {
        private readonly string _fromCode;
        private readonly string _toCode;
        private readonly string _sourceText;
        private readonly string _targetText;
        private readonly string _engine;

        public SuggestWindow(string fromCode, string toCode, string sourceText, string targetText, string engine)
            : base("_loc_suggest_title", sourceText, "_loc_suggest_send")
        {
            _fromCode = fromCode;
            _toCode = toCode;
            _sourceText = sourceText;
            _targetText = targetText;
            _engine = engine;
            TextBox.Text = targetText;
            TextBox.AcceptsReturn = true;
            TextBox.TextWrapping = TextWrapping.Wrap;
        }

        protected override async void OnOk()
        {
            var suggestion = TextBox.Text?.Trim();
            // A blank suggestion leaves the window open and sends nothing.
            if (string.IsNullOrWhiteSpace(suggestion))
                return;

            // Disabling the window keeps a second OK from sending again while the request runs.
            IsEnabled = false;
            var onlineTranslationService = GSP.Get<IOnlineTranslationService>();
            var sent = onlineTranslationService != null && await Task.Run(() =>
                onlineTranslationService.SuggestTranslation(_fromCode, _toCode, _sourceText, _targetText, suggestion, _engine));
            MessageBox.Show(this, Text(sent ? "_loc_suggest_thanks" : "sendRequestError"), Text("msgInfoTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }
}
