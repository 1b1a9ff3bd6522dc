/*
 * Decides whether the plugin may run by activating a license key or trial against remote RPC
 * endpoints, and falls back to a locally cached, HMAC-signed record when the server can't be
 * reached or reports a session conflict. A successful online activation writes the cache and key
 * files, anchors a trusted clock on server time, and starts a five-minute heartbeat timer. That
 * timer keeps the session alive, resyncs the clock, or raises block or revoke events. The offline
 * and instant-start paths reload the cache and reject it if its MAC, machine id, signed clock
 * mark, key expiry or grace window fails. TrustedUtcNow combines the in-memory server anchor with
 * a Stopwatch; without an anchor it uses the OS clock, held at or above the signed mark on disk.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DRABEBEX;

public static class LicenseManager
{
    /// <summary>
    /// Base address for every RPC call in this class; each request path is appended as
    /// /rest/v1/rpc/&lt;name&gt;.
    /// </summary>
    internal const string SupabaseUrl     = "https://license-api.example";
    /// <summary>
    /// Sent both as the apikey header and as the bearer token on every request.
    /// </summary>
    internal const string SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY_HERE";

    // ── Cache paths ───────────────────────────────────────────────────────
    private static readonly string CacheFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX");
    /// <summary>
    /// JSON record written by SaveCache and read back by LoadCache and LoadSavedKey.
    /// </summary>
    private static readonly string CacheFile = Path.Combine(CacheFolder, "license.cache");
    /// <summary>
    /// Plain-text copy of the key, which LoadSavedKey prefers over the cache.
    /// </summary>
    private static readonly string KeyFile   = Path.Combine(CacheFolder, "license.key");
    /// <summary>
    /// Holds the trial start time and version written by WriteTrialFile; CheckTrialOnline deletes
    /// it on a downgrade answer.
    /// </summary>
    private static readonly string TrialFile = Path.Combine(CacheFolder, "trial.dat");
    private const  int    HeartbeatMinutes  = 5;
    /// <summary>
    /// Added to the last validation time to get ValidUntil, so a cache validated at time T works
    /// offline until T plus 72 hours.
    /// </summary>
    private const  int    OfflineGraceDays  = 3;
    private const  int    TrialDays         = 30;
    /// <summary>
    /// Sent as p_version to activation, trial and heartbeat calls; the server's
    /// downgrade_not_allowed and update_required answers are judged against it.
    /// </summary>
    internal const string PluginVersion     = "1.4.6";

    // RSA public key (2048-bit, PKCS1) corresponding to the server's private key
    private const string RsaPublicKeyXml =
        "<RSAKeyValue>" +
        "<Modulus>79RrULwjDCV6MSCtqItbLcvvMM04+T8fNpghNSw/zlhz0nQRXlM2xjCrWFkvQep9" +
        "nsr0QPpFlQ38jzCkDwd6fhcz2AcoZ49MCVND85KT6vVy60FpYIy/z9dzDHs7IzUmfWt4Es6E" +
        "LgZz9I6LuGEUatgwMqXIU/n9ZRGPfvjkJc+HuYAWWzWhqj0tjEkJn1dM9e8Ia/VR1hp7FvrZ" +
        "3e2eT6QaKCe7iFKPIT8BKteu2ArTG76XE3AUy0ydckUKjHTNtEYmrTAL6nd6+cnEp954FeiK" +
        "xic9vytCgRqBzlChfFAwkZqkLknSv5tiTBDn7s+HmwKSKSSiFpzvB1go8qlfMQ==" +
        "</Modulus>" +
        "<Exponent>AQAB</Exponent>" +
        "</RSAKeyValue>";

    /// <summary>
    /// Used as both the due time and the period, so the first heartbeat fires five minutes after
    /// activation, not immediately.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(HeartbeatMinutes);

    /// <summary>
    /// Sets the process-wide TLS protocols, routes through the system proxy with the logged-on
    /// user's credentials, and applies a 15-second timeout. A timeout throws, and Validate turns
    /// that into an offline check.
    /// </summary>
    private static System.Net.Http.HttpClient CreateHttpClient()
    {
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        HttpClientHandler handler = new HttpClientHandler();
        handler.UseProxy               = true;
        handler.Proxy                  = System.Net.WebRequest.GetSystemWebProxy();
        handler.UseDefaultCredentials  = true;
        handler.Proxy.Credentials      = System.Net.CredentialCache.DefaultNetworkCredentials;
        return new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// One shared client serves every request in this class, including those from the heartbeat
    /// timer thread.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http = CreateHttpClient();
    /// <summary>
    /// Replaced by StartHeartbeat; disposed by CloseSession, CloseSessionFromCache, and by the
    /// timer itself on an invalid answer.
    /// </summary>
    private static System.Threading.Timer? _heartbeat;
    /// <summary>
    /// Set only after a successful online Validate; CloseSession sends it with the session id, so
    /// after an offline-only start it is still empty.
    /// </summary>
    private static string _currentKey = "";

    // HMAC-protected wall-clock mark.
    private static readonly string ClockFile = Path.Combine(CacheFolder, "clock.dat");
    /// <summary>
    /// Guards the anchor time, the Stopwatch and the flag together, so TrustedUtcNow never pairs a
    /// new anchor with an old elapsed time.
    /// </summary>
    private static readonly object _clockLock = new object();
    // Trusted-time anchoring: the authoritative server time + a monotonic timer captured together,
    // so tampering with the wall clock can never move the app's notion of "now" (offline OR online).
    private static DateTime  _serverAnchorUtc;   // server UTC at _anchorSw.Elapsed == 0
    /// <summary>
    /// Stays false until the first SetServerAnchor in this process; until then TrustedUtcNow falls
    /// back to the OS clock and the signed mark.
    /// </summary>
    private static bool      _hasAnchor;
    /// <summary>
    /// Restarted with each new anchor; its elapsed time is monotonic and does not change when the
    /// wall clock is edited.
    /// </summary>
    private static readonly Stopwatch _anchorSw = new Stopwatch();
    /// <summary>
    /// With a mark at 12:00, an OS clock reading 11:40 still passes, while 11:20 fails.
    /// </summary>
    private const int  ClockToleranceMinutes = 30; // allowed wall-clock back-step before treating
                                                   // the cache as tampering (DST / manual adj.)
    private const string HmacSeed = "DRABEBEX-Cache-v1"; // cache-integrity HMAC seed

    /// <summary>
    /// Native volume query, used only to read the C: volume serial number in GetMachineId.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    private static extern bool GetVolumeInformation(string lpRootPathName,
        System.Text.StringBuilder? lpVolumeNameBuffer, uint nVolumeNameSize,
        out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags, System.Text.StringBuilder? lpFileSystemNameBuffer, uint nFileSystemNameSize);

    /// <summary>
    /// Set by Validate, ValidateOffline and BuildTrialResult, and cleared by ClearLicense;
    /// CloseSession reads its SessionId. TryLoadCacheInstant leaves it untouched.
    /// </summary>
    public static LicenseResult? CurrentLicense { get; internal set; }
    public static string CacheFilePath => CacheFile;
    public static string KeyFilePath => KeyFile;
    /// <summary>
    /// Returns the saved key from the key file, or else the LicenseKey field of the cache JSON.
    /// Returns an empty string when neither yields one or reading fails; the cache fallback does
    /// not run LoadCache's MAC check.
    /// </summary>
    public static string LoadSavedKey()
    {
        try
        {
            // Check system license.key file first (written by installer or restore)
            if (File.Exists(KeyFile))
            {
                string dedicated = File.ReadAllText(KeyFile).Trim();
                // A key file holding only whitespace trims to empty and falls through to the
                // cache.
                if (!string.IsNullOrEmpty(dedicated)) return dedicated;
            }
        }
        catch { }
        try
        {
            // Fall back to license.cache JSON
            if (!File.Exists(CacheFile)) return "";
            string json = File.ReadAllText(CacheFile);
            // Captures the first quoted, non-empty value after "LicenseKey".
            var m = Regex.Match(json, "\"LicenseKey\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "";
        }
        catch { return ""; }
    }
    /// <summary>
    /// Applies the same gates as ValidateOffline but returns null instead of a rejection, so a
    /// caller can show a licensed state at startup without any network call.
    /// </summary>
    public static LicenseResult? TryLoadCacheInstant()
    {
        try
        {
            LocalCache? cache = LoadCache();
            if (cache == null) return null;
            string mid = GetMachineId();
            // Case-insensitive because GetMachineId returns lowercase hex while the stored value
            // is compared as text.
            if (!string.Equals(cache.MachineId, mid, StringComparison.OrdinalIgnoreCase)) return null;
            // Clock-safety gate (reads the signed anchor; mirrors the offline path).
            if (!OfflineClockOk(out _)) return null;
            // Expiry gate: only applies when ExpiresAt != null.
            if (cache.ExpiresAt.HasValue && cache.ExpiresAt.Value < TrustedUtcNow()) return null;
            // A cache without ValidUntil, or one past it by trusted time, gives no instant result.
            if (!cache.ValidUntil.HasValue || TrustedUtcNow() > cache.ValidUntil.Value)
                return null;
            // Remaining days round up, so 2.1 days left shows as 3.
            int left = (int)Math.Ceiling((cache.ValidUntil.Value - TrustedUtcNow()).TotalDays);
            return new LicenseResult
            {
                Status = cache.Status == "trial" ? LicenseStatus.Trial : LicenseStatus.Valid,
                Message = cache.Status == "trial"
                    ? $"Trial — {left} day(s) remaining (offline)"
                    : "Licensed",
                SessionId = cache.SessionId,
                ExpiresAt = cache.ExpiresAt
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Hashes the MachineGuid, the C: volume serial (or the computer name if the volume query
    /// fails) and the processor count into 32 lowercase hex characters. The cache and clock-mark
    /// HMACs are keyed by this value, so a change in any input invalidates both files.
    /// </summary>
    public static string GetMachineId()
    {
        string guid = "", volSerial = "";
        try {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = k?.GetValue("MachineGuid")?.ToString() ?? "";
        } catch {}
        try {
            string computerName;
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment")) {
                computerName = key?.GetValue("COMPUTERNAME")?.ToString() ?? "";
                // The computer name is only a fallback; a successful volume query on the next step
                // overwrites it.
                if (!string.IsNullOrEmpty(computerName)) volSerial = computerName;
            }
            uint volumeSerial = 0;
            // X8 gives eight uppercase hex digits, so serial 0x1A2B becomes "00001A2B".
            if (GetVolumeInformation("C:\\", null, 0, out volumeSerial, out _, out _, null, 0))
                volSerial = volumeSerial.ToString("X8");
        } catch {}
        // For example "guid|00001A2B|8"; a value that could not be read stays as an empty segment
        // between the bars.
        string raw = $"{guid}|{volSerial}|{Environment.ProcessorCount}";
        try {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Keeps the first 32 of the 64 hex characters of the SHA-256 digest, which is 128
            // bits.
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)))[..32].ToLower();
        } catch { }
        // These fallbacks are reached only if hashing throws.
        if (!string.IsNullOrEmpty(guid)) return guid;
        return Environment.MachineName ?? "UNKNOWN";
    }

    /// <summary>
    /// Tries online activation first. Valid or Trial is cached, starts the heartbeat and becomes
    /// CurrentLicense. Conflict and any thrown error (network failure, timeout, bad date) go to the
    /// offline cache. Other statuses such as Invalid or Expired are stored and returned without
    /// touching the cache.
    /// </summary>
    public static LicenseResult Validate(string key)
    {
        string mid = GetMachineId();
        try
        {
            var online = ActivateOnlineSync(key, mid);
            if (online.Status == LicenseStatus.Valid || online.Status == LicenseStatus.Trial)
            {
                _currentKey = key;
                SaveCache(key, online, mid);
                // Replaces any earlier heartbeat timer with one tied to the new session and key.
                StartHeartbeat(online.SessionId!, key);
                CurrentLicense = online;
                return online;
            }
            if (online.Status == LicenseStatus.Conflict)
                return ValidateOffline(mid);
            CurrentLicense = online;
            return online;
        }
        catch
        {
            return ValidateOffline(mid);
        }
    }

    /// <summary>
    /// Checks run in order: cache MAC and presence, machine match, signed clock, key expiry, then
    /// the grace window. The first failure returns an Invalid result with its message, and only a
    /// full pass updates CurrentLicense.
    /// </summary>
    private static LicenseResult ValidateOffline(string mid)
    {
        try
        {
            LocalCache? cache = LoadCache();
            if (cache == null)
                return OfflineRejected("No valid license cache found. Please connect to the internet.");
            if (!string.Equals(cache.MachineId, mid, StringComparison.OrdinalIgnoreCase))
                return OfflineRejected("License cache does not match this machine.");
            // Tampering with the wall clock backward never extends this: OfflineClockOk reads the
            // signed anchor.
            string clockReason;
            // Besides checking, this call can move the signed mark forward to the current OS time.
            if (!OfflineClockOk(out clockReason))
                return OfflineRejected(clockReason);
            // ---- Step 1: license_key expiry ----
            // Applies only when ExpiresAt != null.
            if (cache.ExpiresAt.HasValue && cache.ExpiresAt.Value < TrustedUtcNow())
                return OfflineRejected("Your license has expired. Please connect to the internet to renew.");
            // ---- Step 2: offline grace window ----
            if (!cache.ValidUntil.HasValue || TrustedUtcNow() > cache.ValidUntil.Value)
                return OfflineRejected(
                    $"Offline grace period expired ({OfflineGraceDays} days). " +
                    "Please connect to the internet to revalidate your license.");
            // Days left round up, as in TryLoadCacheInstant; 0.3 days left shows as 1.
            int left = (int)Math.Ceiling((cache.ValidUntil.Value - TrustedUtcNow()).TotalDays);
            var ok = new LicenseResult
            {
                Status    = cache.Status == "trial" ? LicenseStatus.Trial : LicenseStatus.Valid,
                Message   = $"Offline mode — {left} day(s) left in the grace period",
                SessionId = cache.SessionId,
                ExpiresAt = cache.ExpiresAt
            };
            // Only a result that passes every gate replaces CurrentLicense here.
            CurrentLicense = ok;
            return ok;
        }
        catch { return OfflineRejected("License validation failed. Please connect to the internet."); }
    }

    // ── Structured denial ───────────────────────────────────────────────────
    private static LicenseResult OfflineRejected(string message)
    {
        // Builds the denial without touching CurrentLicense, so a failed offline check does not
        // clear an earlier result.
        return new LicenseResult { Status = LicenseStatus.Invalid, Message = message };
    }

    // ── Online activation with proof return ──────────────────────────────
    private static LicenseResult ActivateOnlineSync(string key, string mid)
    {
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled; a"b becomes a\"b.
        string k = key.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // The machine id is hex and the version is a constant, so only the key needs escaping.
        string json = $"{{\"p_key\":\"{k}\",\"p_machine_id\":\"{mid}\",\"p_version\":\"{PluginVersion}\"}}";
        var req = new HttpRequestMessage(HttpMethod.Post,
            $"{SupabaseUrl}/rest/v1/rpc/activate_license");
        req.Headers.Add("apikey",        SupabaseAnonKey);
        req.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Blocks on the async call. The HTTP status code is not checked, so an error body is
        // parsed like any other and usually reaches the default branch.
        string body = _http.SendAsync(req).GetAwaiter().GetResult()
                           .Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // ExtractJson matches only quoted string values, so a number, null or missing field reads
        // as an empty string.
        string status    = ExtractJson(body, "status");
        string msg       = ExtractJson(body, "message");
        string sessId    = ExtractJson(body, "session_id");
        string expStr    = ExtractJson(body, "expires_at");
        string sig       = ExtractJson(body, "signature");
        string validated = ExtractJson(body, "last_validated");
        // A malformed expires_at makes Parse throw, which Validate catches and answers with the
        // offline path.
        DateTime? exp = string.IsNullOrEmpty(expStr) ? null : DateTime.Parse(expStr);

        // Appends the raw response to license_debug.log in the cache folder.
        LogDebug($"ActivateOnlineSync RAW response: {body}");
        LogDebug($"Parsed: status={status} sessId={sessId} expStr={expStr} sigLen={sig?.Length ?? -1} lastValidated={validated}");

        switch (status)
        {
            // Returned as Invalid, so Validate stores it and does not fall back to the cache.
            case "downgrade_not_allowed":
                return new LicenseResult { Status = LicenseStatus.Invalid,
                    Message = "This version is older than a previously activated version on this machine. Downgrade is not allowed." };
            case "valid":
                return new LicenseResult { Status = LicenseStatus.Valid, Message = msg,
                    SessionId = sessId, ExpiresAt = exp,
                    Signature = sig, LastValidated = validated };
            case "trial":
                return new LicenseResult { Status = LicenseStatus.Trial, Message = msg,
                    SessionId = sessId, ExpiresAt = exp,
                    Signature = sig, LastValidated = validated };
            // On conflict, if the cache belongs to this machine and key, the method closes the
            // cached session and retries activation once. Any other outcome returns Conflict with
            // the first message.
            case "conflict":
                // Try to reclaim: if the cached session belongs to this machine and key, close it
                // and re-activate once.
                try
                {
                    LocalCache? cached = LoadCache();
                    // The cache must pass LoadCache's MAC check and match both the machine and the
                    // key, compared case-insensitively.
                    if (cached != null &&
                        string.Equals(cached.MachineId, mid, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(cached.LicenseKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string closeReq = $"{{\"p_session_id\":\"{cached.SessionId}\",\"p_license_key\":\"{key}\"}}";
                            var closeMsg = new HttpRequestMessage(HttpMethod.Post,
                                $"{SupabaseUrl}/rest/v1/rpc/close_session");
                            closeMsg.Headers.Add("apikey", SupabaseAnonKey);
                            closeMsg.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
                            closeMsg.Content = new StringContent(closeReq, Encoding.UTF8, "application/json");
                            // The close response is ignored, and a failure here still lets the
                            // retry run.
                            _http.SendAsync(closeMsg).GetAwaiter().GetResult();
                        }
                        catch { }
                        try
                        {
                            var retryMsg = new HttpRequestMessage(HttpMethod.Post,
                                $"{SupabaseUrl}/rest/v1/rpc/activate_license");
                            retryMsg.Headers.Add("apikey", SupabaseAnonKey);
                            retryMsg.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
                            // Resends the same body as the first activation attempt.
                            retryMsg.Content = new StringContent(json, Encoding.UTF8, "application/json");

                            string retryBody = _http.SendAsync(retryMsg).GetAwaiter().GetResult()
                                               .Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            string retryStatus = ExtractJson(retryBody, "status");

                            // Only a valid or trial retry wins; anything else, including a second
                            // conflict, falls through to the Conflict result.
                            if (retryStatus == "valid" || retryStatus == "trial")
                            {
                                string retryExpStr = ExtractJson(retryBody, "expires_at");
                                return new LicenseResult {
                                    Status    = retryStatus == "trial" ? LicenseStatus.Trial : LicenseStatus.Valid,
                                    Message   = ExtractJson(retryBody, "message"),
                                    SessionId = ExtractJson(retryBody, "session_id"),
                                    ExpiresAt = string.IsNullOrEmpty(retryExpStr) ? null : DateTime.Parse(retryExpStr),
                                    Signature = ExtractJson(retryBody, "signature"),
                                    LastValidated = ExtractJson(retryBody, "last_validated"),
                                };
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                // Carries the original conflict message, which Validate answers by trying the
                // offline cache.
                return new LicenseResult { Status = LicenseStatus.Conflict, Message = msg };
            case "expired":
                // Returned as Expired, so Validate stores it as CurrentLicense and does not fall
                // back offline.
                return new LicenseResult { Status = LicenseStatus.Expired, Message = msg };
            default:
                // With a status, the message names it plus any server message; without one, it
                // shows the body cut to its first 300 characters.
                string detail = !string.IsNullOrEmpty(status)
                    ? "Unexpected status: " + status + (string.IsNullOrEmpty(msg) ? "" : " — " + msg)
                    : "Server response: " + (body?.Length > 300 ? body.Substring(0, 300) : body);
                return new LicenseResult { Status = LicenseStatus.Invalid, Message = detail };
        }
    }

    /// <summary>
    /// Registers or reads the trial on the server, which also anchors the trusted clock, then
    /// writes the trial file and builds the result. It writes no license cache and starts no
    /// heartbeat, and any failure other than the two named ones is reported as needing an internet
    /// connection.
    /// </summary>
    public static LicenseResult StartTrial()
    {
        string mid = GetMachineId();
        try
        {
            var (startedAtUtc, serverNow) = CallStartTrialRpc(mid);
            // Write trial file
            Directory.CreateDirectory(CacheFolder);
            WriteTrialFile(startedAtUtc, PluginVersion);
            return BuildTrialResult(startedAtUtc, serverNow);
        }
        catch (InvalidOperationException ioe) when (ioe.Message == "update_required")
        {
            // Returns the bare token as the message, for a caller to compare against.
            return new LicenseResult { Status = LicenseStatus.Invalid, Message = "update_required" };
        }
        catch (InvalidOperationException ioe) when (ioe.Message == "downgrade_not_allowed")
        {
            return new LicenseResult { Status = LicenseStatus.Invalid, Message = "This version is older than a previously activated version on this machine. Downgrade is not allowed." };
        }
        catch
        {
            return new LicenseResult { Status = LicenseStatus.Invalid,
                Message = "DRABEBEX requires an internet connection to activate the trial." };
        }
    }

    /// <summary>
    /// Runs the same start_trial call on every launch with no offline fallback, so any network or
    /// parse failure yields Invalid.
    /// </summary>
    public static LicenseResult CheckTrialOnline()
    {
        string mid = GetMachineId();
        try
        {
            var (startAt, serverNow) = CallStartTrialRpc(mid);
            // Server is authoritative: overwrite the file to reflect accurate started_at + version
            Directory.CreateDirectory(CacheFolder);
            WriteTrialFile(startAt, PluginVersion);
            return BuildTrialResult(startAt, serverNow);
        }
        catch (InvalidOperationException ioe) when (ioe.Message == "update_required")
        {
            return new LicenseResult { Status = LicenseStatus.Invalid, Message = "update_required" };
        }
        catch (InvalidOperationException ioe) when (ioe.Message == "downgrade_not_allowed")
        {
            // Removes the local trial record when the server answers downgrade_not_allowed; a
            // failed delete is ignored.
            try { File.Delete(TrialFile); } catch { }
            return new LicenseResult { Status = LicenseStatus.Invalid, Message = "This version is older than a previously activated version on this machine. Downgrade is not allowed." };
        } catch {
        return new LicenseResult { Status = LicenseStatus.Invalid,
            Message = "DRABEBEX Trial requires an active internet connection on every launch. Please connect and try again." };
    }
    }

    /// <summary>
    /// Overwrites the trial file with the start time in round-trip "O" format and the version, as
    /// {"s":"...","v":"1.4.6"}.
    /// </summary>
    private static void WriteTrialFile(DateTime startedAt, string maxVersion)
    {
        string json = $"{{\"s\":\"{startedAt:O}\",\"v\":\"{maxVersion}\"}}";
        File.WriteAllText(TrialFile, json);
    }

    /// <summary>
    /// Sends the machine id and version and returns the server's trial start and current time. It
    /// throws InvalidOperationException for a downgrade or update_required answer, and a missing
    /// time field makes Parse throw, so callers treat that as a connection failure.
    /// </summary>
    private static (DateTime startedAt, DateTime serverNow) CallStartTrialRpc(string mid)
    {
        string json = $"{{\"p_machine_id\":\"{mid}\",\"p_version\":\"{PluginVersion}\"}}";
        var req = new HttpRequestMessage(HttpMethod.Post,
            $"{SupabaseUrl}/rest/v1/rpc/start_trial");
        req.Headers.Add("apikey",        SupabaseAnonKey);
        req.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        string body = _http.SendAsync(req).GetAwaiter().GetResult()
                           .Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Matches the text anywhere in the body, not only as a status value.
        if (body.Contains("downgrade_not_allowed"))
            throw new InvalidOperationException("downgrade_not_allowed");
        if (ExtractJson(body, "error") == "update_required")
            throw new InvalidOperationException("update_required");
        string startedAtRaw = ExtractJson(body, "started_at");
        string serverNowRaw = ExtractJson(body, "server_now");
        var startedAt = DateTime.Parse(startedAtRaw, null, System.Globalization.DateTimeStyles.RoundtripKind);
        var serverNow = DateTime.Parse(serverNowRaw, null, System.Globalization.DateTimeStyles.RoundtripKind);
        // Anchors the trusted clock on server time before returning, so later TrustedUtcNow calls
        // in this process use it.
        SetServerAnchor(serverNow);
        return (startedAt, serverNow);
    }

    /// <summary>
    /// The end is start plus 30 days, compared with the server's time rather than the local clock.
    /// Starting at T with the server at T plus 27.5 days gives 2.5, which rounds up to 3 days left.
    /// An expired trial is returned without being stored in CurrentLicense.
    /// </summary>
    private static LicenseResult BuildTrialResult(DateTime start, DateTime serverNow)
    {
        DateTime end = start.AddDays(TrialDays);
        if (serverNow > end)
            return new LicenseResult { Status = LicenseStatus.Expired,
                Message = "Trial period (30 days) has ended. Please purchase a license." };
        // serverNow is at or before end here, so the value is zero or more; exactly at end it is
        // 0.
        int daysLeft = (int)Math.Ceiling((end - serverNow).TotalDays);
        var result = new LicenseResult { Status = LicenseStatus.Trial,
            Message = "Trial mode — " + Math.Max(0, daysLeft).ToString() + " day(s) left",
            ExpiresAt = end };
        CurrentLicense = result;
        return result;
    }

    /// <summary>
    /// Every five minutes on a thread-pool thread, posts the session, key and version and reads the
    /// answer by substring. A quoted downgrade_not_allowed raises BlockEvent and keeps beating; a
    /// quoted "invalid" stops the timer and raises RevokeEvent; anything else resyncs the clock
    /// anchor.
    /// </summary>
    private static void StartHeartbeat(string sessionId, string key)
    {
        // Disposing the previous timer first keeps two heartbeats from running for different
        // sessions.
        _heartbeat?.Dispose();
        _heartbeat = new System.Threading.Timer(_ =>
        {
            try
            {
                string json = $"{{\"p_session_id\":\"{sessionId}\",\"p_license_key\":\"{key}\",\"p_version\":\"{PluginVersion}\"}}";
                var req = new HttpRequestMessage(HttpMethod.Post,
                    $"{SupabaseUrl}/rest/v1/rpc/heartbeat");
                req.Headers.Add("apikey",        SupabaseAnonKey);
                req.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                string body = _http.SendAsync(req).GetAwaiter().GetResult()
                                       .Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Show block screen for version downgrade
                if (body.Contains("\"downgrade_not_allowed\""))
                    DRABEBEXApp.BlockEvent?.Raise();
                else if (body.Contains("\"invalid\""))
                {
                    // Disposing the timer from inside its own callback stops any further ticks
                    // before the revoke is raised.
                    _heartbeat?.Dispose();
                    DRABEBEXApp.RevokeEvent?.Raise();
                }
                else
                {
                    // Resync the trusted clock anchor off the server_now returned by heartbeat.
                    string serverNowStr = ExtractJson(body, "server_now");
                    // A missing or unparsable server_now leaves the anchor as it was; all
                    // exceptions are swallowed so the timer keeps firing.
                    if (!string.IsNullOrEmpty(serverNowStr) &&
                        DateTime.TryParse(serverNowStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime serverNow))
                        SetServerAnchor(serverNow);
                }
            }
            catch { }
        }, null, HeartbeatInterval, HeartbeatInterval);
    }

    /// <summary>
    /// Stops the heartbeat first, then posts close_session with the current session id and
    /// _currentKey. It returns early when there is no session id, as with a trial result; the
    /// response and any error are ignored.
    /// </summary>
    public static void CloseSession()
    {
        _heartbeat?.Dispose();
        if (CurrentLicense?.SessionId == null) return;
        try
        {
            string key = _currentKey;
            string json = $"{{\"p_session_id\":\"{CurrentLicense.SessionId}\",\"p_license_key\":\"{key}\"}}";
            var req = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseUrl}/rest/v1/rpc/close_session");
            req.Headers.Add("apikey",        SupabaseAnonKey);
            req.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            _http.SendAsync(req).GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>
    /// Closes the session recorded in the MAC-checked cache using the cached key, for cases where
    /// CurrentLicense has no session. It does nothing if the cache is missing, fails its check, or
    /// has no session id.
    /// </summary>
    public static void CloseSessionFromCache()
    {
        _heartbeat?.Dispose();
        try
        {
            LocalCache? cache = LoadCache();
            if (cache == null || string.IsNullOrEmpty(cache.SessionId)) return;
            string json = $"{{\"p_session_id\":\"{cache.SessionId}\",\"p_license_key\":\"{cache.LicenseKey}\"}}";
            var req = new HttpRequestMessage(HttpMethod.Post,
                $"{SupabaseUrl}/rest/v1/rpc/close_session");
            req.Headers.Add("apikey",        SupabaseAnonKey);
            req.Headers.Add("Authorization", $"Bearer {SupabaseAnonKey}");
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            _http.SendAsync(req).GetAwaiter().GetResult();
        }
        catch { }
    }

    // ── HMAC-SHA256 sign / verify (keyed by machine id) ───────────────────
    // Fields that feed the cache MAC.
    private static string BuildCachePayload(string licenseKey, string sessionId, string status, string lastValidated, string expiresAt, string machineId)
    {
        // SaveCache and LoadCache must pass the fields in this same order; for example
        // "K|S|valid|T|E|mid" is what gets MACed.
        return string.Join("|", new[] { licenseKey, sessionId, status, lastValidated, expiresAt, machineId });
    }

    // ValidUntil = last_validated + offline grace (in days).
    private static string ComputeValidUntil(string? lastValidatedUtc)
    {
        // A null or unparsable time gives an empty string; a valid one gives the same instant plus
        // three days in "O" format.
        if (DateTime.TryParse(lastValidatedUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var lv))
            return lv.AddDays(OfflineGraceDays).ToString("O");
        return "";
    }

    // RSA signature check against the server's public key. The signature may be hex or Base64.
    private static bool VerifyCacheSignature(string payload, string? signatureB64)
    {
        // Returns false on an empty signature, bad hex or Base64, key import failure, or mismatch.
        // Even-length text made only of hex digits is read as hex, and anything else as Base64.
        // The payload is hashed with SHA-256 and checked as a PKCS#1 v1.5 signature.
        try
        {
            if (string.IsNullOrEmpty(signatureB64)) return false;
            byte[] sig;
            // Hex-encoded signature
            if (signatureB64!.Length % 2 == 0 && System.Text.RegularExpressions.Regex.IsMatch(signatureB64!, "^[0-9a-fA-F]+$"))
            {
                // Two hex characters make one byte, so "0aFF" becomes {0x0A, 0xFF}.
                int n = signatureB64.Length / 2;
                sig = new byte[n];
                for (int i = 0; i < n; i++) sig[i] = Convert.ToByte(signatureB64.Substring(i * 2, 2), 16);
            }
            else
            {
                sig = Convert.FromBase64String(signatureB64);
            }
            byte[] data  = Encoding.UTF8.GetBytes(payload);
            using var rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(RsaPublicKeyXml);   // 2048-bit PKCS#1 public key matching the signer
            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hash   = sha.ComputeHash(data);
            var    deformatter = new System.Security.Cryptography.RSAPKCS1SignatureDeformatter(rsa);
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter.VerifySignature(hash, sig);
        }
        catch { return false; }
    }

    // ── Trusted-time helpers (signed clock anchor + monotonic Stopwatch) ──────────

    // Record/refresh the trusted server anchor (UTC) + restart the monotonic clock, and persist
    // a signed mark. Safe to call whenever fresh server time is obtained.
    private static void SetServerAnchor(DateTime serverUtc)
    {
        // Converts the time to UTC, swaps the anchor and restarts the Stopwatch under the lock,
        // then writes the signed mark outside it. A failure leaves the in-memory anchor as it was.
        try
        {
            serverUtc = serverUtc.ToUniversalTime();
            lock (_clockLock) { _serverAnchorUtc = serverUtc; _anchorSw.Restart(); _hasAnchor = true; }
            WriteClockMark(serverUtc);
        }
        catch { }
    }

    /// <summary>
    /// Writes {"Mark":iso,"Sig":hmac} with the HMAC over "CLOCK|"+iso keyed by this machine's id,
    /// overwriting the previous mark, so a mark copied from another machine fails to verify.
    /// </summary>
    private static void WriteClockMark(DateTime utc)
    {
        try
        {
            Directory.CreateDirectory(CacheFolder);
            string iso = utc.ToUniversalTime().ToString("O");
            string mid = GetMachineId();           // bound to machine -> can't be copied between PCs
            string sig = ComputeHmac("CLOCK|" + iso, mid);
            File.WriteAllText(ClockFile, "{\"Mark\":\"" + iso + "\",\"Sig\":\"" + sig + "\"}");
        }
        catch { }
    }

    /// <summary>
    /// Fails on a missing file, an empty field, an HMAC that does not match this machine, or a bad
    /// time. The comparison ignores case because ComputeHmac emits lowercase hex.
    /// </summary>
    private static bool TryReadClockMark(out DateTime mark)
    {
        mark = DateTime.MinValue;
        try
        {
            if (!File.Exists(ClockFile)) return false;
            string json = File.ReadAllText(ClockFile);
            string m  = ExtractJson(json, "Mark");
            string sg = ExtractJson(json, "Sig");
            if (string.IsNullOrEmpty(m) || string.IsNullOrEmpty(sg)) return false;
            string mid = GetMachineId();
            if (!string.Equals(sg, ComputeHmac("CLOCK|" + m, mid), StringComparison.OrdinalIgnoreCase)) return false;
            mark = DateTime.Parse(m, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
            return true;
        }
        catch { return false; }
    }

    // Offline-clock safety:
    //   • no anchor / no read            -> offline must fail (no recent signed mark)
    //   • now behind the anchor (beyond ClockToleranceMinutes) -> time was set back -> FAIL
    // On success, advance the anchor forward.
    private static bool OfflineClockOk(out string reason)
    {
        // On success the reason stays null, and callers ignore it then.
        reason = null!;
        if (!TryReadClockMark(out DateTime mark))
        { reason = "Offline mode needs a recent online check. Please connect to the internet once."; return false; }
        // Checked against the OS clock, not TrustedUtcNow, so this gate catches a clock set back
        // since the last mark.
        DateTime now = DateTime.UtcNow;
        // With a mark at 12:00 and a 30-minute tolerance, any OS time before 11:30 fails.
        if (now < mark.AddMinutes(-ClockToleranceMinutes))
        { reason = "The system date/time appears to have been set back. Please correct it or connect to the internet."; return false; }
        // This path writes only when the OS clock is ahead of the mark, so the next set-back is
        // measured from the latest time seen.
        if (now > mark) WriteClockMark(now);   // move the anchor forward only
        return true;
    }

    // Authoritative "now" (UTC). Baseline: server anchor + monotonic elapsed. Without an anchor,
    // never below the persisted signed mark.
    public static DateTime TrustedUtcNow()
    {
        // With an anchor, the result is server time plus elapsed Stopwatch time: anchored at 10:00
        // with 90 minutes elapsed gives 11:30 whatever the OS clock says. Without one, it returns
        // the later of the OS clock and the signed mark.
        lock (_clockLock)
        {
            if (_hasAnchor) return _serverAnchorUtc + _anchorSw.Elapsed;
        }
        var fallback = DateTime.UtcNow;   // no server contact this session: trust the OS clock
        DateTime mark;
        if (TryReadClockMark(out mark) == true && mark > fallback) return mark;   // ratchet only forwards, never behind the mark
        return fallback;
    }

    /// <summary>
    /// Appends local HH:mm:ss timestamps to license_debug.log; any write failure is ignored.
    /// </summary>
    private static void LogDebug(string msg)
    {
        try { Directory.CreateDirectory(CacheFolder);
              File.AppendAllText(Path.Combine(CacheFolder, "license_debug.log"),
                  DateTime.Now.ToString("HH:mm:ss") + "  " + msg + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, or an empty string if hashing throws. Because the key
    /// includes the machine id, the same payload MACs differently on each machine.
    /// </summary>
    private static string ComputeHmac(string payload, string mid)
    {
        // Key material is the seed + machine id.
        try
        {
            byte[] key = Encoding.UTF8.GetBytes(HmacSeed + "|" + mid);
            byte[] data = Encoding.UTF8.GetBytes(payload);
            using var hmac = new HMACSHA256(key);
            return Convert.ToHexString(hmac.ComputeHash(data)).ToLower();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Writes the cache with status "trial" for Trial and "valid" otherwise, plus last_validated,
    /// ValidUntil, expiry, machine id and an HMAC over the BuildCachePayload fields. It then writes
    /// the key file and anchors the clock on the server's last_validated; errors are logged, not
    /// thrown.
    /// </summary>
    private static void SaveCache(string key, LicenseResult r, string mid)
    {
        try
        {
            Directory.CreateDirectory(CacheFolder);
            string expires    = r.ExpiresAt.HasValue ? r.ExpiresAt.Value.ToString("O") : "";
            string sessionId  = r.SessionId ?? "";
            string status     = r.Status == LicenseStatus.Trial ? "trial" : "valid";
            // Use server's timestamp; fall back to DateTime.UtcNow for responses without last_validated
            string lastValidated = !string.IsNullOrEmpty(r.LastValidated)
                ? r.LastValidated : DateTime.UtcNow.ToString("O");
            // ValidUntil is the last validation time plus the three-day grace window, or empty if
            // that time cannot be parsed.
            string validUntil    = ComputeValidUntil(lastValidated);
            string hmacSig      = ComputeHmac(BuildCachePayload(key, sessionId, status, lastValidated, expires, mid), mid);
            // Save cache file (HMAC-signed) + persist key to separate file for installer display
            string json = $"{{\"LicenseKey\":\"{key}\",\"SessionId\":\"{sessionId}\",\"Status\":\"{status}\","
                        + $"\"LastValidated\":\"{lastValidated}\",\"ValidUntil\":\"{validUntil}\","
                        + $"\"ExpiresAt\":\"{expires}\",\"MachineId\":\"{mid}\","
                        + $"\"Signature\":\"{hmacSig}\"}}";
            File.WriteAllText(CacheFile, json);
            // Written after the cache, so LoadSavedKey prefers this copy on the next start.
            File.WriteAllText(KeyFile, key);
            // Anchors the clock only when the server supplied last_validated, never on the local
            // fallback time.
            if (!string.IsNullOrEmpty(r.LastValidated) &&
                DateTime.TryParse(r.LastValidated, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime lv))
                SetServerAnchor(lv);   // monotonic clock baselined off server time
            LogDebug($"Cache WRITTEN. sessId={sessionId} validUntil={validUntil}");
        }
        catch (Exception ex) { LogDebug($"SaveCache EXCEPTION: {ex.Message}"); }
    }

    /// <summary>
    /// Returns null when the file is missing, the HMAC does not match, or any date fails to parse,
    /// so callers treat a damaged cache the same as having none.
    /// </summary>
    private static LocalCache? LoadCache()
    {
        try
        {
            if (!File.Exists(CacheFile)) return null;
            string json = File.ReadAllText(CacheFile);
            // Read all fields written by SaveCache
            string expiresStr   = ExtractJson(json, "ExpiresAt");
            string licenseKey   = ExtractJson(json, "LicenseKey");
            string sessionId    = ExtractJson(json, "SessionId");
            string status       = ExtractJson(json, "Status");
            string lastValidated= ExtractJson(json, "LastValidated");
            string validUntil   = ExtractJson(json, "ValidUntil");
            string machineId    = ExtractJson(json, "MachineId");
            string sig          = ExtractJson(json, "Signature");

            // Reject a tampered cache before trusting any field
            string expectedSig = ComputeHmac(BuildCachePayload(licenseKey, sessionId, status, lastValidated, expiresStr, machineId), machineId);
            // An empty signature is rejected outright rather than compared.
            if (string.IsNullOrEmpty(sig)
                || !string.Equals(sig, expectedSig, StringComparison.OrdinalIgnoreCase))
                return null;

            // validUntil: prefer stored ValidUntil; else derive last_validated + grace
            DateTime? computedValidUntil = null;
            // Uses the stored ValidUntil when present; otherwise derives it from last_validated
            // plus the grace days.
            if (!string.IsNullOrEmpty(validUntil))
                computedValidUntil = DateTime.Parse(validUntil, null, System.Globalization.DateTimeStyles.RoundtripKind);
            else if (DateTime.TryParse(lastValidated, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime lv))
                computedValidUntil = lv.AddDays(OfflineGraceDays);
            // DateTime.Parse throws on an empty or malformed LastValidated, and the catch turns
            // that into null.
            var cache = new LocalCache
            {
                LicenseKey     = licenseKey,
                SessionId      = sessionId,
                Status         = status,
                LastValidated  = DateTime.Parse(lastValidated),
                ValidUntil     = computedValidUntil,
                ExpiresAt      = !string.IsNullOrEmpty(expiresStr) ? DateTime.Parse(expiresStr) : null,
                MachineId      = machineId,
                Signature      = sig,
            };
            return cache;
        }
        catch { return null; }
    }

    // ── JSON helpers ──────────────────────────────────────────────────────
    private static string ExtractJson(string json, string key)
    {
        // Finds the first quoted string value whose key matches without regard to case, allowing
        // escaped characters inside it. {"status":"valid"} gives "valid", while {"n":5} gives an
        // empty string.
        var m = Regex.Match(json,
            $"\"{Regex.Escape(key)}\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"",
            RegexOptions.IgnoreCase);
        if (!m.Success) return "";
        // Unescapes only \" and \\, which covers what ActivateOnlineSync escapes in the key.
        return m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
    }

    /// <summary>Clear license without sending heartbeat to server.</summary>
    public static void ClearLicense()
    {
        // Stops the heartbeat and posts close_session before deleting the cache and key files; the
        // clock mark and trial file stay on disk.
        CloseSession();
        try { File.Delete(CacheFile); } catch { }
        try { File.Delete(KeyFile); } catch { }
        CurrentLicense = null;
    }
}
