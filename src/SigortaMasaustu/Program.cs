/*
 * Starts the desktop app. It resolves the root and data folders from arguments or the executable
 * location and handles the one-shot modes: device code, runtime diagnosis and install-mode change.
 * It then takes a mutex so that one instance runs per root and data pair. After it loads or
 * interactively configures the network settings and makes sure the database and data subfolders
 * exist, it starts a LocalServer. The server then either runs headless until a stop file appears,
 * or serves a login form followed by the main window. Startup errors are appended to desktop.log,
 * and a created server is disposed on exit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using DraneRa;

namespace SigortaMasaustu;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Without --root, the root is the parent of the executable's folder. If that folder lacks
        // sts_final_test but the installer staging layout has one, the staged POLICE folder is
        // used instead.
        var root = Option(args, "--root") ?? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        var data = Option(args, "--data") ?? Path.Combine(root, "data");
        if (Option(args, "--root") is null && !Directory.Exists(Path.Combine(root, "sts_final_test")))
        {
            if (Directory.Exists(Path.Combine(root, "installer", "stage", "POLICE", "sts_final_test")))
                root = Path.Combine(root, "installer", "stage", "POLICE");
        }
        // Both paths are made absolute before they feed the instance id, so relative and absolute
        // spellings of one folder map to the same mutex.
        root = Path.GetFullPath(root);
        data = Path.GetFullPath(data);
        var installModeChange = Option(args, "--set-install-mode");
        var serveOnly = args.Contains("--serve-only");
        // Device-code mode writes the code and exits before the mutex is taken, so it works while
        // the app is open.
        if (args.Contains("--device-code"))
        {
            File.WriteAllText(Option(args, "--out") ?? Path.Combine(data, "device-code.txt"), LicenseProtocol.DeviceCode());
            return;
        }
        // Diagnosis also runs before the mutex. A failure to query WebView2 is written to the same
        // file as an error and sets exit code 1.
        if (args.Contains("--diagnose"))
        {
            Directory.CreateDirectory(Path.Combine(data, "logs"));
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                File.WriteAllText(Path.Combine(data, "logs", "runtime-check.json"), JsonSerializer.Serialize(new
                {
                    webview2 = version,
                    php = File.Exists(Path.Combine(root, "runtime", "php", "php-cgi.exe")),
                    sqlite = File.Exists(Path.Combine(data, "sigorta.sqlite")),
                    selfContained = true
                }));
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(data, "logs", "runtime-check.json"), JsonSerializer.Serialize(new { error = ex.ToString() }));
                Environment.ExitCode = 1;
            }
            return;
        }
        // The paths are uppercased before hashing, so the instance id ignores case differences in
        // either path.
        var appId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant() + "|" + data.ToUpperInvariant())));
        // The Local\ prefix scopes the mutex to the current session. isFirst is false when another
        // process with the same root and data already holds it.
        using var mutex = new Mutex(true, @"Local\SigortaMasaustu_" + appId, out var isFirst);
        if (!isFirst)
        {
            // An install-mode change cannot run while the app is open, so it reports exit code 1
            // without a message box.
            if (installModeChange is not null)
            {
                Environment.ExitCode = 1;
                return;
            }
            if (!serveOnly) MessageBox.Show("Uygulama zaten açık.", "Sigorta Masaüstü");
            return;
        }
        LocalServer? server = null;
        try
        {
            Directory.CreateDirectory(data);
            var networkPath = Path.Combine(data, "network.json");
            // Applies the mode and returns; the finally block still runs, with no server to
            // dispose.
            if (installModeChange is not null)
            {
                NetworkSettings.ApplyInstallMode(networkPath, installModeChange);
                return;
            }
            var settings = File.Exists(networkPath) ? NetworkSettings.Read(networkPath) : new NetworkSettings();
            // --mode and --port override the saved settings, but --connection replaces the
            // settings entirely and forces client mode, discarding those overrides.
            if (Option(args, "--mode") is { } mode) settings.Mode = mode;
            if (Option(args, "--port") is { } port) settings.Port = int.Parse(port);
            if (Option(args, "--connection") is { } connectionInput)
            {
                settings = NetworkSettings.Read(connectionInput);
                settings.Mode = "client";
            }
            // The setup dialog appears on --configure, on a first run without network.json, or for
            // a client with no URL, and cancelling it exits. Serve-only runs never show it.
            if (!serveOnly && (args.Contains("--configure") || !File.Exists(networkPath) || (settings.Mode == "client" && string.IsNullOrWhiteSpace(settings.Url))))
            {
                using var setup = new NetworkSetupForm(settings);
                if (setup.ShowDialog() != DialogResult.OK) return;
                settings = setup.Settings;
                settings.Save(networkPath);
            }
            settings.Validate();
            // Only server modes need a local database. A missing one is copied from the runtime
            // template, and the copy never overwrites an existing file.
            if (settings.Mode != "client" && !File.Exists(Path.Combine(data, "sigorta.sqlite")))
            {
                var template = Path.Combine(root, "runtime", "template.sqlite");
                if (!File.Exists(template)) throw new FileNotFoundException("data klasöründe sigorta.sqlite bulunamadı.");
                File.Copy(template, Path.Combine(data, "sigorta.sqlite"), false);
            }
            foreach (var folder in new[] { "logs", "temp", "sessions", "documents", "uploads", "backups", "webview", "login_limits" })
                Directory.CreateDirectory(Path.Combine(data, folder));
            server = new LocalServer(root, data, settings);
            server.StartAsync().GetAwaiter().GetResult();
            if (Option(args, "--connection-out") is { } connectionOut) server.ExportConnection(connectionOut);
            if (Option(args, "--info-file") is { } infoPath)
                File.WriteAllText(infoPath, JsonSerializer.Serialize(new { url = server.Origin, key = server.Key, pid = Environment.ProcessId, network = server.NetworkUrls }));
            // Headless mode checks for the stop file every 200 ms; without --stop-file it waits
            // until the process is ended.
            if (serveOnly)
            {
                var stop = Option(args, "--stop-file");
                while (stop is null || !File.Exists(stop)) Thread.Sleep(200);
            }
            else
            {
                using var login = new PolicyLoginForm(server);
                // The main window opens only after a successful login and receives that login's
                // session id.
                if (login.ShowDialog() == DialogResult.OK)
                    Application.Run(new MainWindow(server, login.SessionId));
            }
        }
        catch (Exception ex)
        {
            Directory.CreateDirectory(Path.Combine(data, "logs"));
            // Each startup failure is appended with a timestamp. Headless and install-mode runs
            // skip the message box and report only through the exit code.
            File.AppendAllText(Path.Combine(data, "logs", "desktop.log"), DateTimeOffset.Now + " " + ex + Environment.NewLine);
            if (!serveOnly && installModeChange is null) MessageBox.Show("Uygulama başlatılamadı. " + ex.Message + "\nAyrıntılar data\\logs klasöründe.", "Sigorta Masaüstü", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
        finally
        {
            server?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }
    /// <summary>
    /// Returns the argument after the first occurrence of key, or null when the key is absent or
    /// last: for ["--port", "8080"] it returns "8080", and for ["--port"] it returns null.
    /// </summary>
    internal static string? Option(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
