using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace IxdaLio.Tests
{
    // One collection: the tests share the process's environment, the registry and the forms, so they run one at a time.
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<StubServer> { }

    /// <summary>Runs stubs/CatalogStub (catalog service and download server) on a free loopback port.</summary>
    public class StubServer : IDisposable
    {
        public const string Key = "test-key";
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Host;
        readonly Process _proc;

        public StubServer()
        {
            FreshDataDir();
            int port = FreePort();
            Host = "http://127.0.0.1:" + port;
            _proc = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "CatalogStub.exe"), port + " " + Key)
            { UseShellExecute = false, RedirectStandardOutput = true });
            _proc.StandardOutput.ReadLine(); // printed once it listens
        }

        public string CatalogUrl { get { return Host + "/api/api.php?action=agent-catalog"; } }

        /// <summary>Points LocalApplicationData (catalog cache, downloads, logs) at a new empty folder.</summary>
        public static void FreshDataDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "ixdalio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _proc.Kill(); } catch { }
        }
    }
}
