using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TaldeTo.Host;

public partial class App : Application
{
    public static LocalApiServer Server { get; } = new();

    /// <summary>
    /// async void so startup awaits update and licence checks before any window exists; exceptions
    /// past the try block reach the dispatcher unhandled.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --headless runs only the local API (no window) — for dev and headless usage.
        bool headless = Array.Exists(e.Args, a => a == "--headless");
        int port = 0;
        int idx = Array.IndexOf(e.Args, "--port");
        // A missing, non-numeric or trailing --port leaves port at 0.
        if (idx >= 0 && idx + 1 < e.Args.Length) int.TryParse(e.Args[idx + 1], out port);

        // Provisioning runs before the update and licence checks so both read the seeded settings.
        ApplyProvisioning();

        // Updates apply to the interactive (user) app only; the licence is checked in both modes.
        if (!headless && await UpdateService.TryUpdateAsync(Server.Settings))
        {
            Shutdown(0);       // an update was applied and is relaunching
            return;
        }

        // Headless mode passes interactive false, so a failed licence is only reported to stderr.
        var (ok, reason) = await LicenseGate.EnsureAsync(Server.Settings, interactive: !headless);
        if (!ok)
        {
            if (!headless) MessageBox.Show("TaldeTo cannot start — " + reason, "TaldeTo License", MessageBoxButton.OK, MessageBoxImage.Error);
            else Console.Error.WriteLine("TaldeTo license blocked: " + reason);
            Shutdown(1);
            return;
        }

        try
        {
            // Both modes check the session token. Headless mode has no window to hand it to, so it
            // leaves it in the data folder for its operator (the page takes it as /?token=...).
            await Server.StartAsync(port, requireToken: true);
            if (headless) File.WriteAllText(Path.Combine(SettingsStore.DataRoot, "session.token"), Server.SessionToken);
        }
        catch (Exception ex)
        {
            if (!headless) MessageBox.Show($"Failed to start the local server — {ex.Message}\n\nThe port may already be in use, or a firewall may be blocking it.", "TaldeTo", MessageBoxButton.OK, MessageBoxImage.Error);
            else Console.Error.WriteLine("TaldeTo server start failed: " + ex.Message);
            Shutdown(1);
            return;
        }

        // The session token is never written to stdout, so other local processes cannot
        // scrape it out of a redirected/captured console.
        Console.WriteLine($"TaldeTo local API: {Server.BaseUrl} (token={(headless ? "data/session.token" : "on")})");

        if (headless)
        {
            // Keep the process alive without a window; the server runs on background threads.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            return;
        }

        var window = new MainWindow(Server.BaseUrl, Server.SessionToken);
        MainWindow = window;
        window.Show();
    }

    // Optional operator credential seeding via provision.json beside the EXE.
    // Only fills keys that are currently empty, so pre-seeded credentials are not clobbered.
    private static void ApplyProvisioning()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "provision.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var incoming = new Dictionary<string, string>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Non-string JSON values are stored as their raw text, so 5 becomes "5" and true
                // becomes "true".
                var val = p.Value.ValueKind == JsonValueKind.String
                    ? (p.Value.GetString() ?? "") : p.Value.GetRawText();
                // Empty values never overwrite, and keys that already hold a value are kept.
                if (val.Length > 0 && Server.Settings.Get(p.Name, "").Length == 0)
                    incoming[p.Name] = val;
            }
            if (incoming.Count > 0) Server.Settings.SetMany(incoming);
        }
        catch (Exception ex)
        {
            // A malformed file is logged and skipped; startup goes on.
            Console.Error.WriteLine("provision.json 적용 실패: " + ex.Message);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Blocks on disposal so the server stops before the process exits.
        Server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
