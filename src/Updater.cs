/*
 * Brings a local game folder in line with a server manifest. FetchManifest downloads and parses
 * the manifest. FindOutdated then compares each listed file's size and SHA-256 against disk, and
 * Download fetches the returned files into ".part" files, verifies them and moves them into place.
 * A hash cache, saved as a tab-separated text file inside the game folder, lets a file skip
 * rehashing while its length and write time are unchanged. Both public instance methods reload the
 * cache first, because hashCache stays null until LoadCache runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ElvaNix.Launcher {
    /// <summary>
    /// Проверяет и лечит папку игры по манифесту с сервера.
    /// </summary>
    internal class Updater {
        private readonly string gameDir;
        private readonly IProgress<UpdateState> progress;

        // кэш хэшей: путь -> "длина|время|sha"  — чтобы каждый запуск не перечитывать все файлы
        private Dictionary<string, string> hashCache;

        public Updater(string gameDir, IProgress<UpdateState> progress) {
            this.gameDir = gameDir;
            this.progress = progress;
        }

        private string CachePath { get { return Path.Combine(gameDir, ".elvanix", "hashcache.txt"); } }

        // ---- манифест ----

        public static async Task<Manifest> FetchManifest(string url) {
            using (WebClient wc = new WebClient()) {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                // The "t" parameter of current UTC ticks makes each request URL different so no
                // cache returns an older manifest; "&" is used when the URL already carries a
                // query.
                string json = await wc.DownloadStringTaskAsync(new Uri(url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks));
                return Manifest.Parse(json, url);
            }
        }

        // ---- сканирование ----

        public Task<List<ManifestFile>> FindOutdated(Manifest m) {
            return Task.Run(() => {
                LoadCache();
                List<ManifestFile> outdated = new List<ManifestFile>();
                for (int i = 0; i < m.Files.Count; i++) {
                    ManifestFile f = m.Files[i];
                    // The fraction for file i of N is (i+1)/N, so the third of four files reports
                    // 0.75.
                    progress.Report(new UpdateState("Проверка файлов: " + (i + 1) + " / " + m.Files.Count,
                                                    (double)(i + 1) / m.Files.Count));
                    if (!IsUpToDate(f)) outdated.Add(f);
                }
                SaveCache();
                return outdated;
            });
        }

        private bool IsUpToDate(ManifestFile f) {
            string path = LocalPath(f);
            FileInfo fi = new FileInfo(path);
            // A missing file or a size mismatch counts as outdated without reading the file.
            if (!fi.Exists || fi.Length != f.Size) return false;

            // The stamp ends with "|", so StartsWith matches only the exact length and ticks, such
            // as "1024|<ticks>|". On any mismatch the file is rehashed and the entry replaced.
            string stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|";
            string cached;
            if (hashCache.TryGetValue(f.Path, out cached) && cached.StartsWith(stamp))
                return cached.Substring(stamp.Length) == f.Sha256;

            string sha = Sha256(path);
            hashCache[f.Path] = stamp + sha;
            return sha == f.Sha256;
        }

        // ---- скачивание ----

        public async Task Download(Manifest m, List<ManifestFile> files) {
            long total = 0;
            foreach (ManifestFile f in files) total += f.Size;
            // Keeps the progress fraction from dividing by zero when every size is zero.
            if (total == 0) total = 1;

            long done = 0;
            LoadCache();

            for (int idx = 0; idx < files.Count; idx++) {
                ManifestFile f = files[idx];
                string dest = LocalPath(f);
                string tmp = dest + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                // Progress is before plus bytes received. With 3 MB of earlier files done and 1 MB
                // of this one received, it reports 4 MB of the total.
                long before = done;
                string label = "Загрузка " + (idx + 1) + " / " + files.Count + ": " + Path.GetFileName(dest);

                DownloadProgressChangedEventHandler cb = (s, e) => {
                    long cur = before + e.BytesReceived;
                    progress.Report(new UpdateState(label + "  (" + FormatSize(cur) + " / " + FormatSize(total) + ")",
                                                    (double)cur / total));
                };

                using (WebClient wc = new WebClient()) {
                    wc.DownloadProgressChanged += cb;
                    // Writing to ".part" leaves an existing file untouched if the transfer fails.
                    await wc.DownloadFileTaskAsync(m.FileUri(f), tmp);
                }

                progress.Report(new UpdateState("Проверка " + Path.GetFileName(dest) + "...", (double)(before + f.Size) / total));
                string got = await Task.Run(() => Sha256(tmp));
                // On a hash mismatch the whole batch stops. Files already moved stay in place with
                // their cache entries saved.
                if (got != f.Sha256) {
                    File.Delete(tmp);
                    throw new IOException("Файл повреждён при загрузке: " + f.Path + ". Попробуйте ещё раз.");
                }

                // File.Move throws when the target exists, so the old file is removed first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);

                FileInfo fi = new FileInfo(dest);
                // Records the stamp taken after the move, so the next FindOutdated accepts this
                // file without hashing.
                hashCache[f.Path] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + f.Sha256;
                done = before + f.Size;
                // Saving after every file keeps earlier results if a later file fails.
                SaveCache();
            }

            progress.Report(new UpdateState("Игра обновлена", 1.0));
        }

        private string LocalPath(ManifestFile f) {
            string path = Path.Combine(gameDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // The trailing separator stops a sibling such as "game2" from passing the prefix check
            // for "game". A path like "../x" resolves outside root and throws.
            string root = Path.GetFullPath(string.IsNullOrEmpty(gameDir) ? "." : gameDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(string.IsNullOrEmpty(gameDir) ? Path.Combine(".", path) : path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Недопустимый путь файла в манифесте: " + f.Path);
            return path;
        }

        // ---- кэш хэшей ----

        private void LoadCache() {
            // Read errors are swallowed and leave whatever was loaded. Lines with no tab, or a tab
            // at position 0, are skipped, and later duplicates overwrite earlier ones.
            hashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(CachePath)) return;
                foreach (string line in File.ReadAllLines(CachePath, Encoding.UTF8)) {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) hashCache[line.Substring(0, tab)] = line.Substring(tab + 1);
                }
            } catch (Exception) { }
        }

        private void SaveCache() {
            // Does not create the game folder just for the cache, and write failures only lose the
            // cache.
            if (!Directory.Exists(gameDir)) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in hashCache)
                    sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n');
                File.WriteAllText(CachePath, sb.ToString(), Encoding.UTF8);
            } catch (Exception) { }
        }

        // ---- утилиты ----

        public static string Sha256(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                // Produces 64 lowercase hex characters, and the manifest hash must match this
                // exactly because callers compare with ordinal ==.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string FormatSize(long bytes) {
            // Values of 1 GB or more show two decimals and 1 MB or more one decimal. Anything
            // smaller is in whole KB, so 2048 bytes gives "2 КБ".
            if (bytes >= 1L << 30) return (bytes / (double)(1L << 30)).ToString("0.00") + " ГБ";
            if (bytes >= 1L << 20) return (bytes / (double)(1L << 20)).ToString("0.0") + " МБ";
            return (bytes / 1024.0).ToString("0") + " КБ";
        }
    }
}
