/*
 * Holds one translation record: source and target text, language codes with optional Language
 * objects, a transliteration, a source file and a favourite flag. Display properties derive
 * single-line capped text, and short names and image paths that fall back to the raw codes, or to
 * null, when no Language object is attached. Among the setters, only IsFavourite raises
 * PropertyChanged, so bindings see changes to that flag but not to the other plain properties.
 */
using System;
using System.ComponentModel;

namespace Evnelor.Translator.Common
{
    public class HistoryItem : INotifyPropertyChanged
    {
        public long Id { get; set; }

        public string SourceText { get; set; }

        /// <summary>
        /// Removes line breaks and caps the text at 200 characters, so 250 characters without
        /// breaks gives the first 200. The cap comes from the length after breaks are removed. A
        /// null text gives null.
        /// </summary>
        public string SourceTextTrimmed
        {
            get
            {
                try
                {
                    var text = SourceText.Replace("\n", "").Replace("\r", "");
                    // The length argument is the smaller of the text length and 200, so an
                    // 80-character text comes back whole rather than throwing.
                    return text.Substring(0, text.Length > 200 ? 200 : text.Length);
                }
                catch
                {
                    // Reached when SourceText is null, because Replace then throws; the
                    // null-conditional call turns that into a null result.
                    return SourceText?.Replace(Environment.NewLine, "");
                }
            }
        }

        public string TargetText { get; set; }

        /// <summary>
        /// Applies the same break removal and 200-character cap to TargetText as SourceTextTrimmed
        /// does to SourceText, and a null TargetText likewise yields null through the catch.
        /// </summary>
        public string TargetTextTrimmed
        {
            get
            {
                try
                {
                    var text = TargetText.Replace("\n", "").Replace("\r", "");
                    return text.Substring(0, text.Length > 200 ? 200 : text.Length);
                }
                catch
                {
                    return TargetText?.Replace(Environment.NewLine, "");
                }
            }
        }

        public string Transliteration { get; set; }

        public string SourceLanguageCode { get; set; }

        public string TargetLanguageCode { get; set; }

        /// <summary>
        /// Backing field for IsFavourite.
        /// </summary>
        private bool _isFavorite;

        public bool IsFavourite
        {
            get => _isFavorite;
            // Raises the change notification on every assignment, even when the value is
            // unchanged.
            set
            {
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavourite));
            }
        }

        public string SourceFile { get; set; }

        public Language SourceLanguage { get; set; }

        public Language TargetLanguage { get; set; }

        /// <summary>
        /// ShortName drops any parenthesised part of the language name; without a Language the
        /// stored code is shown instead.
        /// </summary>
        public string SourceLanguageName => SourceLanguage == null
            ? SourceLanguageCode
            : SourceLanguage.ShortName;

        public string TargetLanguageName =>
            TargetLanguage == null
                ? TargetLanguageCode
                : TargetLanguage.ShortName;

        /// <summary>
        /// Null when no Language object is attached.
        /// </summary>
        public string SourceImagePath => SourceLanguage?.ImagePath;
        public string TargetImagePath => TargetLanguage?.ImagePath;

        public long FavouriteId { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        //Used for binding
        public void  OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public override string ToString()
        {
            // Codes "en" and "de" with text "Hello" give "en-de : Hello".
            return SourceLanguageCode + "-" + TargetLanguageCode + " : " + SourceText;
        }
    }
}
