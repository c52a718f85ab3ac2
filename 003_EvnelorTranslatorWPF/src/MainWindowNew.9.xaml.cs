using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// The handlers the code layout (MainWindowNew.6) wires that no other part holds, and the
    /// members the other parts call.
    /// </summary>
    public partial class MainWindowNew : WindowBase, IMainWindow
    {
        /// <summary>
        /// The eight "highlight" items of the text boxes' context menus stand for these parts of
        /// speech, in menu order.
        /// </summary>
        private static readonly string[] PARTS_OF_SPEECH = { "NOUN", "VERB", "ADJ", "ADV", "PRON", "DET", "ADP", "NUM" };

        private static readonly Brush PART_OF_SPEECH_BRUSH = new SolidColorBrush(Color.FromRgb(186, 232, 252));

        #region Text boxes

        private void textBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        /// <summary>
        /// With the translateByEnter setting the source box takes no line breaks, and Enter
        /// translates.
        /// </summary>
        private async void rtbSource_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !rtbSource.AcceptsReturn)
            {
                e.Handled = true;
                await TranslateCurrentItem();
            }
        }

        /// <summary>
        /// Typed or pasted text becomes SourceText; a rebuild by the program ("isRefreshed") does
        /// not. Edits of an open file mark it changed.
        /// </summary>
        private void rtbSource_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (rtbSource.Tag?.ToString() == "isRefreshed")
                return;
            SourceText = RichTextBoxHelper.GetTextFromDocument(rtbSource.Document);
            _fileHasChanges = _currentFile != null;
        }

        private void rtbTarget_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (rtbTarget.Tag?.ToString() == "isRefreshed")
                return;
            TargetText = RichTextBoxHelper.GetTextFromDocument(rtbTarget.Document);
        }

        /// <summary>
        /// The box with the selection is the one printed and formatted, and the format bar shows
        /// its format.
        /// </summary>
        private void rtbSource_SelectionChanged(object sender, RoutedEventArgs e)
        {
            textAlignControl.CommandTarget = _lastFocusedTextBox = rtbSource;
            SetTextToolbar(rtbSource);
        }

        private void txtTarget_SelectionChanged(object sender, RoutedEventArgs e)
        {
            textAlignControl.CommandTarget = _lastFocusedTextBox = rtbTarget;
            SetTextToolbar(rtbTarget);
        }

        /// <summary>
        /// The two boxes scroll together, as the two web pages do: to the same share of their
        /// length.
        /// </summary>
        private void rtbSource_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollAlong(e, rtbTarget);
        }

        private void rtbTarget_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollAlong(e, rtbSource);
        }

        private static void ScrollAlong(ScrollChangedEventArgs e, RichTextBox other)
        {
            if (e.VerticalChange != 0 && e.ExtentHeight > e.ViewportHeight)
                other.ScrollToVerticalOffset(e.VerticalOffset / (e.ExtentHeight - e.ViewportHeight) * (other.ExtentHeight - other.ViewportHeight));
        }

        /// <summary>
        /// A double-clicked word is looked up in the open dictionary panel, from the box's
        /// language into the other one.
        /// </summary>
        private void rtbSource_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LookUpSelectedWord(rtbSource, SourceLanguage, TargetLanguage);
        }

        private void txtTarget_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LookUpSelectedWord(rtbTarget, TargetLanguage, SourceLanguage);
        }

        private void LookUpSelectedWord(RichTextBox richTextBox, Language from, Language to)
        {
            // The box selects the word only after this preview event, so the lookup is queued.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                var word = richTextBox.Selection.Text.Trim();
                if (btnDictionary.IsChecked == true && !string.IsNullOrWhiteSpace(word))
                    dictionaryControl.GetDictionaryAndMeanings(word, from, to);
            }));
        }

        /// <summary>
        /// Without keepFormatting a paste brings plain text only.
        /// </summary>
        private void rtbSource_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!(bool.TryParse(SettingsHelper.GetSetting("keepFormatting"), out var keepFormatting) && keepFormatting)
                && e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                e.FormatToApply = DataFormats.UnicodeText;
            }
        }

        private void UpdateTargetButtons()
        {
            btnBookmark.IsEnabled = btnShare.IsEnabled = btnCopyTargetText.IsEnabled = !string.IsNullOrWhiteSpace(TargetText);
        }

        private async void btnSpeak_Click(object sender, RoutedEventArgs e)
        {
            var isSource = sender == btnSpeakSource;
            var language = isSource ? SourceLanguage : TargetLanguage;
            var text = isSource ? SourceText : TargetTextWithoutTransliteration;
            if (language == null || string.IsNullOrWhiteSpace(text))
                return;

            _analyticsService?.RecordEvent("Main screen", "Click Pronunciation", new Dictionary<string, object> { { isSource ? "language_from" : "language_to", language.Name } });
            await SpeakHelper.Instance.Speak(text, language, this);
        }

        private void btnStopSpeak_Click(object sender, RoutedEventArgs e)
        {
            if (SpeakHelper.Instance.State == SynthesizerState.Speaking)
                SpeakHelper.Instance.SpeakAsyncCancelAll();
            _analyticsService?.RecordEvent("Main screen", "Click Stop Pronunciation");
        }

        #endregion

        #region Format bar

        /// <summary>
        /// A choice in the format bar formats the selection of the box last used, or the word at
        /// its caret. SetTextToolbar also sets the pickers when the selection moves; that formats
        /// nothing, because the focus is not in the picker then.
        /// </summary>
        private void ApplyFormat(Control control, DependencyProperty property, object value)
        {
            if (value == null || control is Selector && !control.IsKeyboardFocusWithin)
                return;

            var richTextBox = _lastFocusedTextBox ?? rtbSource;
            GetTextRangeForFormatting(richTextBox).ApplyPropertyValue(property, value);
            richTextBox.Focus();
        }

        /// <summary>
        /// The colour buttons ask for a colour for the text or for its background.
        /// </summary>
        private void colorControl_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var color = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    ApplyFormat((Control)sender, sender == foregroundColorControl ? TextElement.ForegroundProperty : TextElement.BackgroundProperty, new SolidColorBrush(color));
                }
            }
        }

        #endregion

        #region Parts of speech

        /// <summary>
        /// Removes the part-of-speech highlighting from the box and unchecks the menu's items.
        /// </summary>
        private void ClearPartsOfSpeech(RichTextBox richTextBox, MenuItem menuItem)
        {
            richTextBox.Tag = "isRefreshed";
            new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd).ApplyPropertyValue(TextElement.BackgroundProperty, null);
            richTextBox.Tag = null;
            foreach (var item in menuItem.Items.OfType<MenuItem>())
                item.IsChecked = false;
        }

        /// <summary>
        /// Highlights every word of the text that the tagger gives the item's part of speech.
        /// </summary>
        private void HighlightPartsOfSpeech(MenuItem menuItem, RichTextBox richTextBox, string text, string twoLetterCode)
        {
            var index = (menuItem?.Parent as MenuItem)?.Items.IndexOf(menuItem) ?? -1;
            var tagger = GSP.Get<ITaggerService>();
            if (index < 0 || index >= PARTS_OF_SPEECH.Length || tagger == null || string.IsNullOrWhiteSpace(text))
                return;

            var words = tagger.Tag(text, twoLetterCode).Where(w => w.PartOfSpeech == PARTS_OF_SPEECH[index]).Select(w => Regex.Escape(w.Word)).Distinct().ToArray();
            if (words.Length > 0)
            {
                var regex = new Regex($@"\b(?:{string.Join("|", words)})\b");
                var ranges = new List<TextRange>();
                for (var position = richTextBox.Document.ContentStart; position != null; position = position.GetNextContextPosition(LogicalDirection.Forward))
                {
                    if (position.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
                        continue;
                    foreach (Match match in regex.Matches(position.GetTextInRun(LogicalDirection.Forward)))
                        ranges.Add(new TextRange(position.GetPositionAtOffset(match.Index), position.GetPositionAtOffset(match.Index + match.Length)));
                }

                richTextBox.Tag = "isRefreshed";
                foreach (var range in ranges)
                    range.ApplyPropertyValue(TextElement.BackgroundProperty, PART_OF_SPEECH_BRUSH);
                richTextBox.Tag = null;
            }
            menuItem.IsChecked = true;
        }

        #endregion

        #region Image view

        private void btnCloseImage_Click(object sender, RoutedEventArgs e)
        {
            imageGrid.Visibility = Visibility.Collapsed;
        }

        private void btnReloadImage_Click(object sender, RoutedEventArgs e)
        {
            OpenImage(_currentImageFileName);
        }

        /// <summary>
        /// The slider fades the translation away to show the original under it.
        /// </summary>
        private void imageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            imgTranslateResult.Opacity = 1 - (imageSlider.Value - imageSlider.Minimum) / (imageSlider.Maximum - imageSlider.Minimum);
        }

        private void btnBookmarkImage_Click(object sender, RoutedEventArgs e)
        {
            ToggleBookmark(btnBookmarkImage.DataContext as HistoryItem);
        }

        private void btnCopyImage_Click(object sender, RoutedEventArgs e)
        {
            if (imgTranslateResult.Source is BitmapSource image)
                Clipboard.SetImage(image);
            _analyticsService?.RecordEvent("Main screen", "Click Copy image");
        }

        private async void btnShareImage_Click(object sender, RoutedEventArgs e)
        {
            var image = imageGrid.Tag as TranslatedImage;
            await ShareText($"{Application.Current.TryFindResource("_loc_mac_cylania")}",
                $"{Application.Current.TryFindResource("txtSourceText")} \n{image?.SourceText} \n\n{Application.Current.TryFindResource("txtResult")} \n{image?.ResultText}");
            _analyticsService?.RecordEvent("Main screen", "Click Share image");
        }

        /// <summary>
        /// Leaves the image view with the recognised text and its translation in the text boxes.
        /// </summary>
        private void btnReturnImageText_Click(object sender, RoutedEventArgs e)
        {
            var image = imageGrid.Tag as TranslatedImage;
            imageGrid.Visibility = Visibility.Collapsed;
            SourceText = image?.SourceText;
            TargetText = image?.ResultText;
        }

        /// <summary>
        /// Inverts the colours of the image, keeping its transparency.
        /// </summary>
        private static BitmapSource InvertImage(BitmapSource image)
        {
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            for (var i = 0; i < pixels.Length; i++)
            {
                if (i % 4 != 3)
                    pixels[i] = (byte)(255 - pixels[i]);
            }
            return BitmapSource.Create(bgra.PixelWidth, bgra.PixelHeight, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        }

        #endregion

        #region History / bookmarks

        /// <summary>
        /// The star of a history or bookmark row adds it to or removes it from the bookmarks.
        /// </summary>
        private void favouriteHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = (e.Source as Image)?.DataContext as HistoryItem;
            _analyticsService?.RecordEvent("Main screen", item?.IsFavourite == true ? "History panel - Remove Bookmarks" : "History panel - Add Bookmarks", new Dictionary<string, object> { { "method", "star" } });
            ToggleBookmark(item);
        }

        private void favouriteBookmarks_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _analyticsService?.RecordEvent("Main screen", "Bookmarks panel - Remove item", new Dictionary<string, object> { { "method", "star" } });
            ToggleBookmark((e.Source as Image)?.DataContext as HistoryItem);
        }

        #endregion
    }
}
