/*
 * Turns a DownloadState into Visibility for one element of a download row, chosen by the binding's
 * ConverterParameter. Each parameter name shows its element in exactly one state, except
 * notDownloading, which is visible in every state but Downloading.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Evnelor.Translator.WPF.Converters
{
    public class DownloadVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DownloadState)
            {
                var downloadState = (DownloadState)value;

                // A null parameter becomes an empty string, which, like any unknown name, matches
                // no case and falls through to Collapsed.
                switch (parameter?.ToString() ?? "")
                {
                    case "downloadButton":
                        return downloadState == DownloadState.InQueue ? Visibility.Visible : Visibility.Collapsed;

                    case "deleteButton":
                        return downloadState == DownloadState.Installed ? Visibility.Visible : Visibility.Collapsed;

                    case "downloading":
                        return downloadState == DownloadState.Downloading ? Visibility.Visible : Visibility.Collapsed;

                    case "notDownloading":
                        return downloadState != DownloadState.Downloading ? Visibility.Visible : Visibility.Collapsed;

                    case "resumeButton":
                        return downloadState == DownloadState.Paused ? Visibility.Visible : Visibility.Collapsed;

                    // pauseButton uses the same condition as downloading, so both show together.
                    case "pauseButton":
                        return downloadState == DownloadState.Downloading ? Visibility.Visible : Visibility.Collapsed;

                    case "updateButton":
                        return downloadState == DownloadState.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            // Values that are not a DownloadState, including null, are collapsed too.
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null; no value is converted back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
