/*
 * Drives the desktop program end to end. Some tests launch the built executable under mono with
 * the stubs folder as root and check its exit codes and the files it writes. Others start an
 * in-process LocalServer on a fresh data folder and query it over HTTP. The form tests build
 * windows on one shared UI thread through OnUi, which rethrows the body's exception on the test
 * thread, and use Pump or PumpUntil to keep messages flowing while they wait for asynchronous
 * work. The class is in the Sequential collection, so its tests never run in parallel with each
 * other or with MachineIdTests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows.Forms;
using DraneRa;
using Microsoft.Web.WebView2.WinForms;

namespace SigortaMasaustu.Tests;

[Collection("Sequential")]
public class DesktopTests
{
    /// <summary>
    /// Climbs five levels up from the test output directory to the stubs folder. That folder is
    /// both the root passed to the executable and the source of the template database.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    static string Temp()
    {
        // The GUID in N format makes each folder name unique, so tests never share data; nothing
        // here deletes these folders.
        var path = Path.Combine(Path.GetTempPath(), "sts-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static async Task<LocalServer> Start(NetworkSettings settings)
    {
        var data = Temp();
        // The server needs a sessions folder and a database in its data folder. Copying the
        // template gives each test a fresh database that already holds the demo login the tests
        // use.
        Directory.CreateDirectory(Path.Combine(data, "sessions"));
        File.Copy(Path.Combine(Stubs, "runtime", "template.sqlite"), Path.Combine(data, "sigorta.sqlite"));
        var server = new LocalServer(Stubs, data, settings);
        await server.StartAsync();
        return server;
    }

    static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused port. The listener is stopped at once so
        // that the server under test can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Returns the status, the body and the Location header. Redirects are not followed, so a 302
    /// can be checked. When a key is given it is sent as the STS_DESKTOP cookie.
    /// </summary>
    static (int Status, string Body, string? Location) Get(string url, string? key = null)
    {
        var request = WebRequest.CreateHttp(url);
        request.AllowAutoRedirect = false;
        if (key != null) request.Headers["Cookie"] = "STS_DESKTOP=" + key;
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response is HttpWebResponse answer) { response = answer; }
        using (response) return ((int)response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd(), response.Headers["Location"]);
    }

    /// <summary>
    /// Every argument, including the executable path and --root Stubs, is wrapped in double quotes
    /// so that paths with spaces survive the single command string.
    /// </summary>
    static Process Run(params string[] args) => Process.Start(new ProcessStartInfo("mono",
        string.Join(" ", new[] { Path.Combine(AppContext.BaseDirectory, "SigortaMasaustu.exe"), "--root", Stubs }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;

    static void Exits(int code, params string[] args)
    {
        using var process = Run(args);
        // A process that hangs fails this assertion after 60 seconds, before its exit code is
        // read.
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(code, process.ExitCode);
    }

    /// <summary>One UI thread for every window, as in the program: Mono's WinForms posts to the first one.</summary>
    static readonly Control Ui = StartUi();

    /// <summary>
    /// The thread installs a WinForms synchronization context, creates a control so that a handle
    /// exists, signals ready and then runs a message loop that never ends. Because it is a
    /// background thread, it ends with the test process. The ready wait makes sure the handle
    /// exists before any Invoke on it.
    /// </summary>
    static Control StartUi()
    {
        var ready = new ManualResetEventSlim();
        Control? control = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            control = new Control();
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms windows and the WebView2 control need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    static void OnUi(Action body)
    {
        Exception? error = null;
        // Invoke blocks until the body has run on the UI thread. Any exception is captured there
        // and rethrown here with its original stack trace, so xUnit reports assertion failures
        // from the body.
        Ui.Invoke(new Action(() => { try { body(); } catch (Exception ex) { error = ex; } }));
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static void PumpUntil(Func<bool> done)
    {
        // Polls every 20 ms for up to 30 seconds and runs DoEvents so that messages posted to the
        // current thread are processed. Callers run on the UI thread, so this is what lets form
        // work and WebView2 navigation finish. The final assertion fails the test on timeout.
        for (var stop = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < stop; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    static T Pump<T>(Task<T> task)
    {
        // Pumping until the task completes lets any continuation posted to the UI thread run
        // before Result is read.
        PumpUntil(() => task.IsCompleted);
        return task.Result;
    }

    /// <summary>
    /// Searches all descendants by name; Single throws if the name is missing or found twice.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    [Fact]
    public void CommandLineStartsDoTheirJobs()
    {
        var data = Temp();
        // --device-code must write to --out the same code that the library computes on this
        // machine.
        Exits(0, "--data", data, "--device-code", "--out", Path.Combine(data, "code.txt"));
        Assert.Equal(LicenseProtocol.DeviceCode(), File.ReadAllText(Path.Combine(data, "code.txt")));
        // --diagnose writes logs/runtime-check.json under the data folder.
        Exits(0, "--data", data, "--diagnose");
        var check = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "logs", "runtime-check.json"))).RootElement;
        Assert.True(check.GetProperty("php").GetBoolean());
        Assert.StartsWith("stand-in", check.GetProperty("webview2").GetString());
        var network = Path.Combine(data, "network.json");
        // The saved file has no mode. --set-install-mode must set server and keep the port and
        // URL. An unknown mode must exit with 1 and leave the mode unchanged.
        new NetworkSettings { Port = 9443, Url = "https://127.0.0.1:9443" }.Save(network);
        Exits(0, "--data", data, "--set-install-mode", "server");
        Assert.Equal(new NetworkSettings { Mode = "server", Port = 9443, Url = "https://127.0.0.1:9443" }, NetworkSettings.Read(network));
        Exits(1, "--data", data, "--set-install-mode", "bulut");
        Assert.Equal("server", NetworkSettings.Read(network).Mode);
    }

    [Fact]
    public void ServeOnlyAnswersOnItsInfoFileUrlAndStopsOnTheStopFile()
    {
        var data = Temp();
        string info = Path.Combine(data, "info.json"), stop = Path.Combine(data, "stop");
        using var process = Run("--data", data, "--serve-only", "--info-file", info, "--stop-file", stop);
        JsonElement? served = null;
        // Polls for up to 30 seconds. Reads fail until the serving process has written the whole
        // info file, so parse errors are swallowed and the read is retried.
        Assert.True(SpinWait.SpinUntil(() => { try { served = JsonDocument.Parse(File.ReadAllText(info)).RootElement; } catch (Exception) { } return served != null; }, 30000));
        var page = Get(served!.Value.GetProperty("url").GetString() + "/", served.Value.GetProperty("key").GetString());
        // With the key from the info file, the root page redirects to login.php, which shows the
        // process is serving at the advertised URL.
        Assert.Equal((302, "login.php"), (page.Status, page.Location));
        // Creating the stop file is the shutdown signal; the process must exit within 10 seconds.
        File.WriteAllText(stop, "");
        Assert.True(process.WaitForExit(10000));
    }

    [Fact]
    public void NetworkSettingsRoundTripAndRefuseInvalidSettings()
    {
        var path = Path.Combine(Temp(), "network.json");
        var client = new NetworkSettings { Mode = "client", Port = 9443, Url = "https://127.0.0.1:9443", Certificate = "QUJD", Fingerprint = "AB12" };
        client.Save(path);
        Assert.Equal(client, NetworkSettings.Read(path));
        // The saved client settings pass. Each variant then changes one field and must throw with
        // a message that contains the given word; for example, port 65536 is one past the TCP
        // range, and an http URL lacks https.
        client.Validate();
        foreach (var (wrong, message) in new[] { (client with { Mode = "bulut" }, "mod"), (client with { Port = 65536 }, "Port"), (client with { Url = "http://127.0.0.1:9443" }, "https"), (client with { Fingerprint = " " }, "parmak izi") })
            Assert.Contains(message, Assert.Throws<InvalidOperationException>(wrong.Validate).Message);
    }

    [Fact]
    public void NetworkSetupTakesAConnectionFileAndRefusesAnInvalidChoice() => OnUi(() =>
    {
        using var form = new NetworkSetupForm(new NetworkSettings());
        form.Show();
        Find<RadioButton>(form, "Client").Checked = true;
        // Choosing client with no connection file loaded must keep the dialog open with
        // DialogResult None and show a message.
        Find<Button>(form, "Ok").PerformClick();
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Contains("bağlantı dosyasını", Find<Label>(form, "Message").Text);
        var file = Path.Combine(Temp(), "office.stsnet");
        new NetworkSettings { Mode = "client", Url = "https://127.0.0.1:9443", Certificate = "QUJD", Fingerprint = "AB12" }.Save(file);
        // After the .stsnet file is loaded, Ok closes with OK, and Settings carries the file's
        // mode, URL and fingerprint.
        form.LoadConnection(file);
        Find<Button>(form, "Ok").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("client", "https://127.0.0.1:9443", "AB12"), (form.Settings.Mode, form.Settings.Url, form.Settings.Fingerprint));
    });

    [Fact]
    public void OfflineLicenseRefusesMissingOversizedAndUntrustedFilesAndKeepsNone()
    {
        var data = Temp();
        var license = new OfflineLicense(data);
        Assert.Equal("Lisans gerekli", license.Check().Message);
        string big = Path.Combine(data, "big.stslic"), forged = Path.Combine(data, "forged.stslic");
        // 16 × 1024 + 1 = 16385 bytes is one over the limit, and the install must fail with an
        // IOException.
        File.WriteAllText(big, new string(' ', 16 * 1024 + 1));
        Assert.Equal("Lisans dosyası çok büyük.", Assert.Throws<IOException>(() => license.Install(big)).Message);
        // The file is signed with the test Issuer key, whose signature the program must refuse.
        File.WriteAllText(forged, LicenseProtocol.Sign(LicenseLibraryTests.Payload(license.Device), LicenseLibraryTests.Issuer));
        Assert.Equal("Lisans imzası geçersiz.", Assert.Throws<InvalidOperationException>(() => license.Install(forged)).Message);
        // Only big and forged remain in the folder, so neither failed install left a copy behind.
        Assert.Equal(2, Directory.GetFiles(data).Length);
        // Placing the forged file directly as license.stslic checks that Check also verifies the
        // signature of an existing file.
        File.Copy(forged, Path.Combine(data, "license.stslic"));
        Assert.Equal("Lisans imzası geçersiz.", license.Check().Message);
    }

    [Fact]
    public async Task LoginDialogRefusesEmptyFieldsAndAnInvalidLicence()
    {
        await using var server = await Start(new NetworkSettings());
        OnUi(() =>
        {
            using var form = new PolicyLoginForm(server);
            form.Show();
            Assert.Equal(LicenseProtocol.DeviceCode(), Find<TextBox>(form, "Device").Text);
            // Empty fields are refused before any licence check. Once credentials are filled in,
            // the missing licence blocks the login and the dialog stays open.
            Find<Button>(form, "Login").PerformClick();
            Assert.Equal("Kullanıcı adı ve şifre girin.", Find<Label>(form, "Message").Text);
            Find<TextBox>(form, "UserName").Text = "demo";
            Find<TextBox>(form, "Password").Text = "demo1234";
            Find<Button>(form, "Login").PerformClick();
            Assert.Equal("Lisans gerekli", Find<Label>(form, "Message").Text);
            Assert.Equal(DialogResult.None, form.DialogResult);
        });
    }

    [Fact]
    public async Task LoginPostGivesASessionForTheRightPasswordOnlyAndRemembersTheUser()
    {
        await using var server = await Start(new NetworkSettings());
        OnUi(() =>
        {
            using (var form = new PolicyLoginForm(server))
            {
                // A wrong password yields false and leaves SessionId empty; only the right
                // password sets it.
                Assert.False(Pump(form.PostLogin("demo", "yanlis")));
                Assert.Equal("", form.SessionId);
                Assert.True(Pump(form.PostLogin("demo", "demo1234")));
                Assert.NotEqual("", form.SessionId);
            }
            // A new form over the same server fills in the last successful user name, so the name
            // outlives the first form.
            using var next = new PolicyLoginForm(server);
            Assert.Equal("demo", Find<TextBox>(next, "UserName").Text);
        });
    }

    [Fact]
    public async Task LoopbackNeedsTheKeyAndRefusesDisabledPagesInAnyCase()
    {
        await using var server = await Start(new NetworkSettings());
        // Without the cookie key the loopback server answers 403. With the key, index.php
        // redirects to login. Admin.PHP stays 403 even with the key, so the disabled-page check
        // ignores case.
        Assert.Equal(403, Get(server.Origin + "/index.php").Status);
        Assert.Equal((302, "login.php"), Get(server.Origin + "/index.php", server.Key) is var page ? (page.Status, page.Location) : default);
        Assert.Equal(403, Get(server.Origin + "/Admin.PHP", server.Key).Status);
    }

    [Fact]
    public async Task ClientServesTheOfficeServerOnlyWithItsFingerprint()
    {
        // Server mode listens on a real port, so a free one is picked.
        var port = FreePort();
        await using var office = await Start(new NetworkSettings { Mode = "server", Port = port });
        var file = Path.Combine(office.Data, "office.stsnet");
        // The exported connection file carries the office server's fingerprint. A client started
        // from it relays requests to the office server and gets the login page.
        office.ExportConnection(file, $"https://127.0.0.1:{port}");
        await using (var client = await Start(NetworkSettings.Read(file)))
            Assert.Contains("Giriş", Get(client.Origin + "/login.php", client.Key).Body);
        // The same file with a fingerprint that does not match the office certificate must make
        // the client answer 502.
        await using var stranger = await Start(NetworkSettings.Read(file) with { Fingerprint = new string('0', 64) });
        Assert.Equal(502, Get(stranger.Origin + "/login.php", stranger.Key).Status);
    }

    [Fact]
    public async Task MainWindowShowsTheUsersPageAndClosesAfterLogout()
    {
        await using var server = await Start(new NetworkSettings());
        OnUi(() =>
        {
            using var login = new PolicyLoginForm(server);
            Assert.True(Pump(login.PostLogin("demo", "demo1234")));
            var window = new MainWindow(server, login.SessionId);
            window.Show();
            // Waits until the page text greets demo and the first link is logout. It then
            // navigates the WebView2 to logout.php and waits for the window to dispose itself.
            PumpUntil(() => Find<TextBox>(window, "Page").Text.Contains("Hoş geldiniz, demo"));
            Assert.Contains("/logout.php", Find<ListBox>(window, "Links").Items[0].ToString());
            window.Controls.OfType<WebView2>().Single().CoreWebView2.Navigate(server.Origin + "/logout.php");
            PumpUntil(() => window.IsDisposed);
        });
    }

    [Fact]
    public async Task ServerToolbarOpensTheServerWindowWithTheNetworkUrls()
    {
        await using var server = await Start(new NetworkSettings { Mode = "server", Port = FreePort() });
        OnUi(() =>
        {
            using var login = new PolicyLoginForm(server);
            Assert.True(Pump(login.PostLogin("demo", "demo1234")));
            using var window = new MainWindow(server, login.SessionId);
            window.Show();
            // The settings item must open a ServerWindow owned by the main window. Its first text
            // box lists the server's network URLs one per line, and there must be at least one.
            Find<ToolStrip>(window, "OfficeServerToolbar").Items["OfficeServerSettings"]!.PerformClick();
            var settings = window.OwnedForms.OfType<ServerWindow>().Single();
            Assert.Equal(string.Join(Environment.NewLine, server.NetworkUrls), settings.Controls[0].Controls.OfType<TextBox>().First().Text);
            Assert.NotEmpty(server.NetworkUrls);
        });
    }
}
