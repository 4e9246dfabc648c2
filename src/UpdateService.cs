/*
 * Keeps the application updated in the background. A timer tick or a user action runs CheckAsync,
 * which fetches a JSON manifest and accepts it only if its fields and RSA signature check out,
 * following a relocated manifest URL when allowed. It then downloads the installer, checks its
 * SHA-256, waits until the user is idle and raises InstallReady with the installer path; the
 * handler performs the install. A state file records the target version and the number of
 * attempts, which caps retries and lets ReportInstalled confirm success on the next start. The
 * _running flag allows one check at a time, and Notify carries user-facing messages, mostly for
 * manual checks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Used only when neither the environment override nor a saved source file supplies a URL.
    /// </summary>
    public const string DefaultManifestUrl = "https://apps.sellanex.example/stores/digisign/infor.json";

    // RSA public key để xác minh chữ ký manifest.
    private const string UpdatePublicKeyXml = "<RSAKeyValue><Modulus>nWIXdvyIqnsmdi3ffK4WfA5P6LBLgbz27ojF1PeVazzF9PlP0OGC2XcA1X/JFru6kXbLxU3Jx1XK/VCMRNW+v6sZQOx+nxebqg6q8JglnSgRr9ISFyHjmC8H8MNDAWMnsupbUirPEdnUiMFd7XBJrep6CBKKuqtOG5FjkjhbQn8CtsA/VBvv377CSl5eWp2xf1WYG3dspWm1DYHGvPEBMHya00LttBXeJVOshH7SuQOQFVYlrlbfRbvlkKSl2p1bBu31PMDzv4+LpjC02WEdMJIVSbu4TuPdOl9+qKQZ0E5OHjXn/nUnkVLVhTJ9UOk99IAPCjNh4SBDinaO0lF+vq2I4o9f8meDSIpc+BVWUbFsj4C3AEWngQf+BE8UAf6iI1n+k2Kq154gkPaVRMU0b5wG10/ySl3aPjZZbCGPBOsOGMRPsg5gbxDsl4GAAQ7dusmdlx4TIh1Ato3yCvga4m1zQ7iHAxcok/IOj7mBE4QaL0SBAYKEF7ZBb9p7ZXDh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan IdleBeforeInstall = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan IdlePollInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Automatic checks stop retrying a version after three handed-off installs that did not leave
    /// it running; a manual check resets the count.
    /// </summary>
    private const int MaxInstallAttempts = 3;
    /// <summary>
    /// Caps how many relocated manifest sources a single check follows.
    /// </summary>
    private const int MaxManifestRedirects = 3;

    /// <summary>
    /// WaitForIdleAsync polls both callbacks. The activity time is compared with DateTime.UtcNow,
    /// so it must be in UTC.
    /// </summary>
    private readonly Func<bool> _isBusy;
    private readonly Func<DateTime> _lastActivityUtc;
    /// <summary>
    /// When true, the source is pinned and manifestUrl relocations are ignored.
    /// </summary>
    private readonly bool _urlOverridden;
    private string _manifestUrl;
    private Timer _timer;
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so overlapping timer and manual checks cannot
    /// both proceed.
    /// </summary>
    private int _running;

    /// <summary>
    /// Set from every valid manifest, even one that is not newer than the running version.
    /// </summary>
    public static string LatestVersion { get; private set; }

    public event Action<string, string> Notify;
    public event Action<string, string> InstallReady;

    // Thư mục cập nhật: <AppDataDir>\update\
    public static string UpdateDir =>
        Path.Combine(AppLog.AppDataDir, "update");

    private static string StatePath => Path.Combine(UpdateDir, "state.json");

    // Nguồn manifest đã dùng thành công (sau khi manifestUrl chuyển nguồn).
    private static string SourcePath => Path.Combine(UpdateDir, "source.txt");

    public UpdateService(Func<bool> isBusy, Func<DateTime> lastActivityUtc)
    {
        _isBusy = isBusy;
        _lastActivityUtc = lastActivityUtc;
        string fromEnv = Environment.GetEnvironmentVariable("SELLANEX_DIGISIGN_UPDATE_URL");
        _urlOverridden = !string.IsNullOrWhiteSpace(fromEnv);
        // Order of precedence: the environment override, then an https source saved by an earlier
        // relocation, then the default.
        _manifestUrl = _urlOverridden ? fromEnv.Trim() : (LoadSavedSource() ?? DefaultManifestUrl);
        // The OR adds TLS 1.2 to the process-wide allowed protocols without removing any others.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    }

    // SELLANEX_DIGISIGN_AUTO_UPDATE=false (hoặc 0) tắt auto-update cho máy cá biệt.
    public static bool AutoUpdateEnabled
    {
        get
        {
            string v = (Environment.GetEnvironmentVariable("SELLANEX_DIGISIGN_AUTO_UPDATE") ?? "").Trim();
            // Unset or empty means enabled. Only "false" in any case, or "0", disables it; "no"
            // leaves it on.
            return !v.Equals("false", StringComparison.OrdinalIgnoreCase) && v != "0";
        }
    }

    // Sau khi chạy 1-5 phút, rồi mỗi 6 giờ (jitter để các máy không check cùng lúc).
    public void Start()
    {
        if (!AutoUpdateEnabled)
        {
            AppLog.Info("Auto update disabled (SELLANEX_DIGISIGN_AUTO_UPDATE).");
            return;
        }
        var rnd = new Random();
        // Random.Next(0, 240) yields 0–239, so the first check comes 60 to 299 seconds after
        // Start. Later ticks come every 6 hours.
        TimeSpan firstDelay = TimeSpan.FromSeconds(60 + rnd.Next(0, 240));
        // The callback starts CheckAsync without awaiting it; CheckAsync catches its own
        // exceptions.
        _timer = new Timer(_ => CheckAsync(false), null, firstDelay, CheckInterval);
    }

    public void Dispose()
    {
        if (_timer != null) { _timer.Dispose(); _timer = null; }
    }

    // Gọi khi app khởi động: nếu đang chạy phiên bản >= phiên bản vừa cài thì báo đã cập nhật.
    public void ReportInstalled()
    {
        var state = LoadState();
        if (state == null || string.IsNullOrEmpty(state.version)) return;

        Version installed;
        // An unparsable version leaves nothing to confirm, so the state is dropped.
        if (!Version.TryParse(state.version, out installed)) { DeleteState(); return; }

        if (AppInfo.Version >= installed)
        {
            AppLog.Info("Update installed: now running " + AppInfo.VersionString + ".");
            DeleteState();
            CleanupDownloads(null);
            RaiseNotify("Sellanex DigiSign", "Đã cập nhật lên phiên bản " + AppInfo.VersionString + ".");
        }
        else if (state.attempts > 0)
        {
            AppLog.Info("Previous update to " + state.version + " did not complete (attempt " + state.attempts + "). See " + Path.Combine(UpdateDir, "install.log"));
        }
    }

    public async Task CheckAsync(bool manual)
    {
        // Exchange returns the previous value. A 1 means another check is running, and this call
        // returns without waiting for it.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            if (manual) RaiseNotify("Sellanex DigiSign", "Đang kiểm tra cập nhật...");
            return;
        }

        try
        {
            UpdateManifest manifest = await FetchManifestAsync();
            if (manifest == null)
            {
                if (manual) RaiseNotify("Sellanex DigiSign", "Không kiểm tra được cập nhật. Vui lòng thử lại sau.");
                return;
            }

            LatestVersion = manifest.version;
            if (Version.Parse(manifest.version) <= AppInfo.Version)
            {
                if (manual) RaiseNotify("Sellanex DigiSign", "Bạn đang dùng phiên bản mới nhất (" + AppInfo.VersionString + ").");
                return;
            }

            var state = LoadState() ?? new UpdateState();
            // A different target version starts a fresh attempt count.
            if (state.version != manifest.version)
                state = new UpdateState { version = manifest.version };

            // Click của người dùng: xoá bộ đếm retry để luôn thử cài ngay.
            if (manual) state.attempts = 0;

            if (state.attempts >= MaxInstallAttempts)
            {
                AppLog.Info("Skip update " + manifest.version + ": already failed " + state.attempts + " times.");
                return;
            }

            AppLog.Info("Update available: " + AppInfo.VersionString + " -> " + manifest.version + ".");
            if (manual) RaiseNotify("Sellanex DigiSign", "Đang tải phiên bản " + manifest.version + "...");

            string setupPath = await DownloadAsync(manifest);
            if (setupPath == null)
            {
                if (manual) RaiseNotify("Sellanex DigiSign", "Tải bản cập nhật thất bại. Vui lòng thử lại sau.");
                return;
            }

            // Bản bắt buộc nâng cấp (hoặc bấm tay): không chờ thời gian rảnh.
            bool mustUpgrade = Version.TryParse(manifest.minVersion ?? "", out Version minVer) && AppInfo.Version < minVer;
            // A zero idle span still waits while the busy callback returns true, polling every 15
            // seconds.
            await WaitForIdleAsync(manual || mustUpgrade ? TimeSpan.Zero : IdleBeforeInstall);

            // The attempt is counted and saved before the handler runs, so an install that ends
            // the process still leaves a record for ReportInstalled and for the retry cap.
            state.attempts++;
            SaveState(state);
            AppLog.Info("Installing update " + manifest.version + " (attempt " + state.attempts + ").");
            var h = InstallReady;
            if (h != null) h(setupPath, manifest.version);
        }
        catch (Exception ex)
        {
            AppLog.Error("Update check failed.", ex);
            if (manual) RaiseNotify("Sellanex DigiSign", "Không kiểm tra được cập nhật. Vui lòng thử lại sau.");
        }
        finally
        {
            // Reset in finally so a failed or throwing check never blocks later ones.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // Manifest chính; theo manifestUrl trong JSON nếu nguồn đã chuyển, trả về null nếu lỗi/sai.
    private async Task<UpdateManifest> FetchManifestAsync()
    {
        var manifest = await FetchManifestAsync(_manifestUrl);
        int hops = 0;
        // hops++ < 3 allows at most three relocations. Each step stops on an empty or unchanged
        // manifestUrl, a non-https URL, a pinned source or a failing new source, and the last good
        // manifest is returned.
        while (manifest != null && hops++ < MaxManifestRedirects)
        {
            string next = (manifest.manifestUrl ?? "").Trim();
            // The comparison is with the current source, which moves forward after each successful
            // hop.
            if (next.Length == 0 || string.Equals(next, _manifestUrl, StringComparison.OrdinalIgnoreCase))
                break;
            if (!IsHttps(next)) { AppLog.Info("Update manifestUrl must be https: " + next); break; }

            if (_urlOverridden) break; // operator đang trỏ thủ công: không tự chuyển
            AppLog.Info("Update source moved: " + _manifestUrl + " -> " + next);
            var current = await FetchManifestAsync(next);
            if (current == null) break; // nguồn mới lỗi: giữ bản đang có, thử lại lần sau
            // A new source is adopted and saved only after its own manifest has passed every
            // check.
            _manifestUrl = next;
            SaveSource(next);
            manifest = current;
        }
        return manifest;
    }

    private static async Task<UpdateManifest> FetchManifestAsync(string manifestUrl)
    {
        string json;
        try
        {
            using (WebClient wc = CreateWebClient())
                json = await wc.DownloadStringTaskAsync(manifestUrl);
        }
        catch (Exception ex)
        {
            AppLog.Error("Download update manifest failed: " + manifestUrl, ex);
            return null;
        }

        // Malformed JSON throws here, outside the try, and CheckAsync's catch handles it.
        var m = JsonConvert.DeserializeObject<UpdateManifest>(json);
        Version ver;
        // The version must parse, and url, sha256 and signature must be non-empty. minVersion,
        // notes and manifestUrl are optional.
        if (m == null || !Version.TryParse(m.version ?? "", out ver)
            || string.IsNullOrEmpty(m.url) || string.IsNullOrEmpty(m.sha256) || string.IsNullOrEmpty(m.signature))
        {
            AppLog.Info("Update manifest invalid: " + manifestUrl);
            return null;
        }

        // The signature is checked before the url scheme, so the url being tested is one the
        // signature covers.
        if (!VerifySignature(m))
        {
            AppLog.Info("Update manifest signature INVALID — ignored: " + manifestUrl);
            return null;
        }

        if (!IsHttps(m.url))
        {
            AppLog.Info("Update url must be https: " + m.url);
            return null;
        }
        return m;
    }

    private static bool IsHttps(string url)
    {
        Uri u;
        // Only an absolute URL with the https scheme passes; relative paths and http fail.
        return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps;
    }

    private static string LoadSavedSource()
    {
        try
        {
            if (!File.Exists(SourcePath)) return null;
            string saved = File.ReadAllText(SourcePath).Trim();
            // A saved source that is not https is ignored, and the constructor falls back to the
            // default.
            return IsHttps(saved) ? saved : null;
        }
        catch { return null; }
    }

    private static void SaveSource(string url)
    {
        try { Directory.CreateDirectory(UpdateDir); File.WriteAllText(SourcePath, url); }
        catch (Exception ex) { AppLog.Error("Save update source failed.", ex); }
    }

    private static bool VerifySignature(UpdateManifest m)
    {
        try
        {
            // The payload is six fields joined by newlines, with sha256 lowercased, so the case of
            // the hash does not affect verification.
            var data = Encoding.UTF8.GetBytes(m.SignedPayload());
            var sig = Convert.FromBase64String(m.signature);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being persisted in a key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(UpdatePublicKeyXml);
                // Uses PKCS#1 v1.5 padding with SHA-256. Bad base64 throws and is reported as
                // invalid.
                return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Verify update signature failed.", ex);
            return false;
        }
    }

    // Trả về đường dẫn exe đã tải (khớp SHA‑256), null nếu lỗi. Có file đúng hash sẵn thì dùng lại.
    private async Task<string> DownloadAsync(UpdateManifest m)
    {
        Directory.CreateDirectory(UpdateDir);
        // The file name includes the version, so a finished download can be reused by a later
        // check for the same version.
        string target = Path.Combine(UpdateDir, "SellanexDigiSign-Setup-" + m.version + ".exe");
        string expected = m.sha256.ToLowerInvariant();

        if (File.Exists(target) && Sha256Hex(target) == expected)
            return target;

        // Deletes every earlier installer and any leftover .part file, including a target whose
        // hash did not match, before downloading again.
        CleanupDownloads(null);
        // Downloading under a .part name means the final name exists only after the hash has
        // matched.
        string part = target + ".part";
        try
        {
            using (WebClient wc = CreateWebClient())
                await wc.DownloadFileTaskAsync(new Uri(m.url), part);

            string actual = Sha256Hex(part);
            if (actual != expected)
            {
                AppLog.Info("Update download hash mismatch: expected " + expected + ", got " + actual + ".");
                File.Delete(part);
                return null;
            }
            File.Move(part, target);
            AppLog.Info("Update downloaded: " + target);
            return target;
        }
        catch (Exception ex)
        {
            AppLog.Error("Update download failed: " + m.url, ex);
            // Removing the partial file is best effort; errors are ignored.
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            return null;
        }
    }

    private async Task WaitForIdleAsync(TimeSpan idleFor)
    {
        while (true)
        {
            // Both conditions must hold on the same poll. There is no timeout, so the wait lasts
            // as long as the app stays busy.
            bool idleEnough = !_isBusy() && (DateTime.UtcNow - _lastActivityUtc()) >= idleFor;
            if (idleEnough) return;
            await Task.Delay(IdlePollInterval);
        }
    }

    private static WebClient CreateWebClient()
    {
        // Caching is disabled so each check sees the current manifest and installer, not a stored
        // copy.
        var wc = new WebClient { CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore) };
        wc.Headers[HttpRequestHeader.UserAgent] = "SellanexDigiSign/" + AppInfo.VersionString;
        wc.Encoding = Encoding.UTF8;
        return wc;
    }

    private static string Sha256Hex(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(hash.Length * 2);
            // "x2" yields lowercase hex, matching the lowercased expected hash.
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    private static void CleanupDownloads(string keep)
    {
        try
        {
            if (!Directory.Exists(UpdateDir)) return;
            foreach (string f in Directory.GetFiles(UpdateDir, "SellanexDigiSign-Setup-*"))
            {
                // A null keep deletes every matching file; the pattern also matches .part files.
                if (keep == null || !string.Equals(f, keep, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    private void RaiseNotify(string title, string text)
    {
        var h = Notify;
        if (h != null) h(title, text);
    }

    private class UpdateState
    {
        public string version { get; set; }
        public int attempts { get; set; }
    }

    private static UpdateState LoadState()
    {
        try
        {
            if (!File.Exists(StatePath)) return null;
            // A corrupt state file reads as null, so the next check starts from zero attempts.
            return JsonConvert.DeserializeObject<UpdateState>(File.ReadAllText(StatePath));
        }
        catch { return null; }
    }

    private static void SaveState(UpdateState state)
    {
        try
        {
            Directory.CreateDirectory(UpdateDir);
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(state));
        }
        catch (Exception ex) { AppLog.Error("Save update state failed.", ex); }
    }

    private static void DeleteState()
    {
        try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { }
    }
}
