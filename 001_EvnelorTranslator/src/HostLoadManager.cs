/*
 * Provides a lazily created singleton for assembly resolution. Its public handler, whose signature
 * fits AppDomain.AssemblyResolve, answers a request by matching simple names against assemblies
 * already loaded into the current domain. A private helper searches a directory tree for a file
 * named after the simple name plus ".dll" and loads the first match, returning null when nothing
 * is found or any step throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evnelor.Translator
{
    public class HostLoadManager
    {
        private static HostLoadManager _instance;
        private readonly bool _debugHostLoadManager = false;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static HostLoadManager Instance => _instance ?? (_instance = new HostLoadManager());

        private HostLoadManager()
        {
        }

        /// <summary>
        /// Returns a loaded assembly whose simple name (text before the first comma) equals that
        /// of args.Name. Returning null leaves the request unresolved.
        /// </summary>
        public Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            var result = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.FullName.Split(',').First() == args.Name.Split(',').First());

            return result;
        }

        private Assembly GetAssembly(string assemblyName, string path)
        {
            Assembly result = null;
            try
            {
                var assemblyNameClean = assemblyName.Split(',').First();
                var assemblyFileName = assemblyNameClean + ".dll";
                var assemblyPath = Directory
                    .GetFiles(path, assemblyFileName,
                        SearchOption.AllDirectories).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(assemblyPath))
                {
                    result = Assembly.LoadFrom(assemblyPath);
                }
            }
            catch (Exception)
            {
            }
            // Stays null when no file is found or the search or load throws.
            return result;
        }
    }
}
