/*
 * Wraps a DownloadItem for binding and forwards its data, filling in defaults when Item is null:
 * empty strings, zero sizes, false flags and Tesseract as the type. Forwarding setters write only
 * to an Item that is present and raise no change. LanguageName, LocalPath, TypeName,
 * DownloadState, ProgressPercentage and ProgressMB do notify, and ProgressPercentage also rebuilds
 * the ProgressMB text from Size.
 */
using System;
using System.ComponentModel;
using Evnelor.Translator.Common;

namespace Evnelor.Translator.WPF
{
    public class WrappedDownloadItem : IDownloadItem, INotifyPropertyChanged
    {
        private DownloadState _downloadState;

        public WrappedDownloadItem(DownloadItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Replacing Item raises no notification, so bindings on the forwarded values keep showing
        /// the old values until another property notifies.
        /// </summary>
        public DownloadItem Item { get; set; }

        public Language Language => Item?.Language;

        public string LanguageName
        {
            get { return Item != null ? Item.LanguageName : string.Empty; }
            // The assigned value is dropped; setting this property only tells bindings to reread
            // the name from Item.
            set { OnPropertyChanged(nameof(LanguageName)); }
        }

        public ModelType Type => Item?.Type ?? ModelType.Tesseract;

        public Version Version => Item?.Version;

        private string _typeName = string.Empty;
        public string TypeName
        {
            get { return _typeName; }
            set
            {
                _typeName = value;
                OnPropertyChanged(nameof(TypeName));
            }
        }
        public string SizeString => Item != null ? Item.SizeString : "";

        public long Size => Item?.Size ?? 0;

        public long CompressedSize => Item?.CompressedSize ?? 0;

        public string ServerPath
        {
            get
            {
                return Item != null ? Item.ServerPath : "";
            }
            set
            {
                if (Item != null)
                {
                    Item.ServerPath = value;
                }
            }
        }

        public string UpdatePath
        {
            get
            {
                return Item != null ? Item.UpdatePath : "";
            }
            set
            {
                if (Item != null)
                {
                    Item.UpdatePath = value;
                }
            }
        }

        public bool IsInstalled
        {
            get { return Item?.IsInstalled ?? false; }
            set
            {
                if (Item != null)
                {
                    Item.IsInstalled = value;
                }
            }
        }

        public bool IsUpdateInstalling
        {
            get { return Item?.IsUpdateInstalling ?? false; }
            set
            {
                if (Item != null)
                {
                    Item.IsUpdateInstalling = value;
                }
            }
        }

        /// <summary>
        /// ReqId and Url live only on the wrapper and are not forwarded to Item.
        /// </summary>
        public string ReqId { get; set; }

        public string Url { get; set; }

        public string LocalPath
        {
            get { return Item?.LocalPath; }
            set
            {
                if (Item != null)
                {
                    Item.LocalPath = value;
                }
                // This notifies even when Item is null and nothing was stored.
                OnPropertyChanged(nameof(LocalPath));
            }
        }

        /// <summary>
        /// The icon name follows Item.Type; for example, Tesseract gives
        /// .../Resources/TesseractIcon.png.
        /// </summary>
        public string ImagePath => Item != null ? $"/Translator.WPF;component/Resources/{Item.Type}Icon.png" : "";

        public DownloadState DownloadState
        {
            set
            {
                _downloadState = value;
                OnPropertyChanged(nameof(DownloadState));
            }
            get { return _downloadState; }
        }

        private int _progressPercentage;
        public int ProgressPercentage
        {
            set
            {
                _progressPercentage = value;
                OnPropertyChanged(nameof(ProgressPercentage));
                // This uses integer math on whole megabytes and truncates at each step. A Size of
                // 157,286,400 bytes (150 MB) at 40 gives 150 * 40 / 100 = 60, so the text is "60
                // out of 150 MB". Any size under 1 MB shows "0 out of 0 MB".
                ProgressMB = $"{Size / (1024 * 1024) * _progressPercentage / 100:D} out of {Size / (1024 * 1024):D} MB";
            }
            get { return _progressPercentage; }
        }
        private string _progressMb;
        public string ProgressMB
        {
            get { return _progressMb; }
            set
            {
                _progressMb = value;
                OnPropertyChanged(nameof(ProgressMB));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string prop)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
