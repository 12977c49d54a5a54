/*
 * Parses a manifest JSON into a list of file entries and keeps the manifest's own URL, so each
 * entry's relative path can later be resolved to a download URI beside it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ElvaNix.Launcher {
    /// <summary>
    /// Файл игры из манифеста: путь относительно папки игры (через '/'), размер и SHA-256.
    /// </summary>
    internal class ManifestFile {
        public string Path = "";
        public long Size;
        public string Sha256 = "";
    }

    /// <summary>
    /// Манифест с сервера: {"files":[{"path","size","sha256"}]}. Файлы лежат рядом с ним.
    /// </summary>
    internal class Manifest {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public List<ManifestFile> Files = new List<ManifestFile>();
        private Uri baseUri;

        public static Manifest Parse(string json, string url) {
            // DeserializeObject turns JSON objects into dictionaries; if the "files" key is
            // absent, the dictionary indexer throws.
            Dictionary<string, object> r = (Dictionary<string, object>)Json.DeserializeObject(json);
            Manifest m = new Manifest { baseUri = new Uri(url) };
            IEnumerable arr = r["files"] as IEnumerable;
            if (arr != null) foreach (object o in arr) {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                // Array items that are not JSON objects are skipped rather than failing the whole
                // parse.
                if (f == null) continue;
                // Convert accepts whichever numeric type the serializer chose for size.
                m.Files.Add(new ManifestFile {
                    Path = Convert.ToString(f["path"]),
                    Size = Convert.ToInt64(f["size"]),
                    Sha256 = Convert.ToString(f["sha256"])
                });
            }
            return m;
        }

        public Uri FileUri(ManifestFile f) {
            return new Uri(baseUri, f.Path);
        }
    }
}
