using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DRABEBEX;

/// <summary>
/// Version checks, the notice after an update, the periodic seat ping and the administrator's
/// messages, against the licence server LicenseManager talks to. A server that cannot be reached
/// makes every check give up quietly; activation itself also needs the server, so nothing is
/// let through by that.
/// </summary>
internal static class UpdateChecker
{
    private const int PingMinutes = 30;
    private static readonly string VersionFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DRABEBEX", "version.txt");
    private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private static System.Threading.Timer? _ping;
    private static string _pendingId = "";

    /// <summary>The message waiting to be shown by DRABEBEXApp's PendingMessageHandler, and its link.</summary>
    public static string? PendingMsg { get; private set; }
    public static string? PendingUrl { get; private set; }

    // One call to the server: its JSON answer, or null when it cannot be reached.
    private static JsonElement? Call(string rpc, object payload)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, $"{LicenseManager.SupabaseUrl}/rest/v1/rpc/{rpc}");
            req.Headers.Add("apikey", LicenseManager.SupabaseAnonKey);
            req.Headers.Add("Authorization", $"Bearer {LicenseManager.SupabaseAnonKey}");
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var resp = _http.SendAsync(req).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    private static string Str(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static object Me() => new { p_machine_id = LicenseManager.GetMachineId(), p_version = LicenseManager.PluginVersion };

    /// <summary>
    /// Fresh install: asks the server whether this version may be activated. False, after telling
    /// the user, when it must be updated first (also when a newer one was activated here before);
    /// true otherwise, and when the server cannot be reached: the licence dialog then decides.
    /// </summary>
    public static bool CheckBeforeActivation()
    {
        var r = Call("check_version", Me());
        string status = Str(r, "status");
        if (status != "update_required" && status != "downgrade_not_allowed") return true;
        PendingUrl = Str(r, "url");
        ShowUpdateRequiredBlocking();
        return false;
    }

    /// <summary>Looks for a newer version in the background; the answer is shown through the
    /// pending message. "Up to date" and "cannot reach the server" are said only when asked.</summary>
    public static Task CheckOnStartupAsync(bool showUpToDate) => Task.Run(() =>
    {
        var r = Call("check_version", Me());
        string latest = Str(r, "latest");
        if (r == null)
        {
            if (showUpToDate) Post("The DRABEBEX update server could not be reached. Check the internet connection and try again.", null);
        }
        else if (Version.TryParse(latest, out var l) && Version.TryParse(LicenseManager.PluginVersion, out var mine) && l > mine)
            Post($"DRABEBEX {latest} is available (this is {LicenseManager.PluginVersion}).", Str(r, "url"));
        else if (showUpToDate)
            Post($"DRABEBEX {LicenseManager.PluginVersion} is up to date.", null);
    });

    private static void Post(string msg, string? url)
    {
        PendingMsg = msg;
        PendingUrl = url;
        DRABEBEXApp.PendingMessageEvent?.Raise();
    }

    /// <summary>Says so once when this version runs for the first time after another one.</summary>
    public static void NotifyIfJustUpdated()
    {
        try
        {
            string last = File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : "";
            if (last == LicenseManager.PluginVersion) return;
            Directory.CreateDirectory(Path.GetDirectoryName(VersionFile)!);
            File.WriteAllText(VersionFile, LicenseManager.PluginVersion);
            // A first install has no earlier version and says nothing.
            if (last.Length > 0)
                DrabebexMsg.Task("DRABEBEX", $"DRABEBEX was updated from {last} to {LicenseManager.PluginVersion}.");
        }
        catch { }
    }

    /// <summary>Every half hour while Revit runs: tells the server this seat is in use, blocks the
    /// panel when a newer version was activated here, and picks up the administrator's message.</summary>
    public static void StartPeriodicPing()
    {
        _ping?.Dispose();
        var every = TimeSpan.FromMinutes(PingMinutes);
        _ping = new System.Threading.Timer(_ =>
        {
            var r = Call("ping", new { p_machine_id = LicenseManager.GetMachineId(), p_version = LicenseManager.PluginVersion,
                p_session_id = LicenseManager.CurrentLicense?.SessionId ?? "" });
            if (Str(r, "status") == "downgrade_not_allowed") { DRABEBEXApp.BlockEvent?.Raise(); return; }
            string msg = Str(r, "message");
            if (msg.Length > 0 && PendingMsg == null) { _pendingId = Str(r, "message_id"); Post(msg, Str(r, "url")); }
        }, null, every, every);
    }

    /// <summary>The message was shown: it is cleared, and the server is told not to send it again.</summary>
    public static void AckPendingMessage()
    {
        string id = _pendingId;
        PendingMsg = null; PendingUrl = null; _pendingId = "";
        if (id.Length > 0)
            Task.Run(() => Call("ack_message", new { p_machine_id = LicenseManager.GetMachineId(), p_message_id = id }));
    }

    /// <summary>
    /// Only an absolute https address of a named host, with no user name, password or port of its
    /// own, is opened in the browser; a file, a program, plain http or an IP address is refused.
    /// </summary>
    public static bool IsSafeDownloadUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
           && u.HostNameType == UriHostNameType.Dns && u.UserInfo.Length == 0 && u.IsDefaultPort;

    /// <summary>This version may no longer run: says so, with the download link when there is a safe one.</summary>
    public static void ShowUpdateRequiredBlocking()
    {
        string? url = PendingUrl;
        bool link = IsSafeDownloadUrl(url);
        string text = $"This version of DRABEBEX ({LicenseManager.PluginVersion}) can no longer be used.\n" +
                      "Please download and install the latest version to continue.";
        int answer = link
            ? DrabebexMsg.Ask("DRABEBEX — Update Required", "DRABEBEX", text, DrabebexMsgKind.Warning, "Download update now", "Close")
            : DrabebexMsg.Ask("DRABEBEX — Update Required", "DRABEBEX", text, DrabebexMsgKind.Warning, "Close");
        if (link && answer == 0)
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
