/*
 * Runs a game launcher: at startup it reads an INI configuration, allows one instance per install
 * folder and opens the main window. Updater fetches a JSON manifest from the update URL and may
 * first replace the launcher itself. It then finds missing or changed game files using sizes, a
 * timestamp cache and MD5, downloads them on up to four threads, and reports through its Status
 * and Done callbacks. Net holds the shared HTTP settings, JSON parsing and field readers used by
 * Updater and Api. Api sends JSON calls to the site, Sessao keeps the session token encrypted per
 * user, and GameOptions reads and writes game settings in the current user's registry.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace Milezo
{
    static class Program
    {
        /// <summary>
        /// Sent as part of the User-Agent on every request built by Net.Req.
        /// </summary>
        public const string Version = "3.1";
        /// <summary>
        /// Install folder that every relative path in the launcher is resolved against: the config,
        /// log, cache and game files.
        /// </summary>
        public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Appends a timestamped entry to the error log in the install folder. Any failure while
        /// writing is swallowed, so logging can never raise a second exception.
        /// </summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) return;
            try { File.AppendAllText(Path.Combine(Dir, "launcher-erro.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex + "\r\n\r\n"); } catch { }
        }

        public static void Open(string url) { if (!string.IsNullOrEmpty(url)) try { Process.Start(url); } catch { } }
        /// <summary>
        /// Loads an embedded resource by its full manifest name as an image; returns null when no
        /// resource has that name.
        /// </summary>
        public static Image Res(string name)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            return s == null ? null : Image.FromStream(s);
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Wrapped so that a runtime which rejects these protocol values does not stop startup;
            // HTTPS then falls back to the runtime default.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            // The framework allows only two connections per host by default, which would stall the
            // four parallel download threads in Updater.
            ServicePointManager.DefaultConnectionLimit = 8;
            // Sends POST bodies right away instead of waiting for a 100-Continue reply, saving a
            // round trip on Api calls.
            ServicePointManager.Expect100Continue = false;
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { LogError(e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { LogError(e.ExceptionObject as Exception); };
            // Routes exceptions on the UI thread to the ThreadException handler above, so they are
            // logged instead of showing the default crash dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // The mutex name is built from the lowercased install folder, so copies in different
            // folders can run side by side. The mutex is held until Application.Run returns
            // because the using block encloses it.
            bool first; using (Mutex m = new Mutex(true, "MilezoMU_Launcher_" + Dir.ToLowerInvariant().GetHashCode(), out first))
            {
                // A second launch from the same folder exits silently unless it was started with
                // /novo.
                if (!first && Array.IndexOf(args, "/novo") < 0) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Fontes.Carregar();
                Application.Run(new MainForm(Config.Load()));
            }
        }
    }

    /// <summary>
    /// Launcher settings with built-in defaults. Load overrides them from Launcher.ini and then
    /// derives the update and API URLs.
    /// </summary>
    class Config
    {
        public string ServerName = "Milezo MU";
        public string Site = "https://mu.milezo.example";
        public string UpdateUrl = string.Empty;
        public string ApiUrl = string.Empty;
        public string Exe = "main.exe";
        public string Ip = "203.0.113.10";
        public int Port = 44405;
        public bool CloseOnPlay = true;
        public bool AutoUpdate = true;

        /// <summary>
        /// Reads simple key=value lines. Keys are compared lowercased, blank lines, ';' comments
        /// and '[section]' headers are skipped, and unknown keys are ignored. For example "Porta =
        /// 44406" sets Port to 44406, while a non-numeric value keeps the default. A missing file
        /// leaves every default in place.
        /// </summary>
        public static Config Load()
        {
            Config c = new Config();
            string f = Path.Combine(Program.Dir, "Launcher.ini");
            if (File.Exists(f))
            {
                foreach (string raw in File.ReadAllLines(f, Encoding.Default))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l[0] == ';' || l[0] == '[') continue;
                    int eq = l.IndexOf('=');
                    if (eq < 0) continue;
                    string k = l.Substring(0, eq).Trim().ToLowerInvariant();
                    string v = l.Substring(eq + 1).Trim();
                    switch (k)
                    {
                        // An empty value keeps the default for the name, executable and IP,
                        // whereas Site, UpdateUrl and ApiUrl accept an empty value.
                        case "nomeservidor": if (v.Length > 0) c.ServerName = v; break;
                        case "site": c.Site = v; break;
                        case "updateurl": c.UpdateUrl = v; break;
                        case "apiurl": c.ApiUrl = v; break;
                        case "executavel": if (v.Length > 0) c.Exe = v; break;
                        case "ip": if (v.Length > 0) c.Ip = v; break;
                        case "porta": if (int.TryParse(v, out int porta)) c.Port = porta; break;
                        // Only the exact value "0" turns the flag off; an empty or any other value
                        // turns it on.
                        case "fecharaojogar": c.CloseOnPlay = v != "0"; break;
                        case "atualizacaoautomatica": c.AutoUpdate = v != "0"; break;
                    }
                }
            }
            // Trimming the trailing slash lets the suffixes below be appended without producing a
            // double slash.
            c.Site = c.Site.TrimEnd('/');
            // With no explicit UpdateUrl, Site plus "/patch/" is used. Either way the URL ends in
            // a slash, so Updater can append file names directly.
            if (c.UpdateUrl.Length == 0 && c.Site.Length > 0) c.UpdateUrl = c.Site + "/patch/";
            if (c.UpdateUrl.Length > 0 && !c.UpdateUrl.EndsWith("/")) c.UpdateUrl += "/";
            // When both Site and ApiUrl are empty, the URLs stay empty.
            if (c.ApiUrl.Length == 0 && c.Site.Length > 0) c.ApiUrl = c.Site + "/api/launcher";
            return c;
        }
    }

    /// <summary>
    /// Game settings stored as values under a fixed key in HKEY_CURRENT_USER.
    /// </summary>
    static class GameOptions
    {
        public static readonly string[] Resolutions = new string[] { "640 x 480", "800 x 600", "1024 x 768", "1280 x 1024", "1360 x 768", "1440 x 900", "1600 x 900", "1680 x 1050", "1920 x 1080" };
        public static readonly string[] Langs = new string[] { "Por", "Eng", "Spn" };
        public static readonly string[] LangNames = new string[] { "Português (Brasil)", "English", "Español" };
        const string Key = @"Software\Webzen\Mu\Config";
        /// <summary>
        /// Returns null when the key or value is absent or the registry cannot be read.
        /// </summary>
        public static object Raw(string name) { try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key)) return k == null ? null : k.GetValue(name); } catch { return null; } }
        /// <summary>
        /// Falls back to def when the value is absent or cannot be converted to an int.
        /// </summary>
        public static int Get(string name, int def) { object v = Raw(name); try { return v == null ? def : Convert.ToInt32(v); } catch { return def; } }
        public static string GetS(string name, string def) { object v = Raw(name); return v == null ? def : v.ToString(); }
        /// <summary>
        /// CreateSubKey opens the key or creates it. Unlike the readers, the setters let registry
        /// errors propagate to the caller.
        /// </summary>
        public static void Set(string name, int value) { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value, RegistryValueKind.DWord); }
        public static void SetS(string name, string value) { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value, RegistryValueKind.String); }

        /// <summary>
        /// Writes a value only when it is absent, so choices the player already made are never
        /// overwritten. Any registry error aborts the remaining defaults silently.
        /// </summary>
        public static void EnsureDefaults()
        {
            try
            {
                if (Raw("LangSelection") == null) SetS("LangSelection", "Por");
                if (Raw("Resolution") == null) Set("Resolution", 2);
                if (Raw("WindowMode") == null) Set("WindowMode", 1);
                if (Raw("MusicOnOff") == null) Set("MusicOnOff", 1);
                if (Raw("SoundOnOff") == null) Set("SoundOnOff", 1);
                if (Raw("VolumeLevel") == null) Set("VolumeLevel", 5);
            }
            catch { }
        }
    }

    static class Net
    {
        /// <summary>
        /// Common request settings: 20 s to get a response, 60 s for each read or write on the
        /// stream, transparent gzip/deflate, and the system proxy.
        /// </summary>
        public static HttpWebRequest Req(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "MilezoLauncher/" + Program.Version;
            r.Timeout = 20000;
            r.ReadWriteTimeout = 60000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            r.Proxy = WebRequest.DefaultWebProxy;
            return r;
        }

        /// <summary>
        /// Downloads the whole body and decodes it as UTF-8. HTTP error statuses surface as
        /// WebException from GetResponse.
        /// </summary>
        public static string GetString(string url)
        {
            using (WebResponse resp = Req(url).GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static byte[] GetBytes(string url)
        {
            using (WebResponse resp = Req(url).GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// JavaScriptSerializer yields Dictionary&lt;string, object&gt; for JSON objects and
        /// object[] for arrays. That is why S, L and A below cast to IDictionary and IList.
        /// </summary>
        public static object Json(string text)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            ser.RecursionLimit = 64;
            return ser.DeserializeObject(text);
        }

        /// <summary>
        /// Returns an empty string when d is not an object, the key is missing or the value is
        /// null, so callers never see null.
        /// </summary>
        public static string S(object d, string k) { IDictionary<string, object> m = d as IDictionary<string, object>; object v; return m != null && m.TryGetValue(k, out v) && v != null ? v.ToString() : string.Empty; }
        public static long L(object d, string k) { long r; long.TryParse(S(d, k), out r); return r; }
        /// <summary>
        /// Returns null when the key is missing or its value is not an array.
        /// </summary>
        public static IList A(object d, string k) { IDictionary<string, object> m = d as IDictionary<string, object>; object v; return m != null && m.TryGetValue(k, out v) ? v as IList : null; }

        /// <summary>
        /// Escapes each path segment separately so the '/' separators survive, e.g. "data/My
        /// File.bmd" becomes "data/My%20File.bmd".
        /// </summary>
        public static string Escape(string rel)
        {
            string[] p = rel.Split('/');
            for (int i = 0; i < p.Length; i++) p[i] = Uri.EscapeDataString(p[i]);
            return string.Join("/", p);
        }

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex characters, the same form as the manifest hashes.
        /// FileShare.ReadWrite lets a file that another process holds open still be hashed.
        /// </summary>
        public static string Md5(string file)
        {
            using (MD5 md = MD5.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, FileOptions.SequentialScan))
            { byte[] h = md.ComputeHash(fs); return BitConverter.ToString(h).Replace("-", string.Empty).ToLowerInvariant(); }
        }
    }

    // Verificação e download dos arquivos do jogo a partir do manifesto publicado.
    partial class Updater
    {
        /// <summary>
        /// Set from outside to stop the work. Every loop checks it, and the download workers also
        /// set it to stop each other after a failure.
        /// </summary>
        public volatile bool Cancel;
        /// <summary>
        /// progress runs from 0 to 1; -1 is passed when no progress can be measured yet.
        /// </summary>
        public delegate void StatusFn(string text, string detail, double progress);
        public StatusFn Status = delegate { };
        public Action<bool, string> Done = delegate { };
        public Action<string> SelfUpdate = delegate { };
        readonly Config cfg;
        /// <summary>
        /// Persisted map from a lowercased relative path to "length|lastWriteTicks|md5". It lets
        /// unchanged files skip rehashing between runs.
        /// </summary>
        readonly string cacheFile = Path.Combine(Program.Dir, "Launcher.cache");

        public Updater(Config c) { cfg = c; }

        /// <summary>
        /// Entry point, run on a worker thread. Cancellation ends silently without calling Done;
        /// any other error is logged and reported through Done(false, message).
        /// </summary>
        public void Run(bool repair)
        {
            try { Work(repair); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Program.LogError(ex); Done(false, Friendly(ex)); }
        }

        /// <summary>
        /// A 404 means the manifest or a file is not published. Any other WebException, including a
        /// timeout, is shown as no connection.
        /// </summary>
        static string Friendly(Exception ex)
        {
            WebException web = ex as WebException;
            if (web != null)
            {
                HttpWebResponse hr = web.Response as HttpWebResponse;
                if (hr != null && hr.StatusCode == HttpStatusCode.NotFound) return "atualização não publicada no servidor.";
                return "sem conexão com o servidor de atualização.";
            }
            if (ex is IOException) return ex.Message;
            return ex.Message;
        }

        void Work(bool repair)
        {
            Status("Procurando atualizações...", string.Empty, -1);
            // The ticks query string makes every request unique, so a proxy or CDN cannot return a
            // stale manifest.
            object manifest = Net.Json(Net.GetString(cfg.UpdateUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks));
            string version = Net.S(manifest, "version");

            // autoatualização do launcher (a nova versão é baixada ao lado do executável)
            object self = (manifest as IDictionary<string, object>).ContainsKey("launcher") ? (manifest as IDictionary<string, object>)["launcher"] : null;
            // Self-update runs only when the manifest has a "launcher" entry with a 32-character
            // hash that differs from the running executable's MD5, and /semautoupdate was not
            // passed.
            if (self != null && Array.IndexOf(Environment.GetCommandLineArgs(), "/semautoupdate") < 0)
            {
                string me = Application.ExecutablePath;
                string serverHash = Net.S(self, "h");
                if (serverHash.Length == 32 && !string.Equals(Net.Md5(me), serverHash, StringComparison.OrdinalIgnoreCase))
                {
                    Status("Atualizando o launcher...", string.Empty, -1);
                    // The new build is written beside the running executable because the running
                    // file is locked. Work stops after SelfUpdate, so game files are not checked
                    // in that run.
                    string fresh = me + ".new";
                    Download(Net.S(self, "p"), fresh, Net.L(self, "s"), serverHash, null);
                    SelfUpdate(fresh);
                    return;
                }
            }

            List<Entry> files = new List<Entry>();
            foreach (object f in Net.A(manifest, "files") ?? new ArrayList())
            {
                string p = Net.S(f, "p");
                // Rejects empty, parent-relative, drive-qualified and rooted paths, so every
                // manifest path stays inside the install folder.
                if (p.Length == 0 || p.Contains("..") || p.Contains(":") || p.StartsWith("/") || p.StartsWith("\\")) continue;
                // "k" = "1" marks a file that is only checked for existence and is never replaced
                // once present.
                files.Add(new Entry { P = p, S = Net.L(f, "s"), H = Net.S(f, "h").ToLowerInvariant(), Keep = Net.S(f, "k") == "1" });
            }

            // 1ª etapa: descobrir o que falta pelo tamanho e/ou pela data (sem ler o arquivo inteiro)
            Dictionary<string, string> cache = LoadCache();
            List<Entry> need = new List<Entry>();
            long needBytes = 0;
            List<Entry> hashar = new List<Entry>();
            long hashBytes = 0;
            Stopwatch ultimaTela = Stopwatch.StartNew();
            for (int i = 0; i < files.Count; i++)
            {
                if (Cancel) return;
                Entry e = files[i];
                // Status updates are throttled to one every 120 ms so a large manifest does not
                // flood the UI. In repair mode the bar stays at 0 during this pass.
                if (ultimaTela.ElapsedMilliseconds > 120)
                {
                    ultimaTela.Restart();
                    Status(repair ? "Verificando todos os arquivos..." : "Verificando arquivos...", (i + 1) + " de " + files.Count, repair ? 0 : (double)i / files.Count);
                }
                FileInfo f = new FileInfo(Local(e.P));
                if (!f.Exists) { need.Add(e); needBytes += e.S; continue; }
                if (e.Keep) continue;
                // A size mismatch is decisive and needs no hashing.
                if (f.Length != e.S) { need.Add(e); needBytes += e.S; continue; }
                string c;
                // If a file of 1048576 bytes has write time T and the cache holds
                // "1048576|T|<md5>", the text after "1048576|T|" is compared with the manifest
                // hash and no file is read. Repair mode ignores the cache so that every file is
                // hashed.
                string key = f.Length + "|" + f.LastWriteTimeUtc.Ticks;
                if (!repair && cache.TryGetValue(e.P.ToLowerInvariant(), out c) && c.StartsWith(key + "|"))
                {
                    if (c.Substring(key.Length + 1) != e.H) { need.Add(e); needBytes += e.S; }
                    continue;
                }
                // Files with no matching cache entry go to the hashing pass; hashBytes is the
                // total that pass will read.
                hashar.Add(e); hashBytes += e.S;
            }

            // 2ª etapa: confere o conteúdo dos que mudaram usando de 2 a 4 threads.
            if (hashar.Count > 0)
            {
                // Largest first, so big files start early and no thread is left hashing one huge
                // file alone at the end.
                hashar.Sort(delegate(Entry x, Entry y) { return y.S.CompareTo(x.S); });
                long lidos = 0;
                // prox starts at -1 so the first Interlocked.Increment hands out index 0; each
                // index is claimed by exactly one thread.
                int prox = -1, feitos = 0;
                object trava = new object();
                Exception erro = null;
                Stopwatch relogio = Stopwatch.StartNew(), salvo = Stopwatch.StartNew();
                // Worker loop: take the next index, hash the file, then update the shared cache,
                // need list, counters and status under trava. The first exception is kept in erro,
                // and it stops all workers.
                ThreadStart trabalhador = delegate
                {
                    while (!Cancel && erro == null)
                    {
                        int i = Interlocked.Increment(ref prox);
                        if (i >= hashar.Count) break;
                        Entry e = hashar[i];
                        try
                        {
                            string local = Local(e.P);
                            FileInfo f = new FileInfo(local);
                            string h = Net.Md5(local);
                            lock (trava)
                            {
                                // The actual hash is cached even when it differs from the
                                // manifest, so the next run can compare it without reading the
                                // file again.
                                cache[e.P.ToLowerInvariant()] = f.Length + "|" + f.LastWriteTimeUtc.Ticks + "|" + h;
                                if (h != e.H) { need.Add(e); needBytes += e.S; }
                                lidos += e.S; feitos++;
                                if (ultimaTela.ElapsedMilliseconds > 120)
                                {
                                    ultimaTela.Restart();
                                    // The half-second floor keeps the first speed readings from
                                    // spiking when almost no time has passed.
                                    double seg = Math.Max(0.5, relogio.Elapsed.TotalSeconds);
                                    Status(repair ? "Verificando todos os arquivos..." : "Conferindo arquivos alterados...", feitos + " de " + hashar.Count + "  ·  " + Size(lidos) + " de " + Size(hashBytes) + "  ·  " + Size((long)(lidos / seg)) + "/s", hashBytes > 0 ? (double)lidos / hashBytes : 1);
                                }
                                // Saving every 3 s keeps the hashes already computed if the
                                // launcher is closed mid-check.
                                if (salvo.ElapsedMilliseconds > 3000)
                                {
                                    salvo.Restart();
                                    SaveCache(cache);
                                }
                            }
                        }
                        catch (Exception ex) { lock (trava) { if (erro == null) erro = ex; } }
                    }
                };
                // Clamps the core count to the range 2..4: 8 cores give 4 threads and 1 core gives
                // 2. The loop below also never starts more threads than files, so 3 files use 3
                // threads.
                int trabalhadores = Math.Max(2, Math.Min(4, Environment.ProcessorCount));
                List<Thread> hashers = new List<Thread>();
                for (int i = 0; i < Math.Min(trabalhadores, hashar.Count); i++)
                {
                    Thread t = new Thread(trabalhador) { IsBackground = true };
                    hashers.Add(t); t.Start();
                }
                foreach (Thread t in hashers) t.Join();
                // The first worker error is rethrown on this thread after all workers have
                // stopped, so Run reports it.
                if (erro != null) throw erro;
                if (Cancel) { SaveCache(cache); return; }
            }
            SaveCache(cache);

            // Nothing to download: the check ends successfully with the file count and the
            // manifest version, if any.
            if (need.Count == 0) { Done(true, files.Count + " arquivos verificados" + (version.Length > 0 ? " · versão " + version : string.Empty)); return; }

            long doneBytes = 0;
            int doneFiles = 0;
            int next = -1;
            Stopwatch sw = Stopwatch.StartNew();
            // inFlight[i] holds the bytes received so far for need[i] while it downloads. Added to
            // doneBytes, it gives a smooth total for the progress bar.
            long[] inFlight = new long[need.Count];
            Exception fail = null;
            object gate = new object();
            string lastName = string.Empty;
            // Builds the progress text. Remaining time is formatted as h:mm:ss with leading zeros
            // and colons trimmed and then padded to at least m:ss. For example, 1h02m03s gives
            // "01:02:03", which becomes "1:02:03", and 45 s gives "00:00:45", which becomes "45"
            // and then "0:45". Below 1 byte/s it shows "--:--".
            Action report = delegate
            {
                long done = Interlocked.Read(ref doneBytes);
                lock (gate) for (int i = 0; i < inFlight.Length; i++) done += inFlight[i];
                double seg = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                double spd = done / seg;
                TimeSpan falta = TimeSpan.FromSeconds(spd > 1 ? Math.Max(0, needBytes - done) / spd : 0);
                string restante = spd > 1 ? (((int)falta.TotalHours).ToString("00") + falta.ToString("\\:mm\\:ss")).TrimStart('0', ':') : "--:--";
                if (restante.Length < 4) restante = "0:" + restante.PadLeft(2, '0');
                // The ordinal shown is the file in progress, capped at the total so it never reads
                // "n+1 of n" at the end.
                Status("Baixando " + lastName + "  (" + Math.Min(need.Count, doneFiles + 1) + " de " + need.Count + ")", Size(done) + " de " + Size(needBytes) + "  ·  " + Size((long)spd) + "/s  ·  " + restante, needBytes > 0 ? (double)done / needBytes : 1);
            };
            // Download worker. It claims indices the same way the hashing pass does. After each
            // file it records the manifest size as finished, caches the new length, time and
            // manifest hash without rehashing, and saves the cache every 50 files.
            ThreadStart run = delegate
            {
                while (!Cancel && fail == null)
                {
                    int i = Interlocked.Increment(ref next);
                    if (i >= need.Count) break;
                    Entry e = need[i];
                    try
                    {
                        lastName = Path.GetFileName(e.P);
                        // The callback receives the bytes fetched so far for this file and
                        // refreshes the shared progress.
                        Download(e.P, Local(e.P), e.S, e.H, delegate(long got)
                        {
                            lock (gate) inFlight[i] = got;
                            report();
                        });
                        lock (gate) inFlight[i] = 0;
                        Interlocked.Add(ref doneBytes, e.S);
                        FileInfo f = new FileInfo(Local(e.P));
                        lock (cache) cache[e.P.ToLowerInvariant()] = f.Length + "|" + f.LastWriteTimeUtc.Ticks + "|" + e.H;
                        int feitos = Interlocked.Increment(ref doneFiles);
                        if (feitos % 50 == 0) { lock (cache) SaveCache(cache); }
                        report();
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { lock (gate) { if (fail == null) fail = ex; } Cancel = true; break; }
                }
            };
            List<Thread> threads = new List<Thread>();
            // Download concurrency is fixed at four threads, or fewer when fewer files are needed.
            for (int i = 0; i < Math.Min(4, need.Count); i++) { Thread t = new Thread(run) { IsBackground = true }; threads.Add(t); t.Start(); }
            foreach (Thread t in threads) t.Join();
            lock (cache) SaveCache(cache);
            // Cancel is cleared before rethrowing so the failure reaches Run's error handler and
            // is reported through Done rather than treated as a user cancel.
            if (fail != null) { Cancel = false; throw fail; }
            // A user cancel ends quietly after the cache has been saved.
            if (Cancel) return;
            SaveCache(cache);
            Done(true, need.Count + " arquivo(s) atualizado(s)" + (version.Length > 0 ? " · versão " + version : string.Empty));
        }

        /// <summary>
        /// Converts a manifest path with '/' separators into a path under the install folder.
        /// </summary>
        string Local(string rel) { return Path.Combine(Program.Dir, rel.Replace('/', Path.DirectorySeparatorChar)); }

        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// Reads tab-separated lines. Lines with no tab, or with a tab in the first column, are
        /// skipped. A read error returns whatever was loaded so far, so a damaged cache only causes
        /// more hashing.
        /// </summary>
        Dictionary<string, string> LoadCache()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(cacheFile))
                    foreach (string l in File.ReadAllLines(cacheFile, Encoding.UTF8))
                    { int t = l.IndexOf('\t'); if (t > 0) d[l.Substring(0, t)] = l.Substring(t + 1); }
            }
            catch { }
            return d;
        }
        void SaveCache(Dictionary<string, string> d)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in d) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                // The attribute is reset first because writing over a hidden file with
                // File.WriteAllText fails with an access error.
                if (File.Exists(cacheFile)) File.SetAttributes(cacheFile, FileAttributes.Normal);
                // Written as UTF-8 without a byte-order mark, then hidden again. Any failure is
                // ignored, so the next run simply rehashes.
                File.WriteAllText(cacheFile, sb.ToString(), new UTF8Encoding(false));
                File.SetAttributes(cacheFile, FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>
        /// Formats with the pt-BR decimal comma: 1572864 gives "1,5 MB", three gibibytes give "3,00
        /// GB", and 300 bytes give "0 KB".
        /// </summary>
        public static string Size(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + " GB";
            if (b >= 1024L * 1024) return (b / (1024.0 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";
            return (b / 1024.0).ToString("0", CultureInfo.GetCultureInfo("pt-BR")) + " KB";
        }

        /// <summary>
        /// P is the relative path, H the lowercase MD5, S the size in bytes and Keep the
        /// existence-only flag, all read from the manifest.
        /// </summary>
        class Entry { public string P, H; public long S; public bool Keep; }
    }

    // Chamadas à API do launcher no site.
    static class Api
    {
        /// <summary>
        /// Outcome of an API call. Status is the HTTP code, or 0 when no response arrived.
        /// </summary>
        public class Resposta
        {
            public int Status;
            public object Json;
            public string Erro;     // mensagem pronta para mostrar
        }

        /// <summary>Faz uma requisição à API do launcher e separa o JSON do erro tratável.</summary>
        public static Resposta Enviar(string metodo, string url, string corpo, string token)
        {
            Resposta r = new Resposta();
            try
            {
                // Reuses the common request settings but shortens the response timeout to 15 s.
                // The machine name goes in a custom header on every call.
                HttpWebRequest req = Net.Req(url);
                req.Method = metodo;
                req.Timeout = 15000;
                req.Headers["X-Kz-Pc"] = Environment.MachineName;
                if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
                // When a body is present, it is sent as UTF-8 JSON with an explicit length; a null
                // body sends no content.
                if (corpo != null)
                {
                    byte[] dados = Encoding.UTF8.GetBytes(corpo);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = dados.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(dados, 0, dados.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) Ler(resp, r);
            }
            catch (WebException we)
            {
                HttpWebResponse hr = we.Response as HttpWebResponse;
                // HTTP error statuses arrive as WebException, and their body is still parsed, so
                // the server's JSON error text reaches the user.
                if (hr != null) using (hr) Ler(hr, r);
                else { r.Status = 0; r.Erro = "Sem conexão com o site. Verifique sua internet."; }
            }
            catch (Exception ex) { Program.LogError(ex); r.Status = 0; r.Erro = "Não foi possível falar com o site agora."; }

            // A JSON "erro" field becomes the displayed error, except the value "sessao", which
            // stays only in Json for the caller to handle.
            if (r.Erro == null && r.Json != null)
            {
                string e = Net.S(r.Json, "erro");
                if (e.Length > 0 && e != "sessao") r.Erro = e;
            }
            return r;
        }

        /// <summary>
        /// A body that is not valid JSON leaves Json null. Only a 5xx status adds the maintenance
        /// message, so a non-JSON 4xx reply ends with neither Json nor Erro set.
        /// </summary>
        static void Ler(HttpWebResponse resp, Resposta r)
        {
            r.Status = (int)resp.StatusCode;
            try { using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) r.Json = Net.Json(sr.ReadToEnd()); }
            catch
            {
                r.Json = null;
                if (r.Status >= 500) r.Erro = "O site está em manutenção. Tente de novo em instantes.";
            }
        }

        public static string Str(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            string t = s ?? string.Empty;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    /// <summary>Token de sessão entre aberturas do launcher, protegido com DPAPI (usuário atual).</summary>
    static class Sessao
    {
        /// <summary>
        /// Extra entropy passed to DPAPI. The same bytes must be used to protect and unprotect, or
        /// Ler returns null.
        /// </summary>
        static readonly byte[] Sal = Encoding.UTF8.GetBytes("MilezoMU-Launcher-3");
        static string Arquivo { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MilezoMU", "sessao.dat"); } }

        /// <summary>
        /// Returns null when there is no file or it cannot be decrypted, for example when another
        /// Windows user or machine wrote it.
        /// </summary>
        public static string Ler()
        {
            try
            {
                if (!File.Exists(Arquivo)) return null;
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Arquivo), Sal, DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the folder under the user's roaming AppData if needed. Any failure, including a
        /// null token, is logged rather than thrown.
        /// </summary>
        public static void Salvar(string token)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                File.WriteAllBytes(Arquivo, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Sal, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex) { Program.LogError(ex); }
        }

        /// <summary>
        /// Removes the stored token; errors are ignored.
        /// </summary>
        public static void Apagar()
        {
            try { if (File.Exists(Arquivo)) File.Delete(Arquivo); } catch { }
        }
    }
}
