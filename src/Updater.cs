/*
 * Brings a game folder in line with a signed file list fetched from one of several update servers,
 * and supplies translated interface text along the way. Lang loads a key=value table once and maps
 * English strings to translations. Updater reads the edition and server list, then tries each
 * server until a manifest verifies against the embedded RSA key. It then decides which files
 * differ, using size, a cached size/timestamp/hash record or a full hash. Each differing file is
 * downloaded as a gzip object named by its hash, checked and moved into place. Run publishes
 * progress and the outcome through public fields, and setting Stop aborts at the next chunk.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class Lang
{
    /// <summary>
    /// Stays null until the first call to T. After that it is never null again, even when the file
    /// is missing or unreadable.
    /// </summary>
    private static Dictionary<string, string> table;

    /// <summary>
    /// Looks up the exact English string and returns it unchanged when there is no translation.
    /// Nothing is trimmed, so the line "Updating =Aktualisiere " maps the key "Updating " (with its
    /// space) to "Aktualisiere ".
    /// </summary>
    public static string T(string english)
    {
        if (table == null)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                string path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher"), "lang.txt");
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        // Skips blank lines and lines starting with '#'. Only the first '='
                        // splits, so a value may contain further '=' signs, and a later line with
                        // the same key overwrites an earlier one.
                        if (raw.Length == 0 || raw[0] == '#') continue;
                        int eq = raw.IndexOf('=');
                        if (eq <= 0) continue;
                        d[raw.Substring(0, eq)] = raw.Substring(eq + 1);
                    }
                }
            }
            catch { }
            // Assigned even after a read error, keeping whatever was parsed so far, so loading is
            // never retried.
            table = d;
        }
        string value;
        return table.TryGetValue(english, out value) ? value : english;
    }
}

/// <summary>
/// One accepted manifest entry. Hash is lowercase hex SHA-256 of the uncompressed contents and Size
/// is the uncompressed length in bytes. Keep means an existing file is left as it is and is fetched
/// only when missing.
/// </summary>
class UpdateFile
{
    public string Path;
    public string Hash;
    public long Size;
    public long Packed;
    public bool Keep;
}

class Updater
{
    /// <summary>
    /// RunInner starts at Checking and moves to Fetching only when something must be downloaded. It
    /// ends at UpToDate, Restart, NoAnswer or Failed. A cancellation leaves whatever stage was
    /// current.
    /// </summary>
    public enum Stage
    {
        Checking = 0,
        Fetching = 1,
        UpToDate = 2,
        NoAnswer = 3,
        Failed = 4,
        Restart = 5,
    }

    /// <summary>
    /// Public modulus in hex, used by Signed together with the exponent 65537.
    /// </summary>
    private const string KeyModulus = "AFE9F9D641EC8AEBC265E62CC7E292B68AF2D5DAEA642BE6D0C65C5D9CFED2F9F4ADF11989E79943A19218AF775FA6B58425812B4F222B4B203B7A18199BDA4E0C060571B09FBC3770573C27DF9FEBEA570907FCA549B322A3FF343B1B26B07FDB63E5C4B20234AF0F7AC002AEE8821D0DF037E640A0F79D38E00D17144F3D6CF76CF6B7CD7BB82CE524AE49C9DAC7FE08959CC654A74F0883F15B5F3116929032885D6BD68138D8CC1412529F1AF9D916509506708F4D2A48C9BD2BAD57C88089195DA24D08B0FFE8B149E10AA74023B854ACA5DDC5DEB2042116B1146097699EC5EDC52549FD3011BC10DF8881ADB417810E3CBC0BD3BCBD8CEE117A791F0F";

    public volatile Stage Now;
    /// <summary>
    /// Byte counters for the current file and for the whole phase. They are reused by the hashing
    /// phase and the download phase.
    /// </summary>
    public long FileDone;
    public long FileSize;
    public long TotalDone;
    public long TotalSize;
    public volatile bool Stop;
    /// <summary>
    /// Path of the staged ".new" copy when the manifest changed the file named selfName; otherwise
    /// null.
    /// </summary>
    public string NewLauncher;
    public volatile string Text = Lang.T("Checking for updates...");
    public volatile string Version = "";

    private readonly string root;
    private readonly string stateFile;
    private readonly string tmpDir;
    private readonly string selfName;
    private readonly string edition;
    /// <summary>
    /// Servers tried in order; the first one whose manifest verifies is also used for every
    /// download.
    /// </summary>
    private readonly List<string> bases = new List<string>();

    public Updater(string root, string selfName)
    {
        this.root = root;
        this.selfName = selfName;
        string dir = Path.Combine(root, "launcher");
        stateFile = Path.Combine(dir, "update_state.txt");
        tmpDir = Path.Combine(dir, "update_tmp");

        // edition.txt must hold 1 to 20 lowercase letters or digits after trimming and
        // lowercasing; anything else, or a missing file, falls back to "english".
        string chosen = "english";
        try
        {
            string e = File.ReadAllText(Path.Combine(dir, "edition.txt")).Trim().ToLowerInvariant();
            if (IsWord(e)) chosen = e;
        }
        catch { }
        edition = chosen;

        try
        {
            foreach (string raw in File.ReadAllLines(Path.Combine(dir, "update.txt")))
            {
                string url = raw.Trim().TrimEnd('/');
                // Only https addresses or plain http to the local machine are accepted. Trailing
                // slashes are dropped so URLs can be joined with "/".
                if (url.StartsWith("https://") || url.StartsWith("http://127.0.0.1") || url.StartsWith("http://localhost"))
                    bases.Add(url);
            }
        }
        catch { }
        if (bases.Count == 0)
            bases.Add("https://dl.updates.example/update");
    }

    public void SetBase(string only)
    {
        // Replaces every configured server with this one, without the scheme check the constructor
        // applies. It must be called before Run.
        bases.Clear();
        bases.Add(only.TrimEnd('/'));
    }

    /// <summary>
    /// The edition is inserted into URLs. For example, "german" passes, while "en-us" fails on the
    /// '-' and "" fails on length.
    /// </summary>
    private static bool IsWord(string s)
    {
        if (s.Length == 0 || s.Length > 20) return false;
        foreach (char c in s)
        {
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9')) return false;
        }
        return true;
    }

    /// <summary>
    /// Reads two hex characters per byte, so "0aff" gives {0x0a, 0xff}; a trailing odd character is
    /// ignored.
    /// </summary>
    private static byte[] Hex(string s)
    {
        byte[] bytes = new byte[s.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return bytes;
    }

    /// <summary>
    /// Lowercase output, so it compares by ordinal equality with the lowercased manifest hashes.
    /// </summary>
    private static string HexOf(byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Timeout bounds connecting and getting the response, while ReadWriteTimeout bounds each read
    /// at 60 seconds. Automatic decompression is off so Download receives the raw gzip bytes and
    /// decompresses them itself.
    /// </summary>
    private static HttpWebResponse Get(string url, int timeoutMs)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "SelnovanOldschoolLauncher/2.0";
        request.Timeout = timeoutMs;
        request.ReadWriteTimeout = 60000;
        request.AutomaticDecompression = DecompressionMethods.None;
        return (HttpWebResponse)request.GetResponse();
    }

    /// <summary>
    /// The limit is checked after each chunk, so an oversized answer throws as soon as the buffered
    /// total passes it. The signature, for example, may be at most 4096 bytes.
    /// </summary>
    private static byte[] Fetch(string url, int limit)
    {
        using (HttpWebResponse response = Get(url, 15000))
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream memory = new MemoryStream())
        {
            byte[] buffer = new byte[65536];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                memory.Write(buffer, 0, read);
                if (memory.Length > limit)
                    throw new IOException("the answer is larger than expected");
            }
            return memory.ToArray();
        }
    }

    /// <summary>
    /// Checks a PKCS#1 v1.5 signature over the SHA-256 of the exact manifest bytes. Any exception,
    /// such as a wrong-length signature, counts as not signed.
    /// </summary>
    private static bool Signed(byte[] data, byte[] sig)
    {
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                RSAParameters key = new RSAParameters();
                key.Modulus = Hex(KeyModulus);
                key.Exponent = new byte[] { 1, 0, 1 };
                rsa.ImportParameters(key);
                using (SHA256 sha = SHA256.Create())
                    return rsa.VerifyHash(sha.ComputeHash(data), CryptoConfig.MapNameToOID("SHA256"), sig);
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the path with forward slashes, or null to drop the entry. It rejects rooted paths,
    /// colons, empty, "." or ".." segments, segments ending in a dot or space, control characters
    /// and &lt;&gt;"|?*. It also refuses local-only files such as the update state, the temp folder
    /// and anything under userset/. For example, "data\\a.grf" becomes "data/a.grf" and "data/../x"
    /// becomes null.
    /// </summary>
    private static string SafePath(string p)
    {
        if (p == null || p.Length == 0 || p.Length > 240) return null;
        p = p.Replace('\\', '/');
        if (p.StartsWith("/") || p.Contains(":") || p.Contains("//")) return null;
        foreach (string part in p.Split('/'))
        {
            if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) return null;
            foreach (char c in part)
            {
                if (c < ' ' || "<>\"|?*".IndexOf(c) >= 0) return null;
            }
        }
        string lower = p.ToLowerInvariant();
        if (lower == "data/info/player.inf" || lower == "data/info/remember.inf" || lower == "launcher/settings.txt" ||
            lower == "launcher/update_state.txt" || lower.StartsWith("userset/") || lower.StartsWith("launcher/update_tmp/"))
            return null;
        return p;
    }

    /// <summary>
    /// Hashes in 1 MiB chunks. When count is set, each chunk also advances both progress counters,
    /// and Stop is checked after every chunk.
    /// </summary>
    private string Sha256File(string path, bool count)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
        {
            byte[] buffer = new byte[1048576];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                sha.TransformBlock(buffer, 0, read, null, 0);
                if (count)
                {
                    FileDone += read;
                    TotalDone += read;
                }
                if (Stop) throw new OperationCanceledException();
            }
            sha.TransformFinalBlock(buffer, 0, 0);
            return HexOf(sha.Hash);
        }
    }

    private Dictionary<string, string[]> LoadState()
    {
        // Keys ignore case to match Windows paths. Each line is path|size|ticks|hash, and lines
        // with any other number of fields are dropped.
        Dictionary<string, string[]> state = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string line in File.ReadAllLines(stateFile))
            {
                string[] parts = line.Split('|');
                if (parts.Length == 4) state[parts[0]] = parts;
            }
        }
        catch { }
        return state;
    }

    private void SaveState(Dictionary<string, string[]> state)
    {
        try
        {
            List<string> lines = new List<string>();
            foreach (string[] entry in state.Values) lines.Add(string.Join("|", entry));
            // Rewrites the whole file. Errors are ignored, and a lost record only means those
            // files are hashed again on the next run.
            File.WriteAllLines(stateFile, lines.ToArray());
        }
        catch { }
    }

    /// <summary>
    /// Records the size and UTC write time at the moment the hash is known. RunInner trusts the
    /// cached hash only while both still match.
    /// </summary>
    private static string[] Stamp(string rel, FileInfo fi, string hash)
    {
        return new string[] { rel, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), hash };
    }

    public void Run()
    {
        // Forces TLS 1.2 for the https servers; if the runtime refuses, the default protocols
        // stay.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        catch { }
        try
        {
            RunInner();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Fail(Lang.T("The update failed: ") + ex.Message);
        }
    }

    private void Fail(string why)
    {
        Text = why;
        Now = Stage.Failed;
    }

    private void RunInner()
    {
        Now = Stage.Checking;
        Text = Lang.T("Checking for updates...");

        byte[] manifest = null;
        string source = null;
        bool answered = false;
        bool badSignature = false;
        // A network error moves on to the next server. A verified manifest ends the loop, while a
        // bad signature is noted and the next server is still tried.
        foreach (string b in bases)
        {
            try
            {
                byte[] body = Fetch(b + "/" + edition + "/manifest.json", 8388608);
                byte[] sig = Fetch(b + "/" + edition + "/manifest.sig", 4096);
                answered = true;
                if (Signed(body, sig))
                {
                    manifest = body;
                    source = b;
                    break;
                }
                badSignature = true;
            }
            catch { }
        }
        if (manifest == null)
        {
            Text = badSignature ? Lang.T("The update list was not signed by Selnovan Oldschool. Nothing was changed.")
                 : answered ? Lang.T("The update list could not be read.")
                 : Lang.T("The update server did not answer; playing with the files as they are.");
            // No file has been touched at this point; every message here ends in NoAnswer rather
            // than Failed.
            Now = Stage.NoAnswer;
            return;
        }

        JavaScriptSerializer json = new JavaScriptSerializer();
        json.MaxJsonLength = 67108864;
        Dictionary<string, object> doc = json.Deserialize<Dictionary<string, object>>(Encoding.ASCII.GetString(manifest));
        object value;
        if (doc.TryGetValue("version", out value) && value != null)
            Version = value.ToString();
        // The manifest must name the same edition that was requested, so a validly signed list for
        // another edition is refused.
        if (!doc.TryGetValue("edition", out value) || value == null || value.ToString() != edition)
        {
            Fail(Lang.T("The update list is for another edition."));
            return;
        }
        object filesValue;
        if (!doc.TryGetValue("files", out filesValue) || !(filesValue is System.Collections.IEnumerable))
        {
            Fail(Lang.T("The update list is empty."));
            return;
        }

        List<UpdateFile> files = new List<UpdateFile>();
        // Entries that are not objects, or that have a rejected path, a hash other than 64 hex
        // characters (after lowercasing) or no size, are dropped silently.
        foreach (object item in (System.Collections.IEnumerable)filesValue)
        {
            Dictionary<string, object> entry = item as Dictionary<string, object>;
            if (entry == null) continue;
            UpdateFile f = new UpdateFile();
            f.Path = SafePath(entry.ContainsKey("p") ? Convert.ToString(entry["p"]) : null);
            f.Hash = entry.ContainsKey("h") ? Convert.ToString(entry["h"]).ToLowerInvariant() : "";
            f.Size = entry.ContainsKey("s") ? Convert.ToInt64(entry["s"]) : -1L;
            f.Packed = entry.ContainsKey("z") ? Convert.ToInt64(entry["z"]) : 0L;
            f.Keep = entry.ContainsKey("keep");
            if (f.Path == null || f.Hash.Length != 64 || f.Size < 0) continue;
            bool hex = true;
            foreach (char c in f.Hash)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) hex = false;
            }
            if (hex) files.Add(f);
        }

        Dictionary<string, string[]> state = LoadState();
        List<UpdateFile> needed = new List<UpdateFile>();
        List<UpdateFile> toCheck = new List<UpdateFile>();
        long checkSize = 0;
        // A missing file is always needed, even when marked keep. An existing keep file is
        // skipped, and a size mismatch is needed without hashing. With a matching cached stamp the
        // cached hash decides. For example, 1000 bytes with the same ticks but a different
        // recorded hash is needed without being read. Only the rest are hashed.
        foreach (UpdateFile f in files)
        {
            FileInfo fi = new FileInfo(Path.Combine(root, f.Path.Replace('/', '\\')));
            if (!fi.Exists)
            {
                needed.Add(f);
                continue;
            }
            if (f.Keep) continue;
            if (fi.Length != f.Size)
            {
                needed.Add(f);
                continue;
            }
            string[] known;
            if (state.TryGetValue(f.Path, out known) && known[1] == fi.Length.ToString() && known[2] == fi.LastWriteTimeUtc.Ticks.ToString())
            {
                if (known[3] != f.Hash) needed.Add(f);
                continue;
            }
            toCheck.Add(f);
            checkSize += f.Size;
        }

        if (toCheck.Count > 0)
        {
            Text = "Checking the game's files (first time only)...";
            TotalSize = checkSize;
            TotalDone = 0;
            foreach (UpdateFile f in toCheck)
            {
                string full = Path.Combine(root, f.Path.Replace('/', '\\'));
                FileInfo fi = new FileInfo(full);
                FileSize = f.Size;
                FileDone = 0;
                string hash = Sha256File(full, true);
                // The stamp is stored even when the hash differs, so an unchanged file is not
                // hashed again on a later run.
                state[f.Path] = Stamp(f.Path, fi, hash);
                if (hash != f.Hash) needed.Add(f);
            }
            // Saved before any download, so the hashing work survives a failed or cancelled
            // update.
            SaveState(state);
        }

        if (needed.Count == 0)
        {
            // All counters are set to 1 so any progress display reads as complete.
            FileSize = FileDone = TotalSize = TotalDone = 1;
            Text = Lang.T("The game is up to date") + (Version.Length > 0 ? " (" + Version + ")." : ".");
            Now = Stage.UpToDate;
            return;
        }

        Now = Stage.Fetching;
        long total = 0;
        foreach (UpdateFile f in needed) total += f.Size;
        // Kept at least 1 so a batch made only of empty files still has a nonzero total.
        TotalSize = Math.Max(1L, total);
        TotalDone = 0;
        Directory.CreateDirectory(tmpDir);

        int number = 0;
        foreach (UpdateFile f in needed)
        {
            if (Stop) throw new OperationCanceledException();
            number++;
            Text = Lang.T("Updating ") + number + Lang.T(" of ") + needed.Count + ": " + f.Path;
            FileSize = Math.Max(1L, f.Size);
            FileDone = 0;
            // The download lands in the temp folder under the file's hash. Up to three attempts
            // are made, each resetting the progress to where this file started.
            string part = Path.Combine(tmpDir, f.Hash + ".part");
            long doneBefore = TotalDone;
            Exception lastError = null;
            bool ok = false;
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                TotalDone = doneBefore;
                FileDone = 0;
                try
                {
                    Download(source + "/objects/" + f.Hash.Substring(0, 2) + "/" + f.Hash + ".gz", part, f);
                    ok = true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed straight up instead of counting as a failed attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
            if (!ok)
            {
                Fail(Lang.T("Could not fetch ") + f.Path + ": " + (lastError != null ? lastError.Message : ""));
                return;
            }

            string target = Path.Combine(root, f.Path.Replace('/', '\\'));
            // The file named selfName is not overwritten. It is moved to a ".new" file beside it
            // and announced through NewLauncher, and no state stamp is recorded for it.
            if (string.Equals(f.Path, selfName, StringComparison.OrdinalIgnoreCase))
            {
                string staged = target + ".new";
                if (File.Exists(staged)) File.Delete(staged);
                File.Move(part, staged);
                NewLauncher = staged;
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                    {
                        // Clears attributes such as read-only so the delete succeeds.
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    File.Move(part, target);
                }
                catch (Exception ex)
                {
                    Fail(Lang.T("Could not replace ") + f.Path + Lang.T(" (is the game still open?): ") + ex.Message);
                    return;
                }
                state[f.Path] = Stamp(f.Path, new FileInfo(target), f.Hash);
                // Saving every 25 files means an interruption costs at most a rehash of the files
                // replaced since the last save.
                if (number % 25 == 0) SaveState(state);
            }
        }

        SaveState(state);
        // Any leftover part files go with the folder; a failure to delete is ignored.
        try { Directory.Delete(tmpDir, true); }
        catch { }
        FileDone = FileSize;
        TotalDone = TotalSize;

        // A staged launcher takes precedence over the plain "updated" result.
        if (NewLauncher != null)
        {
            Text = Lang.T("The launcher was updated and starts again...");
            Now = Stage.Restart;
            return;
        }

        Text = Lang.T("Updated: ") + needed.Count + Lang.T(" file") + (needed.Count == 1 ? "" : Lang.T("s")) +
               (Version.Length > 0 ? " (" + Version + ")." : ".");
        Now = Stage.UpToDate;
    }

    /// <summary>
    /// Decompresses the gzip stream into tmp while hashing the plain bytes. It throws as soon as
    /// the output exceeds the listed size; for example, with Size 1000 a stream of 1200 bytes stops
    /// at the chunk that passes 1000. Afterwards the length and hash must match exactly; otherwise
    /// tmp is deleted and the IOException lets RunInner try again.
    /// </summary>
    private void Download(string url, string tmp, UpdateFile u)
    {
        using (SHA256 sha = SHA256.Create())
        {
            long received = 0;
            using (HttpWebResponse response = Get(url, 20000))
            using (Stream stream = response.GetResponseStream())
            using (GZipStream gz = new GZipStream(stream, CompressionMode.Decompress))
            using (FileStream output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received += read;
                    if (received > u.Size)
                        throw new IOException("more data than the list says");
                    output.Write(buffer, 0, read);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    FileDone += read;
                    TotalDone += read;
                    if (Stop) throw new OperationCanceledException();
                }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            if (received != u.Size || HexOf(sha.Hash) != u.Hash)
            {
                try { File.Delete(tmp); }
                catch { }
                throw new IOException("the file arrived damaged");
            }
        }
    }
}
