/*
 * Runs a local installer agent. Settings come from config.ini and command-line switches. The
 * software catalog is built from a local or embedded JSON file, then widened by a signed remote
 * list and its on-disk cache. Engine downloads, hash-checks and silently installs the chosen items
 * on a background thread, reporting progress by mutating InstallItem fields and raising Changed.
 * HttpServer accepts loopback connections, parses one request per connection and passes it to a
 * pluggable Handler that fills an HttpRes. Log records failures that are otherwise swallowed
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace IxdaLio
{
    /// <summary>
    /// Holds where to fetch the remote catalog and the key used to check its signature; Load fills
    /// it in layers.
    /// </summary>
    public class AgentConfig
    {
        public string CatalogUrl = "https://catalog-service.example/api/api.php?action=agent-catalog";
        public string CatalogKey = ""; // 与服务端 IXDALIO_CATALOG_SIGNING_KEY 对齐（单次 HMAC）
        /// <summary>
        /// Defaults are overridden first by config.ini beside the executable, then by command-line
        /// switches, so a switch wins over the file. Any failure reading the file is swallowed and
        /// the earlier values remain.
        /// </summary>
        public static AgentConfig Load(string[] args)
        {
            var c = new AgentConfig();
            try
            {
                string p = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "config.ini");
                if (File.Exists(p))
                {
                    foreach (var line in File.ReadAllLines(p, System.Text.Encoding.UTF8))
                    {
                        string t = line.Trim();
                        // Blank lines and lines starting with # or ; are comments and are skipped.
                        if (t.Length == 0 || t[0] == '#' || t[0] == ';') continue;
                        int i = t.IndexOf('=');
                        // i <= 0 drops lines with no '=' and lines with an empty key such as
                        // '=value'.
                        if (i <= 0) continue;
                        // Keys are case-insensitive and accept both the joined and the underscore
                        // spelling; unknown keys are ignored, and a repeated key keeps its last
                        // value.
                        string k = t.Substring(0, i).Trim().ToLowerInvariant();
                        string v = t.Substring(i + 1).Trim();
                        if (k == "catalogurl" || k == "catalog_url") c.CatalogUrl = v;
                        else if (k == "catalogkey" || k == "catalog_key") c.CatalogKey = v;
                    }
                }
            }
            catch { }
            foreach (var a in args)
            {
                // The prefix is matched case-sensitively and the value is everything after it;
                // '--catalog=' is 10 characters, so '--catalog=x' yields 'x', and '--key=' is 6.
                if (a.StartsWith("--catalog=")) c.CatalogUrl = a.Substring(10);
                else if (a.StartsWith("--key=")) c.CatalogKey = a.Substring(6);
            }
            return c;
        }
    }

    /// <summary>
    /// Keeps catalog entries twice: Map for case-insensitive lookup by id, and All as a list for
    /// enumeration.
    /// </summary>
    public class Catalog
    {
        public string Version = "";
        public Dictionary<string, CatalogItem> Map = new Dictionary<string, CatalogItem>(System.StringComparer.OrdinalIgnoreCase);
        public List<CatalogItem> All = new List<CatalogItem>();

        /// <summary>
        /// Reads catalog.json beside the executable if present, otherwise the embedded
        /// RenletoCatalog.json resource. With neither, an empty catalog is returned, and a parse
        /// failure is logged and also yields an empty catalog.
        /// </summary>
        public static Catalog Load()
        {
            string json = null;
            // 1) 外部 catalog.json
            try
            {
                string ext = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "catalog.json");
                // An external file takes precedence even if it later fails to parse, because the
                // embedded resource is tried only when no text was read.
                if (File.Exists(ext)) json = File.ReadAllText(ext, System.Text.Encoding.UTF8);
            }
            catch { }
            // 2) 嵌入资源
            if (json == null)
            {
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    using (var s = asm.GetManifestResourceStream("RenletoCatalog.json"))
                        if (s != null) using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) json = r.ReadToEnd();
                }
                catch { }
            }
            var cat = new Catalog();
            if (json == null) return cat;
            try
            {
                // The serializer's length cap is raised to 8 MB so a large catalog file is
                // accepted.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                var root = ser.Deserialize<CatalogFile>(json);
                if (root != null && root.items != null)
                {
                    cat.Version = root.version;
                    foreach (var it in root.items)
                    {
                        // Entries without an id are dropped because Map is keyed on it.
                        if (it == null || string.IsNullOrEmpty(it.id)) continue;
                        cat.All.Add(it);
                        cat.Map[it.id] = it;
                    }
                }
            }
            catch (Exception e) { Log.W("catalog parse failed: " + e.Message); }
            return cat;
        }

        // 合并条目：已有 id 被新条目覆盖，新 id 新增，并重建 All；返回新增数量
        public int Merge(List<CatalogItem> list)
        {
            // added counts ids new to Map and becomes the return value.
            int added = 0;
            foreach (var it in list)
            {
                if (it == null || string.IsNullOrEmpty(it.id)) continue;
                // An id counts as added only when it is not already present, compared ignoring
                // case; an overwrite replaces the entry but is not counted. Example: merging a, A,
                // b into a map holding b adds 1, and the A entry replaces a.
                if (!Map.ContainsKey(it.id)) added++;
                Map[it.id] = it;
            }
            // All is rebuilt from Map, so it holds one entry per id in the dictionary's
            // enumeration order rather than in load order.
            var all = new List<CatalogItem>();
            foreach (var x in Map.Values) all.Add(x);
            // A new list replaces the old one instead of being edited in place, so a caller still
            // holding the previous All is not changed underneath.
            All = all;
            return added;
        }

        // 从远程条目合并（仅接受 HTTPS 软件直链；本地回环 http 仅供调试）
        public int MergeRemote(RemoteCatalog rc, bool allowHttp, string localHost)
        {
            // Null input merges nothing and returns 0.
            if (rc == null || rc.items == null) return 0;
            var cooked = new List<CatalogItem>();
            foreach (var it in rc.items)
            {
                if (it == null || string.IsNullOrEmpty(it.id) || string.IsNullOrEmpty(it.url)) continue;
                // Ids must be 1 to 64 characters of lowercase letters, digits or hyphens, not
                // starting with a hyphen; 'vlc-player' passes, while 'VLC' and '-x' are skipped.
                if (!System.Text.RegularExpressions.Regex.IsMatch(it.id, "^[a-z0-9][a-z0-9\\-]{0,63}$")) continue;
                if (it.url.Length > 800) continue;
                bool isHttps = it.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                bool isLocalHttp = allowHttp && it.url.StartsWith("http://" + localHost, StringComparison.OrdinalIgnoreCase);
                if (!isHttps && !isLocalHttp) continue;
                // A hash is optional, but when present it must be exactly 64 hex digits, the hex
                // length of a SHA-256 digest; otherwise the whole entry is dropped.
                if (!string.IsNullOrEmpty(it.sha256) && !System.Text.RegularExpressions.Regex.IsMatch(it.sha256, "^[a-fA-F0-9]{64}$")) continue;
                // Length caps reject the entry rather than truncating it: args over 512
                // characters, names over 64, URLs over 800.
                if (it.args != null && it.args.Length > 512) continue;
                if (it.name != null && it.name.Length > 64) continue;
                // Each accepted RemoteItem is copied field by field into a new CatalogItem, so
                // category, note and size keep their defaults.
                cooked.Add(new CatalogItem
                {
                    id = it.id,
                    name = it.name,
                    publisher = it.publisher,
                    url = it.url,
                    fileName = it.fileName,
                    args = it.args,
                    sha256 = it.sha256,
                    match = it.match,
                    elevate = it.elevate,
                    page = it.page,
                });
            }
            // The return value is Merge's count of ids new to this catalog, not the number of
            // entries accepted.
            return Merge(cooked);
        }

        // 拉取云端配置清单（单次 HMAC）
        public static int RefreshRemote(Catalog cat, AgentConfig cfg, int timeoutMs)
        {
            // Returns -1 on any failure: bad config, refused scheme, network or parse errors, or a
            // signature mismatch. On success it returns the number of items in the remote payload
            // before filtering.
            if (cat == null || cfg == null || string.IsNullOrEmpty(cfg.CatalogUrl)) return -1;
            Uri uri;
            if (!Uri.TryCreate(cfg.CatalogUrl, UriKind.Absolute, out uri)) return -1;
            // http is tolerated only for a loopback host, and this same flag later lets
            // MergeRemote accept http download links on that host.
            bool isLocal = uri.IsLoopback;
            if (uri.Scheme != Uri.UriSchemeHttps && !(isLocal && uri.Scheme == Uri.UriSchemeHttp))
            {
                Log.W("catalog: refuse non-https " + cfg.CatalogUrl);
                return -1;
            }
            try
            {
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                req.UserAgent = "IxdaLio/" + AgentContext.Version;
                // Timeout bounds getting the response and ReadWriteTimeout bounds each read; both
                // use the caller's timeoutMs.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Headers["X-IxdaLio"] = AgentContext.Version;
                string body;
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                    body = sr.ReadToEnd();

                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                ser.MaxJsonLength = 16 * 1024 * 1024;
                var rsp = ser.Deserialize<RemoteEnvelope>(body);
                // The response is an envelope: ok must be true, and payload carries the catalog
                // JSON as a string so the signature covers the exact text received.
                if (rsp == null || !rsp.ok || string.IsNullOrEmpty(rsp.payload)) return -1;
                // The signature check runs only when a key is configured; the sig is lowercased
                // first, so uppercase hex from the server still matches.
                if (!string.IsNullOrEmpty(cfg.CatalogKey))
                {
                    string calc = Hmac(rsp.payload, cfg.CatalogKey);
                    string got = rsp.sig == null ? "" : rsp.sig.ToLowerInvariant();
                    // A null from Hmac counts as a mismatch.
                    if (calc == null || calc != got)
                    {
                        Log.W("catalog: signature mismatch");
                        return -1;
                    }
                }
                // The payload is deserialized a second time, now as the catalog itself.
                var inner = ser.Deserialize<RemoteCatalog>(rsp.payload);
                if (inner == null) return -1;
                int added = cat.MergeRemote(inner, isLocal, uri.Host);
                // The raw payload is cached only after the envelope checks pass and the merge
                // completes, so LoadCache can reuse it on a later start.
                SaveCache(rsp.payload);
                // The reported count is the raw item count, which can exceed what MergeRemote
                // accepted.
                int total = inner.items == null ? 0 : inner.items.Count;
                Log.W("catalog refreshed: " + total + " items, new " + added);
                return total;
            }
            catch (Exception e)
            {
                Log.W("catalog refresh failed: " + e.Message);
                return -1;
            }
        }

        /// <summary>
        /// Returns HMAC-SHA256 over the UTF-8 bytes of data, keyed by the UTF-8 bytes of key, as 64
        /// lowercase hex characters, or null if anything throws.
        /// </summary>
        private static string Hmac(string data, string key)
        {
            try
            {
                using (var h = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key)))
                {
                    var b = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
                    var sb = new System.Text.StringBuilder(b.Length * 2);
                    // x2 writes two lowercase hex digits per byte, matching the lowercased sig it
                    // is compared with.
                    foreach (var v in b) sb.Append(v.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Ensures the per-user IxdaLio folder exists and returns the cache file path; a failure to
        /// create the folder is ignored here.
        /// </summary>
        private static string CachePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaLio");
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "catalog.remote.json");
        }

        /// <summary>
        /// Write failures are swallowed so a cache problem never fails the refresh.
        /// </summary>
        private static void SaveCache(string payload)
        {
            try { File.WriteAllText(CachePath(), payload, System.Text.Encoding.UTF8); }
            catch { }
        }

        /// <summary>
        /// Merges the last cached payload into this catalog through MergeRemote's per-item filters,
        /// allowing http links only for 127.0.0.1. A missing or unreadable cache leaves the catalog
        /// unchanged.
        /// </summary>
        public void LoadCache()
        {
            try
            {
                string p = CachePath();
                if (!File.Exists(p)) return;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                var rc = ser.Deserialize<RemoteCatalog>(File.ReadAllText(p, System.Text.Encoding.UTF8));
                if (rc != null) MergeRemote(rc, true, "127.0.0.1");
            }
            catch { }
        }
    }

    /// <summary>
    /// Mutable progress record for one queued install; Engine's worker thread updates it, and
    /// readers see it through Snapshot after Changed fires.
    /// </summary>
    public class InstallItem
    {
        public string Id, Name, Url, Args, Sha256, Match;
        public bool Elevate;
        public ItemStatus Status = ItemStatus.Waiting;
        public string Text = "等待中";
        public int Percent;
        public int ExitCode;
        public string Error;
        public string File;
        // JSON 用的小写状态码（与网页区分中文 Text）
        public string StatusKey
        {
            get
            {
                // Waiting and any status not listed map to 'waiting'.
                switch (Status)
                {
                    case ItemStatus.Downloading: return "downloading";
                    case ItemStatus.Verifying: return "verifying";
                    case ItemStatus.Installing: return "installing";
                    case ItemStatus.Done: return "done";
                    case ItemStatus.Failed: return "failed";
                    case ItemStatus.Skipped: return "skipped";
                    case ItemStatus.Cancelled: return "cancelled";
                    default: return "waiting";
                }
            }
        }
    }

    /// <summary>
    /// Appends timestamped lines to a per-day file under the user's IxdaLio logs folder; every
    /// error is swallowed so logging never throws into callers.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        public static string Dir
        {
            get
            {
                // The path is rebuilt and folder creation attempted on every read, so a deleted
                // log folder is recreated on the next write.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaLio", "logs");
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }
        public static void W(string msg)
        {
            try
            {
                // The lock serialises appends from HTTP pool threads, the install worker and other
                // callers so lines from this process don't interleave.
                lock (_lock)
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg;
                    // The file name carries the current date, so each day's messages go to their
                    // own agent-<date>.log file.
                    File.AppendAllText(Path.Combine(Dir, "agent-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Parsed request passed to Handler; Path has any query string removed, and header names are
    /// matched ignoring case.
    /// </summary>
    public class HttpReq
    {
        public string Method = "GET";
        public string Path = "/";
        public string Body = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Response the Handler fills in; the defaults send a 200 with an empty JSON object.
    /// </summary>
    public class HttpRes
    {
        public int Status = 200;
        public string Body = "{}";
        public string ContentType = "application/json; charset=utf-8";
        /// <summary>
        /// Json replaces the body and also resets the content type to JSON.
        /// </summary>
        public void Json(string s) { Body = s; ContentType = "application/json; charset=utf-8"; }
    }

    // 极简 HTTP/1.1：仅本地使用，带 Content-Length。TCP + 线程池处理每个连接。
    public class HttpServer
    {
        /// <summary>
        /// The listener is shared with the accept thread; Stop closes it, which makes
        /// AcceptTcpClient throw and ends Loop.
        /// </summary>
        private System.Net.Sockets.TcpListener _listener;
        private Thread _thread;
        public int Port { get; private set; }
        /// <summary>
        /// Handler is called on a thread-pool thread for each request, so simultaneous connections
        /// can run it concurrently.
        /// </summary>
        public Action<HttpReq, HttpRes> Handler;

        /// <summary>
        /// Binds only to the loopback address, so other machines cannot connect; returns false and
        /// logs if the port is taken or binding fails.
        /// </summary>
        public bool Start(int port)
        {
            try
            {
                _listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                _listener.Start();
                Port = port;
                // The accept loop runs on a background thread so it doesn't keep the process
                // alive.
                _thread = new Thread(Loop);
                _thread.IsBackground = true;
                _thread.Name = "renleto-http";
                _thread.Start();
                return true;
            }
            catch (Exception e)
            {
                Log.W("listen " + port + " failed: " + e.Message);
                return false;
            }
        }

        private void Loop()
        {
            while (true)
            {
                System.Net.Sockets.TcpClient c = null;
                // Any accept error, including the one raised after Stop, ends the loop.
                try { c = _listener.AcceptTcpClient(); } catch { break; }
                // Each connection goes to the thread pool so a slow client does not block
                // accepting others.
                var captured = c;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(captured));
            }
        }

        private void Handle(System.Net.Sockets.TcpClient c)
        {
            try
            {
                using (c)
                using (var stream = c.GetStream())
                {
                    // A 15-second receive timeout makes a stalled client's Read throw, ending this
                    // handler through the outer catch.
                    c.ReceiveTimeout = 15000;
                    var req = new HttpReq();
                    // 读请求头
                    var buf = new byte[8192];
                    var ms = new MemoryStream();
                    int headerEnd = -1;
                    // Reads until the blank line ending the headers appears; a client that closes
                    // first gets no response. After each read the search restarts from the start
                    // of all buffered bytes.
                    while (headerEnd < 0)
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0) return;
                        ms.Write(buf, 0, n);
                        // The needle 13,10,13,10 is CRLF CRLF, the end of the headers.
                        headerEnd = IndexOf(ms.ToArray(), new byte[] { 13, 10, 13, 10 });
                    }
                    var received = ms.ToArray();
                    // headerEnd is the index of the CRLF CRLF, so the header text excludes it and
                    // the body starts 4 bytes later.
                    string head = System.Text.Encoding.UTF8.GetString(received, 0, headerEnd);
                    var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // The request line is split on spaces into method and target; the method is
                    // upper-cased, and a missing target defaults to '/'.
                    var first = lines[0].Split(' ');
                    req.Method = first[0].ToUpperInvariant();
                    req.Path = first.Length > 1 ? first[1] : "/";
                    // Dropping the query means '/status?x=1' is routed as '/status'.
                    if (req.Path.Contains("?")) req.Path = req.Path.Substring(0, req.Path.IndexOf('?'));
                    for (int i = 1; i < lines.Length; i++)
                    {
                        int colon = lines[i].IndexOf(':');
                        // Header lines without a colon are ignored, and a repeated header keeps
                        // its last value.
                        if (colon > 0) req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                    }
                    int bodyLen = 0;
                    // A missing or unparsable Content-Length leaves bodyLen at 0, so no further
                    // body is read.
                    if (req.Headers.ContainsKey("Content-Length")) int.TryParse(req.Headers["Content-Length"], out bodyLen);
                    // 已读部分的 body 估计
                    int bodyRead = received.Length - (headerEnd + 4);
                    var bodyBuf = new MemoryStream();
                    if (bodyRead > 0) bodyBuf.Write(received, headerEnd + 4, bodyRead);
                    // The rest of the body is read in chunks no larger than what is still missing;
                    // an early close stops with a short body.
                    while (bodyBuf.Length < bodyLen)
                    {
                        int n = stream.Read(buf, 0, Math.Min(buf.Length, (int)(bodyLen - bodyBuf.Length)));
                        if (n <= 0) break;
                        bodyBuf.Write(buf, 0, n);
                    }
                    req.Body = System.Text.Encoding.UTF8.GetString(bodyBuf.ToArray());

                    var res = new HttpRes();
                    try
                    {
                        // With no Handler set, the default 200 with '{}' is sent.
                        if (Handler != null) Handler(req, res);
                    }
                    catch (Exception e)
                    {
                        // An exception from the handler becomes a 500 whose JSON error field is
                        // the exception message, escaped by JsonUtil.Q.
                        res.Status = 500;
                        res.Json("{\"ok\":false,\"error\":" + JsonUtil.Q(e.Message) + "}");
                    }
                    // Content-Length counts UTF-8 bytes rather than characters, so non-ASCII text
                    // is sized correctly.
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(res.Body);
                    var hdr = new System.Text.StringBuilder();
                    // Any status other than 200 gets the reason phrase ERR.
                    hdr.Append("HTTP/1.1 ").Append(res.Status).Append(" ").Append(res.Status == 200 ? "OK" : "ERR").Append("\r\n");
                    hdr.Append("Content-Type: ").Append(res.ContentType).Append("\r\n");
                    hdr.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                    // These CORS headers, including Allow-Private-Network, let a web page in a
                    // browser call this loopback server and send an X-RENLETO-Token header.
                    hdr.Append("Access-Control-Allow-Origin: *\r\n");
                    hdr.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
                    hdr.Append("Access-Control-Allow-Headers: Content-Type, X-RENLETO-Token\r\n");
                    hdr.Append("Access-Control-Allow-Private-Network: true\r\n");
                    hdr.Append("Cache-Control: no-store\r\n");
                    // Connection: close matches the one-request-per-connection design; the using
                    // blocks close the socket after the flush.
                    hdr.Append("Connection: close\r\n\r\n");
                    var hb = System.Text.Encoding.ASCII.GetBytes(hdr.ToString());
                    stream.Write(hb, 0, hb.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (Exception e) { Log.W("http handle: " + e.Message); }
        }

        /// <summary>
        /// Plain byte search returning the first index where needle occurs in haystack, or -1; a
        /// haystack shorter than the needle skips the loop.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                    if (haystack[i + j] != needle[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Stopping the listener ends the accept loop; connections already on the pool finish on
        /// their own.
        /// </summary>
        public void Stop()
        {
            try { if (_listener != null) _listener.Stop(); } catch { }
        }
    }

    public static class JsonUtil
    {
        /// <summary>
        /// Returns s as a quoted JSON string literal, or the bare token null when s is null.
        /// </summary>
        public static string Q(string s)
        {
            if (s == null) return "null";
            var sb = new System.Text.StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            return sb.Append("\"").ToString();
        }
    }

    /// <summary>
    /// Runs an install queue on a background worker. Enqueue replaces Items, and the worker reads a
    /// copy taken under the lock.
    /// </summary>
    public class Engine
    {
        private readonly object _lock = new object();
        public readonly List<InstallItem> Items = new List<InstallItem>();
        /// <summary>
        /// Changed fires on the worker thread and on Enqueue's caller thread, so subscribers run on
        /// those threads.
        /// </summary>
        public event Action Changed;
        public bool Busy;
        public bool Demo;
        /// <summary>
        /// Here CancelRequested is polled between items, between demo steps and between download
        /// chunks.
        /// </summary>
        public bool CancelRequested;
        private Thread _worker;

        /// <summary>
        /// Exceptions from subscribers are swallowed so a failing listener cannot stop the worker.
        /// </summary>
        public void Raise() { try { if (Changed != null) Changed(); } catch { } }

        /// <summary>
        /// Returns a shallow copy: the InstallItem objects are shared and may change while the
        /// caller reads them.
        /// </summary>
        public List<InstallItem> Snapshot() { lock (_lock) return new List<InstallItem>(Items); }

        /// <summary>
        /// Replaces the queue with fresh InstallItems built from the catalog entries, then starts a
        /// new worker thread.
        /// </summary>
        public void Enqueue(List<CatalogItem> list)
        {
            lock (_lock)
            {
                Items.Clear();
                foreach (var it in list)
                {
                    Items.Add(new InstallItem { Id = it.id, Name = it.name, Url = it.url, Args = it.args, Sha256 = it.sha256, Match = it.match, Elevate = it.elevate });
                }
            }
            // CancelRequested is cleared so an earlier cancel does not affect the new queue.
            Busy = true; CancelRequested = false;
            Raise();
            _worker = new Thread(Run);
            _worker.IsBackground = true;
            _worker.Name = "renleto-install";
            _worker.Start();
        }

        /// <summary>
        /// Only sets the flag; the current item stops or finishes at its next check.
        /// </summary>
        public void Cancel()
        {
            CancelRequested = true;
        }

        private void Run()
        {
            List<InstallItem> queue;
            // The worker iterates a copy, so a later Enqueue clearing Items does not disturb this
            // loop.
            lock (_lock) queue = new List<InstallItem>(Items);
            foreach (var it in queue)
            {
                // Once cancel is set, every remaining item is marked cancelled without being
                // started.
                if (CancelRequested) { it.Status = ItemStatus.Cancelled; it.Text = "已取消"; it.Percent = 0; Raise(); continue; }
                try
                {
                    ProcessOne(it);
                }
                catch (OperationCanceledException)
                {
                    it.Status = ItemStatus.Cancelled; it.Text = "已取消"; it.Percent = 0;
                    // The partially downloaded file is removed.
                    try { File.Delete(it.File); } catch { }
                }
                catch (Exception e)
                {
                    // Any other failure marks only this item failed and logs it, and the loop
                    // moves on.
                    it.Status = ItemStatus.Failed; it.Text = "失败"; it.Error = e.Message;
                    Log.W("install " + it.Id + " failed: " + e.Message);
                }
                Raise();
            }
            // Busy is cleared and Changed raised once more after the last item.
            Busy = false;
            Raise();
            Log.W("queue finished");
        }

        /// <summary>
        /// Demo mode only simulates progress. Otherwise it skips already installed products,
        /// downloads to a timestamped cache file, checks the hash when one is configured, then runs
        /// the installer and maps its exit code to a status.
        /// </summary>
        private void ProcessOne(InstallItem it)
        {
            Log.W("start " + it.Id + " (" + it.Name + ") demo=" + Demo);
            if (Demo)
            {
                it.Status = ItemStatus.Downloading; it.Text = "下载中"; Raise();
                // Demo progress runs 0 to 100 in steps of 5: 21 updates about 60 ms apart, roughly
                // 1.3 s.
                for (int p = 0; p <= 100; p += 5)
                {
                    if (CancelRequested) { it.Status = ItemStatus.Cancelled; it.Text = "已取消"; return; }
                    it.Percent = p;
                    it.Text = "下载中 " + p + "%";
                    Raise();
                    Thread.Sleep(60);
                }
                it.Status = ItemStatus.Verifying; it.Text = "校验安装包"; Raise();
                Thread.Sleep(350);
                it.Status = ItemStatus.Installing; it.Text = "静默安装中"; it.Percent = 100; Raise();
                Thread.Sleep(900);
                it.Status = ItemStatus.Done; it.Text = "安装完成";
                Raise();
                return;
            }

            // 若注册表已有该产品则跳过
            if (!string.IsNullOrEmpty(it.Match) && RegistryUtil.IsInstalled(it.Match))
            {
                it.Status = ItemStatus.Skipped; it.Text = "已安装，跳过"; it.Percent = 100;
                Raise(); return;
            }

            if (string.IsNullOrEmpty(it.Url))
            {
                // An item without a URL fails through Run's catch, which records this message as
                // its error.
                throw new Exception("该软件未配置官方下载直链，请到官网下载或联系工程师");
            }

            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaLio", "cache");
            Directory.CreateDirectory(cache);
            // The name is id, a timestamp and the URL path's extension: id 'vlc' with path
            // '/files/setup.msi' gives 'vlc-<timestamp>.msi'. A path without an extension falls
            // back to .exe.
            string fn = it.Id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + Path.GetExtension(new Uri(it.Url).AbsolutePath);
            if (string.IsNullOrEmpty(Path.GetExtension(fn))) fn += ".exe";
            string dest = Path.Combine(cache, fn);
            it.File = dest;

            it.Status = ItemStatus.Downloading; it.Text = "下载中"; it.Percent = 0; Raise();
            // Download returns the lowercase hex SHA-256 of the bytes written, computed while
            // streaming.
            string sha = Download(it.Url, dest, it);

            if (!string.IsNullOrEmpty(it.Sha256))
            {
                it.Status = ItemStatus.Verifying; it.Text = "校验文件完整性"; Raise();
                // The comparison ignores case, so an uppercase hash in the catalog still matches;
                // on mismatch the file is deleted and the item fails.
                if (!string.Equals(sha, it.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(dest); } catch { }
                    throw new Exception("安装包校验失败，已删除文件（可能是下载被劫持或版本已更新）");
                }
            }
            it.Status = ItemStatus.Installing; it.Text = "静默安装中"; it.Percent = 100; Raise();
            int code = ExecUtil.RunInstaller(dest, it.Args, it.Elevate, it);
            it.ExitCode = code;
            // 0 is success, and 3010 and 1641 are the Windows Installer codes for success with a
            // restart required or initiated, shown as needing a restart.
            if (code == 0 || code == 3010 || code == 1641)
            {
                it.Status = ItemStatus.Done; it.Text = code == 0 ? "安装完成" : "安装完成（需重启）";
            }
            else
            {
                // Any other exit code fails the item without throwing, so Run does not log it.
                it.Status = ItemStatus.Failed; it.Text = "安装失败 (退出码 " + code + ")"; it.Error = "exit code " + code;
            }
            Raise();
        }

        /// <summary>
        /// Streams the response to dest while hashing the same bytes. Percent is updated per chunk,
        /// and the progress text at most every 120 ms.
        /// </summary>
        private string Download(string url, string dest, InstallItem it)
        {
            // This sets the process-wide protocol to TLS 1.2 for every later request, not only
            // this one.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) IxdaLio/1.0";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                long total = resp.ContentLength;
                byte[] buf = new byte[64 * 1024];
                long done = 0;
                int n;
                DateTime lastUi = DateTime.MinValue;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancel is checked after each read and throws OperationCanceledException,
                    // which Run turns into a cancelled item; the using blocks close the file
                    // first.
                    if (CancelRequested) throw new OperationCanceledException("已取消");
                    fs.Write(buf, 0, n);
                    // TransformBlock feeds the hash incrementally so the file is not read again;
                    // TransformFinalBlock afterwards completes sha.Hash.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    // When the server sends no length, ContentLength is -1 and Percent stays
                    // unchanged until it is set to 100 at the end.
                    if (total > 0)
                    {
                        // Percent uses integer division: 3,500,000 of 10,000,000 bytes gives 35.
                        it.Percent = (int)(done * 100 / total);
                        if ((DateTime.Now - lastUi).TotalMilliseconds > 120)
                        {
                            lastUi = DateTime.Now;
                            it.Text = "下载中 " + it.Percent + "%  " + Fmt(done) + " / " + Fmt(total);
                            Raise();
                        }
                    }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                it.Percent = 100;
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Formats a byte count: above 1 MiB as MB with one decimal, above 1 KiB as whole KB, else
        /// as bytes. For example, 1,572,864 gives 1.5MB, 2,048 gives 2KB, and exactly 1,024 gives
        /// 1024B.
        /// </summary>
        private static string Fmt(long b)
        {
            if (b > 1024 * 1024) { double m = b / 1024.0 / 1024.0; return m.ToString("0.0") + "MB"; }
            if (b > 1024) return (b / 1024.0).ToString("0") + "KB";
            return b + "B";
        }
    }
}
