// Stand-in for the vendor's catalog service and download server (stubs/), on 127.0.0.1 only.
// Usage: CatalogStub.exe PORT KEY [ITEMS.json]
//   GET /api/api.php?action=agent-catalog  -> {"ok":true,"payload":"<catalog JSON>","sig":"<HMAC-SHA256 hex>"}
//   GET /files/NAME                        -> a file beside this exe, with its Content-Length
// Each item's url is "/files/NAME" in the items file and is served here; a missing sha256 is
// computed from that file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CatalogStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string key = args[1];
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string itemsFile = args.Length > 2 ? args[2] : Path.Combine(dir, "items.json");
            string host = "http://127.0.0.1:" + port;

            var ser = new JavaScriptSerializer();
            var catalog = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(itemsFile, Encoding.UTF8));
            foreach (Dictionary<string, object> it in (System.Collections.ArrayList)catalog["items"])
            {
                string url = (string)it["url"];
                if (!url.StartsWith("/files/")) continue;
                if (!it.ContainsKey("sha256"))
                    using (var sha = SHA256.Create())
                        it["sha256"] = Hex(sha.ComputeHash(File.ReadAllBytes(FilePath(dir, url))));
                it["url"] = host + url;
            }
            string payload = ser.Serialize(catalog);
            string sig;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                sig = Hex(h.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            byte[] answer = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "ok", true }, { "payload", payload }, { "sig", sig } }));

            var listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            Console.WriteLine("catalog stand-in on " + host + "/api/api.php?action=agent-catalog");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    string file = FilePath(dir, path);
                    if (path == "/api/api.php" && ctx.Request.QueryString["action"] == "agent-catalog")
                    {
                        ctx.Response.ContentType = "application/json; charset=utf-8";
                        ctx.Response.ContentLength64 = answer.Length;
                        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    }
                    else if (path.StartsWith("/files/") && File.Exists(file))
                    {
                        using (var fs = File.OpenRead(file))
                        {
                            ctx.Response.ContentType = "application/octet-stream";
                            ctx.Response.ContentLength64 = fs.Length;
                            fs.CopyTo(ctx.Response.OutputStream);
                        }
                    }
                    else ctx.Response.StatusCode = 404;
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
                ctx.Response.Close();
            }
        }

        static string FilePath(string dir, string urlPath)
        {
            return Path.Combine(dir, Path.GetFileName(urlPath));
        }

        static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
