using System.IO;

namespace Evnelor.Translator.WPF
{
    public static class DriveHelper
    {
        /// <summary>
        /// Bytes free for the current user on the drive holding the folder.
        /// </summary>
        public static long GetDiskFreeSpace(DirectoryInfo directory)
        {
            return new DriveInfo(directory.Root.FullName).AvailableFreeSpace;
        }
    }
}
