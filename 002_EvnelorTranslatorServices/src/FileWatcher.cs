/*
 * Watches one file by filtering its folder's watcher on the file name. Each change, create, delete
 * or rename becomes the same argument-less FileChanged event, raised on the watcher's worker
 * thread.
 */
using System;
using System.IO;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Raises FileChanged when the file is created, changed, renamed or deleted.
    /// </summary>
    public class FileWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;

        public event EventHandler FileChanged;

        public FileWatcher(string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            // FileSystemWatcher's constructor throws for a folder that does not exist, so the
            // folder is created first.
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder, Path.GetFileName(filePath));
            _watcher.Changed += OnChanged;
            _watcher.Created += OnChanged;
            _watcher.Deleted += OnChanged;
            _watcher.Renamed += OnChanged;
            // No event is raised until this is set.
            _watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e) => FileChanged?.Invoke(this, EventArgs.Empty);

        public void Dispose() => _watcher.Dispose();
    }
}
