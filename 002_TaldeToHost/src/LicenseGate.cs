using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace TaldeTo.Host;

/// <summary>
/// Startup license check.
///
/// Flow:
///   1. Ask the license server (POST /license/validate with this PC's id).
///   2. If there's no stored key → prompt for one (window mode) or fail (web mode, no UI yet — the headless flow
///      assumes an already-registered PC).
///   3. On HTTP 200 ok → update the grace timestamp, let the app continue.
///      On HTTP 200 ok:false (REVOKED / expired / machine limit) → clear the stored key, prompt again or fail.
///   4. On network error → allow a 48h grace window using the last known good validation time.
///
/// Server URL resolution:
///   - `license_server_url` setting is the base URL (e.g. "http://127.0.0.1:7777"). No paths in the value —
///     the client appends "/license/..." itself.
///   - Empty/unset → check skipped (dev mode).
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Offline grace window in hours; the check below compares seconds, so 48 h is 172800 s.
    /// </summary>
    private const int GraceHours = 48;
    /// <summary>
    /// One shared client for every request. The 15 s timeout turns a hung server into an exception,
    /// which the validate path treats as unreachable.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private enum Status { Ok, Rejected, Unreachable }

    /// <summary>
    /// Returns whether the user may proceed into the terminal in this same window,
    /// plus a reason string for the log line.
    /// interactive=true → window mode (prompts on invalid key + launches the activate window).
    /// interactive=false → web mode (no dialogs; a missing or rejected key is a failure).
    /// </summary>
    public static async Task<(bool allow, string reason)> EnsureAsync(SettingsStore settings, bool interactive)
    {
        var url = settings.Get("license_server_url", "").TrimEnd('/');
        if (url.Length == 0)
            return (true, "Dev mode — no license server configured");

        var machineId = MachineId();
        var token = settings.GetCredentials("license").GetValueOrDefault("token", "");

        // At most three passes: a prompt, a validation, and one retry after a rejection. After
        // that the loop ends and the check fails.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // ---- No stored key: prompt (window mode) or fail (web mode). ----
            if (token.Length == 0)
            {
                // Web mode has no license UI — the headless flow assumes an already-registered PC.
                if (!interactive)
                    return (false, "No license registered — run in window mode to enter your license key first");
                var win = new LicenseWindow(url, machineId, settings);
                if (win.ShowDialog() != true)
                    return (false, "License registration was cancelled");
                // The token is read back from settings because the window saves it there rather
                // than returning it. If the dialog returned true without saving, the next pass
                // prompts again.
                token = settings.GetCredentials("license").GetValueOrDefault("token", "");
                continue; // loop again and validate with the fresh token.
            }

            // ---- We have a stored token. Ask the server. ----
            var (status, valid, message) = await ValidateAsync(url, token, machineId);
            switch (status)
            {
                case Status.Ok:
                    // The server may rotate the token. An empty reply keeps the stored one.
                    if (valid.Length > 0) settings.SetCredential("license", "token", valid);
                    // This is the last-good time that the grace branch reads, stored as Unix
                    // seconds in UTC.
                    settings.SetMany(new Dictionary<string, string>
                    {
                        ["license_last_ok"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                    });
                    return (true, "License verified");

                case Status.Rejected:
                    // Stored token is dead (key rotated/refunded/revoked). Clear it so we don't loop.
                    settings.SetCredential("license", "token", "");
                    // The local token is cleared too, so the next pass reaches the prompt branch
                    // instead of re-validating the dead token.
                    token = "";
                    if (!interactive)
                        return (false, "License rejected — " + message);
                    MessageBox.Show(
                        "Your license was rejected — " + message + "\nPlease enter your license key again.",
                        "TaldeTo License", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue; // loop again; next iteration prompts for a fresh key.

                // This branch handles Status.Unreachable: a network failure, a timeout, a 5xx
                // response, or an unparsable body.
                default:
                {
                    // Network error — allow a 48h grace window using the last known-good validation time.
                    var lastOk = long.TryParse(settings.Get("license_last_ok", "0"), out var l) ? l : 0L;
                    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // A missing or unparsable timestamp gives 0, so a PC that was never validated
                    // gets no grace. A clock set back before lastOk still passes.
                    if (lastOk > 0 && (now - lastOk) <= GraceHours * 3600L)
                    {
                        // Whole hours left, rounded down. For example, 10 h since the last OK
                        // gives (172800 - 36000) / 3600 = 38.
                        var hoursLeft = (int)((GraceHours * 3600L - (now - lastOk)) / 3600L);
                        return (true, $"License server unreachable — grace period active ({hoursLeft}h remaining)");
                    }
                    return (false, "Cannot reach the license server (" + message + ") and the offline grace period has expired");
                }
            }
        }
        // Reached only after three passes without a decision, such as repeated rejections in
        // window mode.
        return (false, "License check failed — please verify your license key");
    }

    public static async Task<(bool ok, string message)> ActivateAsync(string url, string key, string machineId, SettingsStore settings)
    {
        try
        {
            // Activation swaps a user key for a server token. An ok reply with no token counts as
            // a failure.
            var (ok, token, msg) = await PostAsync(url + "/license/activate", new { key = key, machineId = machineId });
            if (!ok || token.Length == 0)
                return (false, msg.Length > 0 ? msg : "The server rejected this license key");
            // The raw key and the token are stored separately. Validation only ever sends the
            // token.
            settings.SetCredential("license", "key", key);
            settings.SetCredential("license", "token", token);
            return (true, "Activated");
        }
        catch (Exception ex)
        {
            return (false, "Could not reach the server: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------------------
    // Wire helpers
    // ---------------------------------------------------------------------------------

    private static async Task<(Status status, string token, string message)> ValidateAsync(string url, string token, string machineId)
    {
        try
        {
            var (ok, t, msg) = await PostAsync(url + "/license/validate", new { token = token, machineId = machineId });
            // Any response that parses and is not ok counts as a rejection, and the server message
            // is passed through for display.
            return ok ? (Status.Ok, t, "")
                      : (Status.Rejected, "", msg);
        }
        catch (Exception ex)
        {
            // Every exception maps to Unreachable, including JSON parse errors from a non-5xx
            // body. Those fall into the grace path instead of clearing the key.
            return (Status.Unreachable, "", ex.Message);
        }
    }

    private static async Task<(bool ok, string token, string message)> PostAsync(string url, object body)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await Http.PostAsync(url, content);
        var text = await res.Content.ReadAsStringAsync();
        // 5xx = backend unreachable. Don't parse HTML as JSON — that would silently return ok:false
        // and lock the user out even if they had already authenticated. Treat it as an unreachable network error so the
        // caller's grace-period branch can take over.
        if ((int)res.StatusCode >= 500)
            throw new HttpRequestException($"HTTP {(int)res.StatusCode}");
        // A 4xx body must be JSON. If it is not, Parse throws and the caller reports the server as
        // unreachable.
        using var doc = JsonDocument.Parse(text);
        // GetBoolean throws when "ok" is not a JSON boolean, so a malformed field also ends up as
        // unreachable.
        var ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
        var token = doc.RootElement.TryGetProperty("token", out var tEl) ? tEl.GetString() ?? "" : "";
        var msg = doc.RootElement.TryGetProperty("message", out var mEl) ? mEl.GetString() ?? "" : "";
        return (ok, token, msg);
    }

    public static string MachineId()
    {
        // Stable per-Windows-install ID. MachineGuid lives under
        // HKLM\SOFTWARE\Microsoft\Cryptography, so LocalMachine is needed, not CurrentUser.
        string raw;
        try
        {
            // If the key or value is missing, the machine name is used instead, which ties the id
            // to the PC name.
            raw = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
        catch { raw = Environment.MachineName; }
        // The raw id is hashed so it never reaches the server. The first 16 hex characters (64
        // bits), lower-cased, are sent.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
