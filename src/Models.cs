/*
 * Defines the JSON shapes the catalog code deserializes: the bundled catalog file, the signed
 * remote envelope, and the remote catalog whose items are filtered into CatalogItem. Properties
 * are matched to JSON keys by name during deserialization.
 */
using System.Collections.Generic;

namespace IxdaLio
{
    // 云端 + 缓存共用的 JSON 结构。字段名必须与 api.php agent-catalog 单条一致（小写）。
    public class CatalogItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        public string publisher { get; set; }
        public string url { get; set; }
        public string fileName { get; set; }
        public string args { get; set; }
        public string sha256 { get; set; }
        public string match { get; set; }
        public string note { get; set; }
        public string page { get; set; }
        public long size { get; set; }
        public bool elevate { get; set; }
    }

    /// <summary>
    /// Top-level shape of catalog.json or the embedded catalog resource.
    /// </summary>
    public class CatalogFile
    {
        public string version { get; set; }
        public List<CatalogItem> items { get; set; }
    }

    /// <summary>
    /// ok flags success, payload carries the catalog JSON as text, and sig is its hex HMAC.
    /// </summary>
    public class RemoteEnvelope
    {
        public bool ok { get; set; }
        public string payload { get; set; }
        public string sig { get; set; }
    }

    // 从云端拉取的远程目录条目（需校验 HTTPS + 单次 HMAC）
    public class RemoteItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string publisher { get; set; }
        public string url { get; set; }
        public string fileName { get; set; }
        public string args { get; set; }
        public string sha256 { get; set; }
        public string match { get; set; }
        public bool elevate { get; set; }
        public string page { get; set; }
    }

    /// <summary>
    /// Shape of the verified payload and of its cached copy.
    /// </summary>
    public class RemoteCatalog
    {
        public string version { get; set; }
        public List<RemoteItem> items { get; set; }
    }
}
