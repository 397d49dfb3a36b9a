/*
 * These tests cover loading the built-in catalog, reading the catalog URL and key from arguments,
 * and the rules MergeRemote uses to accept or refuse remote items. They also cover RefreshRemote
 * against the CatalogStub process, where the signature key decides whether anything is merged or
 * cached. The rest checks the registry name match and JSON string quoting. xUnit passes in the
 * shared StubServer that the "agent" collection creates once for all its classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace IxdaLio.Tests
{
    [Collection("agent")]
    public class CatalogTests
    {
        readonly StubServer _stub;
        public CatalogTests(StubServer stub) { _stub = stub; }

        [Fact]
        public void BuiltInCatalogLoadsFromTheEmbeddedResource()
        {
            var cat = Catalog.Load();
            Assert.NotEmpty(cat.All);
            // Equal counts, together with each Map entry being the same object as in All, show
            // that ids are unique and that Map indexes the very items in All.
            Assert.Equal(cat.All.Count, cat.Map.Count);
            Assert.All(cat.All, it => Assert.Same(it, cat.Map[it.id]));
            Assert.Contains(cat.All, it => !string.IsNullOrEmpty(it.url));
            // The embedded catalog is expected to hold at least one downloadable item and at least
            // one page-only item.
            Assert.Contains(cat.All, it => string.IsNullOrEmpty(it.url) && !string.IsNullOrEmpty(it.page));
        }

        [Fact]
        public void ConfigTakesCatalogUrlAndKeyFromArgs()
        {
            var cfg = AgentConfig.Load(new[] { "--demo", "--catalog=http://127.0.0.1:9/c", "--key=k1" });
            Assert.Equal("http://127.0.0.1:9/c", cfg.CatalogUrl);
            Assert.Equal("k1", cfg.CatalogKey);
        }

        /// <summary>
        /// Name defaults to "n", so only the cases that test names pass one.
        /// </summary>
        static RemoteItem Item(string id, string url, string name = "n", string sha = null, string args = null)
        {
            return new RemoteItem { id = id, url = url, name = name, sha256 = sha, args = args };
        }

        [Fact]
        public void MergeRemoteDropsBadItemsReplacesKnownIdsAndCountsNewOnes()
        {
            var cat = new Catalog();
            cat.Merge(new List<CatalogItem> { new CatalogItem { id = "keep", name = "Old", url = "https://a.example/k.exe" } });
            var rc = new RemoteCatalog
            {
                items = new List<RemoteItem>
                {
                    Item("keep", "https://a.example/k2.exe", "New"),
                    Item("fresh", "https://a.example/f.exe", sha: new string('a', 64)),
                    Item("local", "http://127.0.0.1:8080/l.exe"),
                    Item("plain", "http://a.example/p.exe"),
                    Item("Bad_Id", "https://a.example/b.exe"),
                    Item("nourl", null),
                    Item("badsha", "https://a.example/s.exe", sha: "abc"),
                    Item("longname", "https://a.example/n.exe", name: new string('x', 65)),
                    Item("longargs", "https://a.example/g.exe", args: new string('x', 513)),
                }
            };
            // Of the nine items, only fresh and local are new and accepted, so the count is 2.
            // keep replaces an existing id without being counted. The rest are refused: http to a
            // non-loopback host, an id with capitals and an underscore, no url, a 3-character sha,
            // a 65-character name and 513-character args.
            Assert.Equal(2, cat.MergeRemote(rc, true, "127.0.0.1"));
            // The ids are sorted so the check does not depend on the order of merging.
            Assert.Equal(new[] { "fresh", "keep", "local" }, cat.All.Select(i => i.id).OrderBy(s => s));
            Assert.Equal("New", cat.Map["keep"].name);

            // Plain http is taken only when the catalog itself came from that loopback host.
            var onlyLocal = new RemoteCatalog { items = new List<RemoteItem> { Item("local", "http://127.0.0.1:8080/l.exe") } };
            Assert.Equal(0, new Catalog().MergeRemote(onlyLocal, false, "127.0.0.1"));
        }

        [Fact]
        public void RefreshRemoteChecksTheSignatureMergesAndCaches()
        {
            // A new data folder keeps a cache written by earlier tests from leaking into the
            // counts.
            StubServer.FreshDataDir();
            var cat = Catalog.Load();
            int before = cat.All.Count;

            // A wrong key is expected to return -1, leave the catalog as it was and write no
            // cache. A fresh load plus LoadCache still sees only the built-in items.
            Assert.Equal(-1, Catalog.RefreshRemote(cat, new AgentConfig { CatalogUrl = _stub.CatalogUrl, CatalogKey = "wrong" }, 5000));
            Assert.Equal(before, cat.All.Count);
            var cached = Catalog.Load();
            cached.LoadCache();
            Assert.Equal(before, cached.All.Count);

            // With the right key, the stub's signed payload is expected to add four items whose
            // urls were rewritten to the stub's host.
            Assert.Equal(4, Catalog.RefreshRemote(cat, new AgentConfig { CatalogUrl = _stub.CatalogUrl, CatalogKey = StubServer.Key }, 5000));
            Assert.Equal(before + 4, cat.All.Count);
            Assert.StartsWith(_stub.Host + "/files/", cat.Map["stub-notes"].url);

            cached = Catalog.Load();
            cached.LoadCache();
            // The reloaded cache must keep the same sha256, including one the stub computed itself
            // from the served file.
            Assert.Equal(cat.Map["stub-notes"].sha256, cached.Map["stub-notes"].sha256);
            Assert.Equal(before + 4, cached.All.Count);
        }

        [Fact]
        public void InstalledMatchIsCaseInsensitiveSubstringAndEmptyNeverMatches()
        {
            // The set is case-insensitive, and IsInstalled is expected to match a fragment
            // anywhere in a display name.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Google Chrome 120.0" };
            Assert.True(RegistryUtil.IsInstalled("chrome", names));
            Assert.False(RegistryUtil.IsInstalled("Firefox", names));
            Assert.False(RegistryUtil.IsInstalled("", names));
            Assert.False(RegistryUtil.IsInstalled(null, names));
        }

        [Fact]
        public void JsonQuoteEscapes()
        {
            Assert.Equal("null", JsonUtil.Q(null));
            Assert.Equal("\"a\\\"b\\\\c\\n\\r\\t\\u0001软\"", JsonUtil.Q("a\"b\\c\n\r\t\u0001软"));
        }
    }
}
