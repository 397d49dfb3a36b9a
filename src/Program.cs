/*
 * Runs a single-instance tray program that takes install requests on a local HTTP port and shows
 * their progress in a window. Main reads the flags and takes a mutex named after the version. It
 * then either asks a running copy to show itself through POST /api/show or starts AgentContext.
 * AgentContext owns the engine, catalog, HTTP server, tray icon and MainForm, and its request
 * handler reaches the form only through Invoke or BeginInvoke. A queue request passes an Origin
 * check, id extraction, an optional catalog refresh and a confirm dialog before Engine.Enqueue;
 * after that the engine's Changed event and a 500 ms timer keep the form current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxdaLio
{
    /// <summary>
    /// Done, Failed, Skipped and Cancelled are the states MainForm.RefreshRows counts as finished;
    /// the other four count as still in progress.
    /// </summary>
    public enum ItemStatus { Waiting, Downloading, Verifying, Installing, Done, Failed, Skipped, Cancelled }

    static class BuildConfig
    {
        /// <summary>
        /// FromVendorPage compares against _cfg.CatalogUrl rather than reading this field.
        /// </summary>
        public const string CatalogUrl = "https://install.vendor.example/api/api.php?action=agent-catalog";
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Flags may come in any order. A later --port= overwrites an earlier one, and a value
            // that doesn't parse leaves port at 0, because TryParse writes 0 on failure.
            bool demo = false, autoYes = false;
            int port = 52616;
            foreach (var a in args)
            {
                if (a == "--demo" || a == "/demo") demo = true;
                if (a == "--yes") autoYes = true;
                // Example: "--port=52700" gives Substring(7) = "52700", so port becomes 52700.
                if (a.StartsWith("--port=")) int.TryParse(a.Substring(7), out port);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Sets TLS 1.2 for outgoing HttpWebRequest calls. If the assignment throws, the error
            // is ignored and the default protocols stay in place.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }

            var cfg = AgentConfig.Load(args);
            bool created;
            // The version is part of the name, so two different versions can run side by side. A
            // second launch of the same version gets created = false. This thread owns the mutex
            // for as long as the message loop runs.
            var mutex = new Mutex(true, "Local\\IxdaLio_" + AgentContext.Version, out created);
            if (!created)
            {
                // Second launch: asks the first copy to show its window, then exits without
                // binding a port or creating any UI.
                TryActivate();
                return;
            }
            Application.Run(new AgentContext(demo, port, autoYes, cfg));
            // Keeps the mutex referenced until Run returns, so it isn't collected and its handle
            // closed while the app is still running.
            GC.KeepAlive(mutex);
        }

        /// <summary>
        /// Probes the five ports the agent binds by default, each with an 800 ms timeout, and stops
        /// at the first that answers. If none answers, it shows an information box instead.
        /// </summary>
        static void TryActivate()
        {
            // Tell the running instance to re-open its window (it listens on /api/show).
            for (int p = 52616; p <= 52620; p++)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + p + "/api/show");
                    req.Method = "POST"; req.ContentLength = 0; req.Timeout = 800;
                    // GetResponse throws on a refused connection, a timeout or a non-success
                    // status, so only a successful reply returns early.
                    using (req.GetResponse()) { return; }
                }
                catch { }
            }
            MessageBox.Show("装机助手已经在运行，请在浏览器里继续操作。", "dorroto", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Progress window with one row panel per queued item. Rows are matched to Snapshot items by
    /// position, so row order must follow Snapshot order.
    /// </summary>
    public class MainForm : Form
    {
        private readonly Engine _engine;
        private readonly Catalog _catalog;
        private FlowLayoutPanel _list;
        private Label _summary;
        private Dictionary<string, Label[]> _rows = new Dictionary<string, Label[]>();
        /// <summary>
        /// While false, closing only hides the window (see OnFormClosing). Quit sets it just before
        /// Close so the form really closes.
        /// </summary>
        public bool ForceClose;
        /// <summary>Opens the software library when the library button is clicked.</summary>
        public Action OpenLibrary;

        public MainForm(Engine engine, Catalog catalog)
        {
            _engine = engine;
            _catalog = catalog;

            Text = "lannotor · 装机助手";
            ClientSize = new Size(480, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            MinimumSize = new Size(480, 420);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var head = new Panel() { Dock = DockStyle.Top, Height = 92, BackColor = ColorTranslator.FromHtml("#0E1B2C") };
            var brand = new Label() { Text = "lannotor · 装机助手", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) };
            head.Controls.Add(brand);
            // Port is static and already holds the bound port, because AgentContext builds this
            // form only after a listener has started.
            var sub = new Label() { Text = "v" + AgentContext.Version + "   ·   本机端口 " + (AgentContext.Port > 0 ? AgentContext.Port.ToString() : "-") + (_engine.Demo ? "   ·   演示模式" : ""), ForeColor = ColorTranslator.FromHtml("#8FA8C8"), AutoSize = true, Location = new Point(21, 52) };
            head.Controls.Add(sub);

            _summary = new Label() { Dock = DockStyle.Top, Height = 40, Text = "点下方「软件库」自己挑软件，或回到网页勾选后一键安装", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(20, 0, 0, 0), ForeColor = ColorTranslator.FromHtml("#374151") };

            _list = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20, 4, 20, 10) };

            var bar = new Panel() { Dock = DockStyle.Bottom, Height = 56, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            var bCancel = new Button() { Text = "取消安装", Size = new Size(96, 32), Location = new Point(20, 12), FlatStyle = FlatStyle.Flat };
            bCancel.Click += delegate { _engine.Cancel(); };
            bar.Controls.Add(bCancel);
            var bLog = new Button() { Text = "打开日志", Size = new Size(96, 32), Location = new Point(126, 12), FlatStyle = FlatStyle.Flat };
            bLog.Click += delegate { try { Process.Start("explorer.exe", Log.Dir); } catch { } };
            bar.Controls.Add(bLog);
            var bLib = new Button() { Text = "软件库", Size = new Size(100, 32), Location = new Point(232, 12), BackColor = ColorTranslator.FromHtml("#1668FF"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            bLib.Click += delegate { if (OpenLibrary != null) OpenLibrary(); };
            bar.Controls.Add(bLib);
            var bHide = new Button() { Text = "隐藏到托盘", Size = new Size(110, 32), Location = new Point(352, 12), FlatStyle = FlatStyle.Flat };
            bHide.Click += delegate { Hide(); };
            bar.Controls.Add(bHide);

            // Docking is laid out in reverse order of adding. So head (added last) sits at the top
            // with _summary under it, bar docks at the bottom, and the Fill list takes what is
            // left.
            Controls.Add(_list);
            Controls.Add(bar);
            Controls.Add(_summary);
            Controls.Add(head);

            // Polls every 500 ms on top of the engine's Changed events, so the bars keep moving
            // even between events.
            var timer = new System.Windows.Forms.Timer() { Interval = 500 };
            timer.Tick += delegate { RefreshRows(); };
            timer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Unless ForceClose is set, the close is cancelled and the window hidden, so the tray
            // app keeps running and the window can be shown again.
            if (!ForceClose) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Rebuilds every row from a fresh snapshot. Each row panel keeps its ProgressBar in Tag,
        /// and its status label is the only right-aligned label. RefreshRows finds both through
        /// those properties, so changing them stops the updates.
        /// </summary>
        public void Bind()
        {
            var items = _engine.Snapshot();
            _list.Controls.Clear();
            _rows.Clear();
            // With an empty queue the list stays blank, only a hint is shown, and RefreshRows is
            // skipped.
            if (items.Count == 0) { _summary.Text = "还没有安装任务 · 点下方「软件库」自己挑软件，或回网页勾选后一键安装"; return; }
            _summary.Text = "共 " + items.Count + " 款软件，正在处理…";
            foreach (var it in items)
            {
                var box = new Panel() { Width = 420, Height = 62, Margin = new Padding(0, 2, 0, 2) };
                var name = new Label() { Text = it.Name, AutoSize = false, Width = 300, Height = 20, Location = new Point(0, 4), Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold), ForeColor = ColorTranslator.FromHtml("#111827") };
                box.Controls.Add(name);
                var state = new Label() { Text = it.Text, AutoSize = false, Width = 170, Height = 18, TextAlign = ContentAlignment.MiddleRight, Location = new Point(250, 5), ForeColor = ColorTranslator.FromHtml("#6B7A90") };
                box.Controls.Add(state);
                var bar = new ProgressBar() { Minimum = 0, Maximum = 100, Value = 0, Width = 300, Height = 6, Location = new Point(0, 30), Style = ProgressBarStyle.Continuous };
                box.Controls.Add(bar);
                var sep = new Panel() { Height = 1, Width = 420, BackColor = ColorTranslator.FromHtml("#EEF2F7"), Location = new Point(0, 46) };
                box.Controls.Add(sep);
                _list.Controls.Add(box);
                _rows[it.Id] = new Label[] { state, name };
                box.Tag = bar;
            }
            RefreshRows();
        }

        /// <summary>
        /// Runs through BeginInvoke on each engine change. If the snapshot count differs from the
        /// row count, the rows are rebuilt in full (for example 0 rows and 3 items after a new
        /// queue). Otherwise only texts and bars are updated.
        /// </summary>
        public void RefreshProgress() {
            var items = _engine.Snapshot();
            if (items.Count != _list.Controls.Count) { Bind(); return; }
            RefreshRows();
        }

        private void RefreshRows()
        {
            var items = _engine.Snapshot();
            if (items.Count == 0) return;
            int done = 0;
            // Counts items in a finished state; for example, statuses Done, Installing and Failed
            // give "2 finished" out of 3.
            foreach (var it in items) if (it.Status == ItemStatus.Done || it.Status == ItemStatus.Failed || it.Status == ItemStatus.Skipped || it.Status == ItemStatus.Cancelled) done++;
            _summary.Text = "共 " + items.Count + " 款软件  ·  已完成 " + done + (_engine.Busy ? "  ·  正在安装…" : "  ·  队列结束");
            // Bounded by both counts, so a snapshot that grew since the last Bind never indexes
            // past the existing rows.
            for (int i = 0; i < items.Count && i < _list.Controls.Count; i++)
            {
                var it = items[i];
                var ctl = _list.Controls[i];
                var bar = ctl.Tag as ProgressBar;
                // Clamped because ProgressBar.Value throws outside Minimum..Maximum; 120 becomes
                // 100 and -1 becomes 0. Assigning only on change avoids needless repaints.
                if (bar != null) { int v = Math.Max(0, Math.Min(100, it.Percent)); if (bar.Value != v) bar.Value = v; }
                // The status label is recognised by its right alignment. The left-aligned name
                // label is never rewritten here.
                foreach (Control c in ctl.Controls) { var l = c as Label; if (l != null && l.TextAlign == ContentAlignment.MiddleRight) l.Text = it.Text; }
            }
        }
    }

    /// <summary>
    /// Holds the app's lifetime: the message loop ends through ExitThread, either from Quit or
    /// after a failed port bind.
    /// </summary>
    public class AgentContext : ApplicationContext
    {
        /// <summary>
        /// Static so that MainForm and the /api/ping reply can read it. The constructor replaces it
        /// with the port actually bound.
        /// </summary>
        public static int Port = 52616;
        /// <summary>
        /// Part of the mutex name, and reported by /api/ping and /api/state.
        /// </summary>
        public static string Version = "1.1.0";
        /// <summary>
        /// Set by --yes. When true, /api/queue skips the confirm dialog.
        /// </summary>
        public bool AutoYes;
        readonly Engine _engine = new Engine();
        readonly HttpServer _http = new HttpServer();
        readonly Catalog _catalog;
        readonly NotifyIcon _tray;
        readonly AgentConfig _cfg;
        MainForm _form;

        /// <summary>
        /// Order of work: catalog load, background refresh, port binding, then UI. The form is
        /// created only after Port is final.
        /// </summary>
        public AgentContext(bool demo, int port, bool autoYes, AgentConfig cfg)
        {
            _engine.Demo = demo;
            AutoYes = autoYes;
            _cfg = cfg ?? new AgentConfig();
            _catalog = Catalog.Load();
            _catalog.LoadCache();
            Log.W("agent start demo=" + demo + " catalog=" + _catalog.All.Count + " items");
            // The remote refresh runs on a pool thread, so startup does not wait on the network.
            ThreadPool.QueueUserWorkItem(delegate {
                int n = Catalog.RefreshRemote(_catalog, _cfg, 8000);
                // Stamped whether or not the refresh succeeded, which also starts the 20-second
                // window that /api/queue checks.
                _lastRefresh = DateTime.UtcNow;
                if (n >= 0) Log.W("remote catalog loaded: " + n);
            });

            _http.Handler = Handle;
            bool listening = false;
            // Tries five ports in a row from the requested one; with the default 52616 that is
            // 52616-52620, the same range TryActivate probes. The first one that starts wins and
            // is published in Port.
            for (int p = port; p <= port + 4; p++)
            {
                if (_http.Start(p)) { Port = p; listening = true; break; }
            }
            if (!listening)
            {
                MessageBox.Show("本机端口 52616-52620 均被占用，装机助手无法启动。", "dorroto", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitThread();
                return;
            }

            _form = new MainForm(_engine, _catalog);
            _form.OpenLibrary = ShowLibrary;
            // The handler may run outside the UI thread, so the refresh is sent through
            // BeginInvoke. An exception, for example when the form has no handle, is swallowed.
            _engine.Changed += delegate { try { _form.BeginInvoke((MethodInvoker)delegate { _form.RefreshProgress(); }); } catch { } };

            _tray = new NotifyIcon();
            _tray.Text = "dorroto";
            try { _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { _tray.Icon = SystemIcons.Application; }
            _tray.Visible = true;
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开软件库", null, delegate { ShowLibrary(); });
            menu.Items.Add("打开装机窗口", null, delegate { ShowForm(); });
            menu.Items.Add("重新打开网页", null, delegate { try { Process.Start("https://kf.vendor.example/"); } catch { } });
            menu.Items.Add("打开日志目录", null, delegate { try { Process.Start("explorer.exe", Log.Dir); } catch { } });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { Quit(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { ShowForm(); };
            _tray.ShowBalloonTip(2500, "dorroto已就绪", "可直接在「软件库」挑软件，也能回网页一键安装。", ToolTipIcon.Info);
            _form.Show();
        }

        /// <summary>
        /// Brings the main window forward first so the library dialog is modal to it. EnqueueFromUi
        /// is passed in to receive the user's picks.
        /// </summary>
        void ShowLibrary()
        {
            try
            {
                ShowForm();
                var libForm = new LibraryForm(_catalog, _cfg, EnqueueFromUi);
                libForm.ShowDialog(_form);
                libForm.Dispose();
            }
            catch (Exception ex) { Log.W("library: " + ex.Message); }
        }

        /// <summary>
        /// Uses the same busy rule as /api/queue: a running queue is never replaced. Unlike the
        /// HTTP path, it shows no confirm dialog and calls Bind directly.
        /// </summary>
        void EnqueueFromUi(List<CatalogItem> list)
        {
            try
            {
                if (list == null || list.Count == 0) return;
                if (_engine.Busy)
                {
                    MessageBox.Show(_form, "已有安装任务在进行中，请等当前任务结束后再试。", "lannotor · 软件库", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _engine.Enqueue(list);
                ShowForm();
                _form.Bind();
            }
            catch (Exception ex) { Log.W("library enqueue: " + ex.Message); }
        }

        void ShowForm()
        {
            try { _form.Show(); if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal; _form.Activate(); } catch { }
        }

        /// <summary>
        /// Order matters. ForceClose comes before Close so OnFormClosing lets the form go, and the
        /// tray icon is hidden before disposal. The listener then stops, and ExitThread ends
        /// Application.Run.
        /// </summary>
        void Quit() { try { _form.ForceClose = true; _form.Close(); } catch { } try { _tray.Visible = false; _tray.Dispose(); } catch { } _http.Stop(); ExitThread(); }

        /// <summary>
        /// Routes by path and method. ping, catalog and state answer any method. queue, cancel and
        /// show need POST, and queue and cancel also need the Origin check. Anything else gets 404.
        /// </summary>
        private void Handle(HttpReq req, HttpRes res)
        {
            // A preflight gets an ok body for any path and never reaches the origin check.
            if (req.Method == "OPTIONS") { res.Json("{\"ok\":true}"); return; }
            if (req.Path == "/api/ping")
            {
                int installable = 0;
                foreach (var it in _catalog.All) if (!string.IsNullOrEmpty(it.url)) installable++;
                res.Json("{\"ok\":true,\"app\":\"ixdalio\",\"version\":" + JsonUtil.Q(Version) + ",\"port\":" + Port + ",\"demo\":" + (_engine.Demo ? "true" : "false") + ",\"catalog\":" + _catalog.All.Count + ",\"installable\":" + installable + ",\"admin\":" + (ExecUtil.IsAdmin() ? "true" : "false") + "}"); return;
            }
            if (req.Path == "/api/catalog")
            {
                var sb = new StringBuilder("{\"ok\":true,\"version\":" + JsonUtil.Q(_catalog.Version) + ",\"ids\":[");
                bool first = true;
                foreach (var it in _catalog.All) { if (!first) sb.Append(","); first = false; sb.Append(JsonUtil.Q(it.id)); }
                sb.Append("]}");
                res.Json(sb.ToString());
                return;
            }
            // Only the two POSTs that change state are checked; the read-only endpoints answer any
            // caller.
            if (req.Method == "POST" && (req.Path == "/api/queue" || req.Path == "/api/cancel") && !FromVendorPage(req)) { res.Status = 403; res.Json("{\"ok\":false,\"error\":\"请求来源不被允许\"}"); return; }
            if (req.Path == "/api/queue" && req.Method == "POST")
            {
                int unknown;
                var picked = ExtractIds(req.Body, out unknown);
                // If the page asks for ids the cache doesn't know, pull the catalog right away.
                if (unknown > 0 && (DateTime.UtcNow - _lastRefresh).TotalSeconds > 20)
                {
                    // Passes 4000 instead of startup's 8000, because the HTTP caller is waiting.
                    // Ids are re-read only when the refresh returns n >= 0. Example: last refresh
                    // 30 s ago and one unknown id, so a refresh runs; the same request 5 s later
                    // skips it and ends in 400.
                    int n = Catalog.RefreshRemote(_catalog, _cfg, 4000);
                    _lastRefresh = DateTime.UtcNow;
                    if (n >= 0) picked = ExtractIds(req.Body, out unknown);
                }
                // The message depends on unknown: any quoted token that looked like an id but
                // isn't in the catalog gives the "refresh the catalog" hint; otherwise the reply
                // says no id was recognised.
                if (picked.Count == 0) { res.Status = 400; res.Json("{\"ok\":false,\"error\":" + JsonUtil.Q(unknown > 0 ? "助手目录里还没有这些软件，请在电脑上打开「软件库」点一次「刷新目录」，或更新助手" : "没有可识别的软件 ID") + "}"); return; }
                // A busy engine gets HTTP 200 with ok:false, not an error status.
                if (_engine.Busy) { res.Json("{\"ok\":false,\"error\":\"已有安装任务在进行中\"}"); return; }
                var chosen = new List<CatalogItem>();
                // The indexer can't miss here, because ExtractIds returned only ids it found in
                // Map.
                foreach (var id in picked) chosen.Add(_catalog.Map[id]);
                int actionable = 0;
                foreach (var it in chosen) if (!string.IsNullOrEmpty(it.url)) actionable++;
                // Returns 409 only when no chosen item has a url. A mix is queued whole, including
                // the items without one.
                if (actionable == 0) { res.Status = 409; res.Json("{\"ok\":false,\"error\":\"所选软件都没有官方直链，请在电脑上打开「软件库」双击该软件打开官网下载\"}"); return; }
                bool accepted = false;
                if (AutoYes) accepted = true;
                else
                {
                    try
                    {
                        // Invoke blocks this request until the modal dialog closes, so the HTTP
                        // reply waits for the user's answer. If Invoke throws, accepted stays
                        // false and the reply says the user cancelled.
                        _form.Invoke((MethodInvoker)delegate
                        {
                            ShowForm();
                            using (var dlg = new ConfirmForm(chosen, _engine.Demo))
                            {
                                dlg.ShowDialog(_form);
                                accepted = dlg.Accepted;
                            }
                        });
                    }
                    catch (Exception ex) { Log.W("confirm dialog: " + ex.Message); }
                }
                if (!accepted) { res.Json("{\"ok\":false,\"error\":\"用户取消了安装\"}"); return; }
                _engine.Enqueue(chosen);
                // Uses BeginInvoke rather than Invoke, so the reply doesn't wait for the rows to
                // be rebuilt.
                try { _form.BeginInvoke((MethodInvoker)delegate { _form.Bind(); }); } catch { }
                res.Json("{\"ok\":true,\"queued\":" + chosen.Count + ",\"demo\":" + (_engine.Demo ? "true" : "false") + "}");
                return;
            }
            if (req.Path == "/api/state") { res.Json(StateJson()); return; }
            if (req.Path == "/api/cancel" && req.Method == "POST") { _engine.Cancel(); res.Json("{\"ok\":true}"); return; }
            // Target of TryActivate from a second launch. It replies ok even if showing the window
            // fails.
            if (req.Path == "/api/show" && req.Method == "POST") { try { _form.BeginInvoke((MethodInvoker)delegate { ShowForm(); }); } catch { } res.Json("{\"ok\":true}"); return; }
            res.Status = 404; res.Json("{\"ok\":false,\"error\":\"not found\"}");
        }

        /// <summary>
        /// A browser sends the page's Origin; only the vendor's site, the catalog service's origin,
        /// may queue or cancel. A request without one comes from no web page.
        /// </summary>
        bool FromVendorPage(HttpReq req)
        {
            string origin;
            if (!req.Headers.TryGetValue("Origin", out origin)) return true;
            try { return string.Equals(origin, new Uri(_cfg.CatalogUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Reads ids from the raw body without JSON parsing. Every double-quoted token of 1-41
        /// letters, digits or hyphens that doesn't start with a hyphen is a candidate, and the four
        /// skipped words count as keys. Known ids are kept once, in the order first seen; every
        /// other candidate, repeats included, adds to unknown.
        /// </summary>
        List<string> ExtractIds(string body, out int unknown)
        {
            unknown = 0;
            var list = new List<string>();
            foreach (Match m in Regex.Matches(body, "\"([a-zA-Z0-9][a-zA-Z0-9\\-]{0,40})\""))
            {
                var v = m.Groups[1].Value;
                if (v == "items" || v == "plan" || v == "source" || v == "demo") continue;
                // Example: {"items":["a-1","zz","a-1"]} with only a-1 in the catalog returns [a-1]
                // with unknown = 1.
                if (_catalog.Map.ContainsKey(v)) { if (!list.Contains(v)) list.Add(v); }
                else unknown++;
            }
            return list;
        }

        /// <summary>
        /// Time of the last remote catalog refresh; a new refresh for unknown ids
        /// is only attempted when this is more than 20 seconds old.
        /// </summary>
        DateTime _lastRefresh = DateTime.MinValue;

        /// <summary>
        /// Builds the /api/state body from one snapshot, so all items reflect the same moment.
        /// Percent and exitCode are written as raw numbers and, unlike the form's bar, percent is
        /// not clamped.
        /// </summary>
        string StateJson()
        {
            var items = _engine.Snapshot();
            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"busy\":").Append(_engine.Busy ? "true" : "false");
            sb.Append(",\"demo\":").Append(_engine.Demo ? "true" : "false");
            sb.Append(",\"version\":").Append(JsonUtil.Q(AgentContext.Version));
            sb.Append(",\"items\":[");
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"id\":").Append(JsonUtil.Q(it.Id));
                sb.Append(",\"name\":").Append(JsonUtil.Q(it.Name));
                sb.Append(",\"status\":").Append(JsonUtil.Q(it.StatusKey));
                sb.Append(",\"percent\":").Append(it.Percent);
                sb.Append(",\"text\":").Append(JsonUtil.Q(it.Text));
                sb.Append(",\"error\":").Append(JsonUtil.Q(it.Error));
                sb.Append(",\"exitCode\":").Append(it.ExitCode);
                sb.Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
