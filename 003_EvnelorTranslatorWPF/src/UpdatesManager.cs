using System;
using System.Threading.Tasks;
using System.Windows;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services;

namespace Evnelor.Translator.WPF
{
    public interface IUpdatesManager
    {
        void Initialize(string sparkleUpdateUrl, bool enabled);

        void CheckUpdateWithUI();
    }

    /// <summary>
    /// The program's updater. The remote config names the update feed and whether updates are on;
    /// a check asks the backend for the newest version and offers its download page.
    /// </summary>
    public sealed class UpdatesManager : IUpdatesManager, IDisposable
    {
        public static UpdatesManager Instance { get; } = new UpdatesManager();

        private string _updateUrl;
        private bool _enabled;

        private UpdatesManager()
        {
        }

        public void Initialize(string sparkleUpdateUrl, bool enabled)
        {
            _updateUrl = sparkleUpdateUrl;
            _enabled = enabled;
        }

        /// <summary>
        /// Tells the user whether a newer version exists; on Yes the update page opens (the
        /// config's UpdateURL, else the update feed).
        /// </summary>
        public async void CheckUpdateWithUI()
        {
            try
            {
                var response = _enabled ? await Task.Run(() => GSP.Get<IActivationService>()?.GetVersionUpdate()) : null;
                var update = response?.Err == null ? response?.VersionUpdateData : null;
                if (update?.VersionParsed != null && update.VersionParsed > PiwikAnalyticsService.GetAppVersion())
                {
                    if (MessageBox.Show(Application.Current.MainWindow, update.Description, update.Message, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        await ShellHelper.LaunchUrlAsync(GSP.Get<IMainWindow>()?.BackensterConfig?.UpdateURL ?? _updateUrl);
                }
                else
                {
                    MessageBox.Show(Application.Current.MainWindow, $"{Application.Current.TryFindResource("msgNoUpdates")}", $"{Application.Current.TryFindResource("msgInfoTitle")}", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Log?.Warn(ex.Message, ex);
            }
        }

        /// <summary>
        /// Nothing runs in the background, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
