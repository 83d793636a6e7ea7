using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using configNameSpace;

// The log appends from a fresh file stream at each line, so two tests that log at once can write over
// each other's line: the tests of this assembly run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaVia.Tests
{
    // Runs before any test: the log goes to a temp folder, and the licence and registration
    // addresses point at a closed port of this machine, so no test reaches the network.
    internal static class TestSetup
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "BelsaVia.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public static string ClosedUrl;

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(DataFolder);
            configCommon.vikingProgramData = DataFolder;
            // The folder that the log's background pruning lists, as the code names it; where it is
            // missing, the pruning logs its error at the same moment as the first test's line.
            Directory.CreateDirectory(DataFolder + @"\logs\");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ClosedUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            configCommon.LicenseURL = ClosedUrl;
            configCommon.RDGURL = ClosedUrl;
        }
    }
}
