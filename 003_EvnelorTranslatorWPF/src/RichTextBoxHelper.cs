using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Pushes a bound string into the document one way. Edits made in the box are never written
    /// back to the property here.
    /// </summary>
    public class RichTextBoxHelper
    {
        /// <summary>
        /// Attached  property to which the text is bound
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text",
                typeof(string),
                typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// Typed to RichTextBox, so XAML can attach the property only to a RichTextBox.
        /// </summary>
        public static string GetText(RichTextBox d)
        {
            return (string)d.GetValue(TextProperty);
        }

        /// <summary>
        /// Set the attached property to which the text is bound
        /// </summary>
        /// <param name="d"></param>
        /// <param name="value"></param>
        public static void SetText(RichTextBox d, string value)
        {
            var oldValue = GetText(d);
            if (value != oldValue)
                d.SetValue(TextProperty, value);
        }


        /// <summary>
        /// A change in the source text has been detected - reflect the change in the target RichTextBox by redrawing the blocks
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var richTextBox = d as RichTextBox;
            var text = e.NewValue as string;
            // The Tag "isRefreshed" guards against re-entry during a rebuild. Tag is cleared to
            // null afterwards, so any other Tag value on the box is lost.
            if (richTextBox != null && text != null && richTextBox?.Tag?.ToString() != "isRefreshed")
            {
                string textBoxText =  GetTextFromDocument(richTextBox.Document);

                // TextRange text ends with a paragraph break, so trimming avoids a rebuild when
                // only outer whitespace differs.
                if (textBoxText.Trim() != text.Trim())
                {
                    richTextBox.Tag = "isRefreshed";
                    richTextBox.Document.Blocks.Clear();

                    // Each non-empty line becomes a paragraph and blank lines are dropped.
                    // "a\r\n\r\nb" gives two paragraphs, "a" and "b".
                    var strings = text.Split(new string[] { "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in strings)
                        richTextBox.Document.Blocks.Add(new Paragraph(new Run(item)));
                    richTextBox.Tag = null;
                }
            }
        }


        /// <summary>
        /// Get the full text from FlowDocument
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static string GetTextFromDocument(FlowDocument document)
        {
            // A null document gives an empty string.
            return document != null ?
                new TextRange(document.ContentStart, document.ContentEnd).Text : string.Empty;
        }        
    }
}
