using System.Diagnostics;
using System.Threading.Tasks;

namespace Evnelor.Translator.WPF
{
    public static class ShellHelper
    {
        /// <summary>
        /// Opens the address in the default browser without blocking the caller.
        /// </summary>
        public static Task LaunchUrlAsync(string url)
        {
            return Task.Run(() => Process.Start(url));
        }
    }
}
