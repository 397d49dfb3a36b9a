/*
 * These tests drive the agent's local HTTP API. StartAgent builds one AgentContext in --demo --yes
 * form on a background STA thread running a WinForms message loop. It does this once per test
 * process, and every later test reuses that agent through the static _port. Call sends a raw
 * request, asserts the status code and parses the JSON body. WaitIdle polls /api/state until the
 * queue is no longer busy. The agent's catalog URL points at a loopback port nothing listens on,
 * so Vendor matters here only as the Origin the API is expected to accept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace IxdaLio.Tests
{
    [Collection("agent")]
    public class ApiTests
    {
        /// <summary>
        /// Zero means no agent is running yet. After startup it holds AgentContext.Port, and every
        /// Call targets that port.
        /// </summary>
        static int _port;
        // The vendor's site: its catalog service is named but not running (the port is closed).
        static readonly string Vendor = "http://127.0.0.1:" + StubServer.FreePort();

        // The agent as Program.Main starts it with --demo --yes, on a free port.
        static void StartAgent()
        {
            // This early return makes StartAgent a no-op after the first test, so the agent, its
            // queue and its data folder carry over between tests in this class.
            if (_port != 0) return;
            // The data folder is switched before the context is built, so the agent's cache,
            // downloads and logs start empty.
            StubServer.FreshDataDir();
            int port = StubServer.FreePort();
            var started = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                var ctx = new AgentContext(true, port, true, new AgentConfig { CatalogUrl = Vendor + "/api/api.php?action=agent-catalog" });
                // This is signalled once the constructor returns, before Application.Run starts
                // the loop. If the constructor throws, it is never set and the wait below fails.
                started.Set();
                Application.Run(ctx);
            });
            // As a background thread, the message loop does not keep the test process alive after
            // the run ends.
            t.IsBackground = true;
            // WinForms needs a single-threaded apartment for the forms the context creates.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The wait is capped at 30 seconds, so a hung or failed startup shows up as an
            // assertion failure rather than a stalled test run.
            Assert.True(started.WaitOne(30000));
            _port = AgentContext.Port;
        }

        static Dictionary<string, object> Call(string method, string path, string body, int status = 200, string origin = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _port + path);
            req.Method = method;
            // The Origin header is sent only when asked for, so default calls look like requests
            // that come from no web page.
            if (origin != null) req.Headers["Origin"] = origin;
            req.Timeout = 10000;
            if (body != null)
            {
                var b = Encoding.UTF8.GetBytes(body);
                req.ContentLength = b.Length;
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            // A non-2xx status raises WebException, and its Response still carries the JSON error
            // body, so 4xx answers are parsed like successes.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                // The status is checked before parsing, so every call asserts its expected code,
                // which is 200 unless given.
                Assert.Equal(status, (int)resp.StatusCode);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
            }
        }

        static ArrayList WaitIdle()
        {
            // There are up to 300 polls 100 ms apart, so about 30 seconds plus request time before
            // this gives up.
            for (int i = 0; i < 300; i++)
            {
                var st = Call("GET", "/api/state", null);
                if (!(bool)st["busy"]) return (ArrayList)st["items"];
                Thread.Sleep(100);
            }
            throw new TimeoutException("queue still busy");
        }

        static string Status(object item) { return (string)((Dictionary<string, object>)item)["status"]; }

        [Fact]
        public void PingAndCatalogDescribeTheBuiltInCatalog()
        {
            StartAgent();
            // The built-in catalog is loaded separately here, so the ping counts can be compared
            // with the real item totals.
            var builtIn = Catalog.Load();
            var ping = Call("GET", "/api/ping", null);
            Assert.Equal("ixdalio", ping["app"]);
            Assert.Equal(_port, ping["port"]);
            Assert.Equal(true, ping["demo"]);
            Assert.Equal(builtIn.All.Count, ping["catalog"]);
            // Installable counts only items with a non-empty url. Page-only items are counted in
            // catalog but not here.
            Assert.Equal(builtIn.All.FindAll(i => !string.IsNullOrEmpty(i.url)).Count, ping["installable"]);
            var ids = (ArrayList)Call("GET", "/api/catalog", null)["ids"];
            Assert.Equal(builtIn.All.Count, ids.Count);
            Assert.Contains("7zip", ids.ToArray());
        }

        [Fact]
        public void QueueRunsKnownItemsAndCancelStopsThem()
        {
            StartAgent();
            // An unknown id is expected to give 400. A cross-origin caller is expected to get 403
            // even for a valid item.
            Assert.Equal(false, Call("POST", "/api/queue", "{\"items\":[\"no-such-app\"]}", 400)["ok"]);
            Assert.Equal(false, Call("POST", "/api/queue", "{\"items\":[\"wps\"]}", 409)["ok"]);
            Assert.Equal(false, Call("POST", "/api/queue", "{\"items\":[\"7zip\"]}", 403, "http://other.example")["ok"]);

            // With Vendor as the Origin, the same kind of request is accepted, and queued reports
            // both ids.
            var q = Call("POST", "/api/queue", "{\"items\":[\"7zip\",\"wps\"],\"source\":\"web\"}", 200, Vendor);
            Assert.Equal(true, q["ok"]);
            Assert.Equal(2, q["queued"]);
            // A request while the first run is still going returns 200 with ok false, not an error
            // status.
            Assert.Equal(false, Call("POST", "/api/queue", "{\"items\":[\"vlc\"]}")["ok"]); // busy
            var items = WaitIdle();
            Assert.Equal("done", Status(items[0]));
            Assert.Equal("done", Status(items[1])); // demo mode simulates even a page-only item

            // A second run is started so that a cancel from the accepted origin can be checked. A
            // foreign origin gets 403 first and must not stop it.
            Call("POST", "/api/queue", "{\"items\":[\"7zip\",\"vlc\"]}");
            Assert.Equal(false, Call("POST", "/api/cancel", "", 403, "http://other.example")["ok"]);
            Assert.Equal(true, Call("POST", "/api/cancel", "", 200, Vendor)["ok"]);
            items = WaitIdle();
            // The test expects both items, including the one that was running when the cancel
            // came, to end as cancelled.
            Assert.Equal("cancelled", Status(items[0]));
            Assert.Equal("cancelled", Status(items[1]));
        }

        [Fact]
        public void ShowOptionsAndUnknownPaths()
        {
            StartAgent();
            // The agent creates exactly one MainForm on its own thread. Single fails if there are
            // none or several.
            var form = Application.OpenForms.OfType<MainForm>().Single();
            form.Invoke((MethodInvoker)form.Hide); // 「隐藏到托盘」
            Assert.Equal(true, Call("POST", "/api/show", "")["ok"]);
            // Visible is read through Invoke because the form belongs to the agent's UI thread.
            Assert.True((bool)form.Invoke((Func<bool>)(() => form.Visible)));
            // An OPTIONS preflight on an API path is expected to answer ok.
            Assert.Equal(true, Call("OPTIONS", "/api/queue", null)["ok"]);
            Assert.Equal("not found", Call("GET", "/api/nothing", null, 404)["error"]);
            // A GET on the POST-only cancel path is expected to give the same 404 "not found" as
            // an unknown path.
            Assert.Equal("not found", Call("GET", "/api/cancel", null, 404)["error"]);
        }
    }
}
