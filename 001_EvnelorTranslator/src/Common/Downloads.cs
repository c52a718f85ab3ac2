/*
 * Describes the packages the program downloads and the events a model download raises.
 * DownloadItem is a server listing entry with its install state and is handed to downloaders as
 * IDownloadItem, which leaves only LocalPath, ReqId, Url and IsUpdateInstalling writable.
 * InstalledItem is the record kept for a package on disk, holding the language as a code and the
 * version as text. Completion and progress reach listeners through the two delegates, whose
 * argument classes extend the framework's AsyncCompletedEventArgs and ProgressChangedEventArgs.
 */
using System;
using System.ComponentModel;

namespace Evnelor.Translator.Common
{
    /// <summary>
    /// Kind of a downloadable package. The parts of the program name the same kind differently,
    /// so those names share one value; installed_models.json stores the number.
    /// </summary>
    public enum ModelType
    {
        [Description("none")]
        none = 0,
        [Description("Translation")]
        translate = 1,
        /// <summary>
        /// The aliases share the value of translate. A stored 1 reads back as any of the three
        /// names, and comparisons between them are equal; the three text recognition names behave
        /// the same way with 2.
        /// </summary>
        [Description("Translation")]
        opennmt = translate,
        [Description("Translation")]
        Translator = translate,
        [Description("Text recognition")]
        ocr = 2,
        [Description("Text recognition")]
        OcrTranslation = ocr,
        [Description("Text recognition")]
        Tesseract = ocr,
        [Description("Photo translation")]
        PhotoTranslation = 3,
        [Description("Voice")]
        Voice = 4,
        [Description("Speech recognition")]
        WindowsRecognition = 5,
        [Description("Dictionary")]
        Dictionary = 6
    }

    public interface IDownloadItem
    {
        Language Language { get; }
        ModelType Type { get; }
        Version Version { get; }
        long CompressedSize { get; }
        string ServerPath { get; }
        string UpdatePath { get; }
        string LocalPath { get; set; }
        string ReqId { get; set; }
        string Url { get; set; }
        bool IsUpdateInstalling { get; set; }
    }

    /// <summary>
    /// A package of one language as the server lists it, with its install state.
    /// </summary>
    public class DownloadItem : IDownloadItem
    {
        public Language Language { get; set; }
        public ModelType Type { get; set; }
        public Version Version { get; set; }
        /// <summary>
        /// Size feeds SizeString; only CompressedSize is part of IDownloadItem.
        /// </summary>
        public long Size { get; set; }
        public long CompressedSize { get; set; }
        public string ServerPath { get; set; }
        public string UpdatePath { get; set; }
        public string LocalPath { get; set; }
        public string ReqId { get; set; }
        public string Url { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsUpdateInstalling { get; set; }

        /// <summary>
        /// Gives null instead of throwing NullReferenceException when Language is unset.
        /// </summary>
        public string LanguageName => Language?.Name;

        /// <summary>
        /// Example: 1572864 gives "1.5 MB".
        /// </summary>
        public string SizeString => $"{Size / 1048576.0:0.#} MB";
    }

    /// <summary>
    /// A package recorded in installed_models.json.
    /// </summary>
    public class InstalledItem
    {
        public string LanguageCode { get; set; }
        public ModelType Type { get; set; }
        /// <summary>
        /// Text, unlike DownloadItem.Version, so it keeps whatever the file held without parsing.
        /// </summary>
        public string Version { get; set; }
        public string LocalPath { get; set; }
    }

    public class DownloadModelCompletedArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Sits beside the inherited Error and Cancelled so a handler can tell a paused download
        /// apart.
        /// </summary>
        public bool IsPaused { get; }

        public DownloadModelCompletedArgs(Exception error, bool cancelled, object userState, bool isPaused) : base(error, cancelled, userState)
        {
            IsPaused = isPaused;
        }
    }

    public class DownloadModelProgressChangedArgs : ProgressChangedEventArgs
    {
        public DownloadModelProgressChangedArgs(int progressPercentage, object userState) : base(progressPercentage, userState)
        {
        }
    }

    public delegate void DownloadModelCompletedEventHandler(object sender, DownloadModelCompletedArgs e);

    public delegate void DownloadModelProgressChangedEventHandler(object sender, DownloadModelProgressChangedArgs e);
}
