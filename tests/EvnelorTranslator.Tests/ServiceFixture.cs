using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Evnelor.Translator.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/Backend) unless it is already listening, and creates the
    /// services named in the program's App.config the way App.LoadServices does.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string ServerUrl = "http://127.0.0.1:5180";

        /// <summary>
        /// Found by walking up from the test binaries' folder to the folder holding
        /// EvnelorTranslator.slnx; it is computed once, when the class is first used.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        /// <summary>
        /// Stays null when a server was already listening, so Dispose leaves that server running.
        /// </summary>
        private readonly Process _server;

        public ServiceFixture()
        {
            if (!IsListening())
            {
                // The first Backend.dll found anywhere below stubs/Backend/bin is used, so the
                // backend must be built before the tests run.
                var dll = Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "Backend", "bin"), "Backend.dll", SearchOption.AllDirectories).First();
                // Each start gets a new, uniquely named data directory under the temp folder.
                _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {ServerUrl} --BackendDataDir \"{Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))}\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(dll),
                });
                // Polls up to 100 times at 200 ms, about 20 seconds, and does not throw if the
                // server never comes up.
                for (var i = 0; i < 100 && !IsListening(); i++)
                {
                    Thread.Sleep(200);
                }
            }
            // Runs whether or not the server was started here.
            LoadServices();
        }

        /// <summary>
        /// The service types of the program's App.config, in their order.
        /// </summary>
        public static string[] ServiceTypes =>
            XDocument.Load(Path.Combine(RepoRoot, "003_EvnelorTranslatorWPF", "App.config"))
                .Descendants("service").Select(s => s.Attribute("type").Value).ToArray();

        /// <summary>
        /// As App.LoadServices: each type with a public parameterless constructor is created.
        /// </summary>
        public static void LoadServices()
        {
            // App.config is read again on each call of ServiceTypes.
            foreach (var name in ServiceTypes)
            {
                // A name that Type.GetType cannot resolve gives null and is skipped, as is a type
                // without a public parameterless constructor.
                var type = Type.GetType(name);
                if (type != null && type.GetConstructor(new Type[0]) != null)
                {
                    // The instance is discarded here; its constructor is relied on to register it.
                    Activator.CreateInstance(type);
                }
            }
        }

        /// <summary>
        /// The JSON of what the stand-in recorded of one kind (piwik, amplitude, unknownWords, ...).
        /// </summary>
        public static string Received(string kind)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // UTF-8 is set so that recorded non-ASCII text decodes correctly.
                return client.DownloadString($"{ServerUrl}/stand-in/received/{kind}");
            }
        }

        private static bool IsListening()
        {
            try
            {
                // A successful TCP connection counts as listening. The port is the one in
                // ServerUrl, written out here a second time.
                using (var client = new TcpClient("127.0.0.1", 5180))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Goes up one folder at a time until the solution file is found.
            while (!File.Exists(Path.Combine(dir.FullName, "EvnelorTranslator.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public void Dispose()
        {
            // HasExited is checked first so that Kill is not called on a process that has already
            // ended.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
            }
        }
    }

    /// <summary>
    /// Ties the collection name used by the test classes to this fixture, so they share one
    /// instance and xUnit runs them one after another instead of in parallel.
    /// </summary>
    [CollectionDefinition("services")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
