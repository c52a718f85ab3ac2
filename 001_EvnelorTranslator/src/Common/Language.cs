/*
 * Describes a language: a display name with derived variants, codes, a flag image path built from
 * an asset name, capability flags for translation, voice, speech and image, and a list of download
 * items. Setting Name notifies bindings for Name and its three derived names. IsSelected drives
 * ImageIsSelected, which raises its own change. GetCopy makes a shallow clone with a new group
 * name, so a copy shares the original's DownloadItems list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Evnelor.Translator.Common
{
    public class Language : INotifyPropertyChanged
    {
        private string _name;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(UpperName));
                OnPropertyChanged(nameof(ShortName));
                OnPropertyChanged(nameof(ShortUpperName));
            }
        }

        public string UpperName => Name?.ToUpperInvariant() ?? string.Empty;

        /// <summary>
        /// Keeps the text before the first '(' untrimmed, so "Chinese (Simplified)" gives "Chinese
        /// " with its trailing space.
        /// </summary>
        public string ShortName => Name?.Split('(')[0];

        public string ShortUpperName => ShortName?.ToUpperInvariant();

        public string Code { get; set; }

        public string TwoLetterCode { get; set; }

        public string AssetName { get; set; }

        /// <summary>
        /// An asset name "x" gives "/x.png".
        /// </summary>
        public string ImagePath => AssetName == null ? null : "/" + AssetName + ".png";


        public bool IsDesktopOnlineTranslate { get; set; }

        public bool CanTranslateOffline { get; set; }

        public bool CanProduceVoiceOnline { get; set; }

        public bool CanProduceVoiceOffline { get; set; }

        public bool CanProduceVoice => CanProduceVoiceOffline || CanProduceVoiceOnline;

        public bool CanRecognizeSpeech => CanRecognizeSpeechOffline || CanRecognizeSpeechOnline;

        public bool CanRecognizeSpeechOffline { get; set; }

        public bool CanRecognizeSpeechOnline { get; set; }

        public bool CanRecognizeImageOnline { get; set; }

        public bool CanTranslateWeb { get; set; }

        public bool CanTranslateDocument { get; set; }

        public bool CanRecognizeImageOffline { get; set; }

        /// <summary>
        /// Offline recognition alone is not enough: it also needs offline translation, while online
        /// recognition suffices by itself.
        /// </summary>
        public bool CanRecognizeImage => CanRecognizeImageOnline || (CanTranslateOffline && CanRecognizeImageOffline);

        private readonly List<DownloadItem> _downloadItems = new List<DownloadItem>();
        public List<DownloadItem> DownloadItems => _downloadItems;

        /// <summary>
        /// True when any download item has type opennmt.
        /// </summary>
        public bool HasOpenNMT => _downloadItems != null &&
                                  _downloadItems.Find(d => d.Type == ModelType.opennmt) != null;


        public string GroupName { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;


        //Used to mark in the APP
        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            // No change is raised for IsSelected itself; bindings learn of it only through
            // ImageIsSelected.
            set
            {
                _isSelected = value;
                ImageIsSelected = _isSelected 
                    ? "/Translator.WPF;component/Resources/icon_ok.png" 
                    : null;
            }
        }

        private string _imageIsSelected;
        public string ImageIsSelected
        {
            get => _imageIsSelected;
            set
            {
                _imageIsSelected = value; 
                OnPropertyChanged(nameof(ImageIsSelected));
            }
        }

        private void OnPropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// MemberwiseClone copies field references, so the clone shares the download item list with
        /// the original.
        /// </summary>
        public Language GetCopy(string groupName = null)
        {
            var result = (this.MemberwiseClone() as Language);
            result.GroupName = groupName;
            return result;
        }

        public override string ToString()
        {
            // A null Name gives an empty string.
            return Name??"";
        }
        
    }
}
