using System;

namespace Evnelor.Translator.Services
{
    /// <summary>
    /// Where the program keeps its per-user files, and how it was installed.
    /// </summary>
    public static class PackageInfoProvider
    {
        private const long APPMODEL_ERROR_NO_PACKAGE = 15700L;

        /// <summary>
        /// The legacy location, shared by all users.
        /// </summary>
        public static string OldUserDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string UserDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static bool IsRunningAsUwp()
        {
            return false;
        }
    }
}
