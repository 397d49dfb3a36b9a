/*
 * These tests run Engine on its own. Run enqueues items and Wait polls Busy, then returns
 * Snapshot. One test checks demo mode and cancelling a queue. Another checks a cancel in the
 * middle of a download against a hand-written TCP server. The last is a real download and install
 * of StubInstaller.exe from the stub server, covering the hash check, skipping an item that is
 * already installed, and a failing exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IxdaLio.Tests
{
    [Collection("agent")]
    public class EngineTests
    {
        readonly StubServer _stub;
        public EngineTests(StubServer stub) { _stub = stub; }

        static List<InstallItem> Run(Engine engine, params CatalogItem[] items)
        {
            engine.Enqueue(new List<CatalogItem>(items));
            return Wait(engine);
        }

        static List<InstallItem> Wait(Engine engine)
        {
            // The loop stops as soon as the engine is idle, or after 600 polls (about 60 seconds),
            // after which the assertion fails.
            for (int i = 0; i < 600 && engine.Busy; i++) Thread.Sleep(100);
            Assert.False(engine.Busy);
            return engine.Snapshot();
        }

        [Fact]
        public void DemoReachesDoneAndCancelLeavesTheRestCancelled()
        {
            var engine = new Engine { Demo = true };
            var a = new CatalogItem { id = "a", name = "A" };
            var b = new CatalogItem { id = "b", name = "B" };
            Assert.Equal(ItemStatus.Done, Run(engine, a)[0].Status);

            // The same engine is reused after its first run. Cancel comes straight after Enqueue,
            // so both items are expected to end cancelled.
            engine.Enqueue(new List<CatalogItem> { a, b });
            engine.Cancel();
            var items = Wait(engine);
            Assert.Equal(ItemStatus.Cancelled, items[0].Status);
            Assert.Equal(ItemStatus.Cancelled, items[1].Status);
        }

        [Fact]
        public void CancelDuringADownloadDropsThePartialFile()
        {
            StubServer.FreshDataDir();
            // Port 0 lets the OS pick a free port. This listener acts as a minimal HTTP server
            // under the test's control.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var engine = new Engine();
            engine.Enqueue(new List<CatalogItem> { new CatalogItem { id = "slow", url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/slow.exe" } });
            using (var c = server.AcceptTcpClient())
            using (var s = c.GetStream())
            {
                // The header promises 100000 bytes but only 20000 are ever sent, so the download
                // cannot finish by itself and only the cancel ends it.
                var head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(new byte[10000], 0, 10000);
                // This waits up to about 10 seconds for Percent to leave zero, which shows that
                // the first 10000 bytes (10%) were read before cancelling.
                for (int i = 0; i < 100 && engine.Snapshot()[0].Percent == 0; i++) Thread.Sleep(100);
                engine.Cancel();
                s.Write(new byte[10000], 0, 10000); // the next chunk finds the cancel
                var it = Wait(engine)[0];
                Assert.Equal(ItemStatus.Cancelled, it.Status);
                // The partial download must be gone from disk once the item is cancelled.
                Assert.False(File.Exists(it.File));
            }
            server.Stop();
        }

        [Fact]
        public void RealInstallFromTheStandIn()
        {
            StubServer.FreshDataDir();
            string sha;
            using (var h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(Path.Combine(StubServer.Dir, "StubInstaller.exe")))).Replace("-", "");
            string url = _stub.Host + "/files/StubInstaller.exe";
            // A GUID makes the uninstall key unique, so it cannot match a real program or a key
            // left by an earlier run.
            string name = "IxdaLio Test " + Guid.NewGuid().ToString("N");
            try
            {
                // The order matters. ok installs and writes the DisplayName, so again, which
                // matches the same name, is expected to be skipped. tampered has an all-zero sha
                // and must fail with its file removed. broken makes the installer return 3, which
                // is expected to fail with that exit code.
                var items = Run(new Engine(),
                    new CatalogItem { id = "ok", url = url, sha256 = sha, args = "/S \"/name=" + name + "\"", match = name },
                    new CatalogItem { id = "again", url = url, args = "/S", match = name },
                    new CatalogItem { id = "tampered", url = url, sha256 = new string('0', 64), args = "/S" },
                    new CatalogItem { id = "broken", url = url, args = "/S /exit=3" });

                Assert.Equal(ItemStatus.Done, items[0].Status);
                Assert.True(RegistryUtil.IsInstalled(name)); // the installer got the item's args
                Assert.Equal(ItemStatus.Skipped, items[1].Status);
                Assert.Equal(ItemStatus.Failed, items[2].Status);
                Assert.False(File.Exists(items[2].File));
                Assert.Equal(ItemStatus.Failed, items[3].Status);
                Assert.Equal(3, items[3].ExitCode);
            }
            finally
            {
                // The key is deleted even when an assertion fails. False stops it throwing if the
                // key was never created.
                Registry.CurrentUser.DeleteSubKeyTree(StubServer.Uninstall + name, false);
            }
        }
    }
}
