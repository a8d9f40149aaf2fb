/*
 * Hosts the local web application in an embedded WebView2 window and keeps the user inside it. On
 * first show, Initialize builds a WebView2 environment under the server's data folder, sets two
 * auth cookies and only then loads index.php, so the first request already carries them. Configure
 * wires the same navigation, popup, download and permission rules into the main view and every
 * popup. Redirects to the login or license page show a native login dialog instead, and reaching
 * the logout page closes the window. The flags closing, exitRequested and reauthenticating are
 * shared by these handlers to stop work during shutdown and to avoid stacking dialogs.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace SigortaMasaustu;

internal sealed class MainWindow : Form
{
    private readonly LocalServer server;
    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Created once in Initialize and reused for popups, so they share cookies and the profile with
    /// the main view.
    /// </summary>
    private CoreWebView2Environment? environment;
    private readonly string session;
    /// <summary>
    /// closing is set on FormClosing and checked after every await or deferred call; exitRequested
    /// is set once logout.php starts loading; reauthenticating keeps a second login dialog from
    /// opening while one is shown.
    /// </summary>
    private bool reauthenticating, exitRequested, closing;
    private ServerWindow? serverSettings;
    public MainWindow(LocalServer server, string session)
    {
        this.server = server;
        this.session = session;
        Text = "STS | Poliçe Takip Sistemi";
        Width = 1440;
        Height = 960;
        MinimumSize = new Size(1050, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "STS_Teklif_Pro.ico"));
        Controls.Add(view);

        // The toolbar with the settings button appears only when the app runs in server mode.
        if (server.Settings.Mode == "server")
        {
            var bar = new ToolStrip
            {
                Name = "OfficeServerToolbar",
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = Color.FromArgb(15, 49, 93),
                ForeColor = Color.White,
                Padding = new Padding(8, 4, 8, 4)
            };
            bar.Items.Add(new ToolStripLabel("● Ofis sunucusu arka planda çalışıyor") { ForeColor = Color.FromArgb(156, 227, 184), AutoSize = false, Width = 245, TextAlign = ContentAlignment.MiddleLeft });
            var btn = new ToolStripButton("Sunucu Ayarları")
            {
                Name = "OfficeServerSettings",
                Alignment = ToolStripItemAlignment.Right,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = "Bağlantı adresleri ve istemci bağlantı dosyası",
                ForeColor = Color.FromArgb(255, 225, 90),
                Font = new Font(Font, FontStyle.Bold)
            };
            btn.Click += (_, _) => OpenServerSettings();
            bar.Items.Add(btn);
            Controls.Add(bar);
        }

        // WebView setup starts only after the form is first displayed, and any failure is handled
        // inside Initialize.
        Shown += async (_, _) => await Initialize();
        FormClosing += (_, _) => closing = true;
        FormClosed += (_, _) => view.Dispose();
    }

    /// <summary>
    /// Reuses a single settings window and creates a new one only if none exists yet or the old one
    /// was closed and disposed, then shows, restores and focuses it.
    /// </summary>
    private void OpenServerSettings()
    {
        if (serverSettings == null || serverSettings.IsDisposed)
        {
            serverSettings = new ServerWindow(server);
        }
        if (!serverSettings.Visible)
        {
            serverSettings.Show(this);
        }
        if (serverSettings.WindowState == FormWindowState.Minimized)
        {
            serverSettings.WindowState = FormWindowState.Normal;
        }
        serverSettings.Activate();
    }

    private async Task Initialize()
    {
        try
        {
            environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(server.Data, "webview"));
            // The user may close the window during either await, so each continuation stops if
            // that happened.
            if (closing || IsDisposed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (closing || IsDisposed) return;
            Configure(view.CoreWebView2);
            // HttpOnly keeps page scripts from reading the server key, and Strict sends it only on
            // same-site requests.
            var cookie = view.CoreWebView2.CookieManager.CreateCookie("STS_DESKTOP", server.Key, "127.0.0.1", "/");
            cookie.IsHttpOnly = true;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Strict; view.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
            SetSession(session);
            view.Source = new Uri(server.Origin + "/index.php");
        }
        catch (Exception ex)
        {
            // Failures caused by closing mid-startup are ignored; any other failure is logged,
            // reported and closes the window.
            if (closing || IsDisposed) return;
            File.AppendAllText(Path.Combine(server.Data, "logs", "desktop.log"), DateTimeOffset.Now + " " + ex + Environment.NewLine);
            MessageBox.Show("Uygulama penceresi açılamadı. Microsoft Edge WebView2 Runtime kurulu olmalı." + "\n" + ex.Message, "Sigorta Masaüstü"); Close();
        }
    }
    private bool Internal(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.GetLeftPart(UriPartial.Authority) == server.Origin;

    /// <summary>
    /// Used at startup and after each successful re-login to replace the session cookie.
    /// </summary>
    private void SetSession(string value)
    {
        var cookie = view.CoreWebView2.CookieManager.CreateCookie("SIGORTA_SESSION", value, "127.0.0.1", "/");
        cookie.IsHttpOnly = true; cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax; view.CoreWebView2.CookieManager.AddOrUpdateCookie(cookie);
    }
    private void Configure(CoreWebView2 core)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (_, e) =>
        {
            if (closing) { e.Cancel = true; return; }
            // AbsolutePath drops the query, so "/logout.php?x=1" also matches; the logout
            // navigation itself is allowed.
            if (Internal(e.Uri) && new Uri(e.Uri).AbsolutePath == "/logout.php") { exitRequested = true; return; }
            if (Internal(e.Uri) && new[] { "/login.php", "/license.php" }.Contains(new Uri(e.Uri).AbsolutePath))
            {
                e.Cancel = true;
                // After a logout, the server's redirect to login closes the app instead of
                // prompting again.
                if (exitRequested) BeginInvoke(new Action(() => { if (!closing && !IsDisposed) Close(); }));
                else if (!reauthenticating)
                {
                    reauthenticating = true;
                    // Deferred with BeginInvoke so the modal dialog opens after this event handler
                    // has returned.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (closing || IsDisposed) return;
                            using var login = new PolicyLoginForm(server);
                            // OK installs the new session and reloads the start page; a cancelled
                            // dialog closes the main window.
                            if (login.ShowDialog(this) == DialogResult.OK) { SetSession(login.SessionId); view.Source = new Uri(server.Origin + "/index.php"); }
                            else Close();
                        }
                        finally { reauthenticating = false; }
                    }));
                }
            }
            else if (e.Uri != "about:blank" && !Internal(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
        };
        // Closes after the logout page finishes loading, in case no login redirect follows.
        core.NavigationCompleted += (_, _) => { if (exitRequested && !closing && !IsDisposed) BeginInvoke(new Action(() => { if (!closing && !IsDisposed) Close(); })); };
        // Internal or blank popups open in an owned form with its own WebView2 on the shared
        // environment; the deferral keeps the request pending across the await, and Handled is set
        // even on failure.
        core.NewWindowRequested += async (_, e) =>
        {
            if (e.Uri != "about:blank" && !Internal(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); return; }
            var defer = e.GetDeferral();
            try
            {
                var popup = new Form { Text = "STS | Belge ve Rapor", Width = 1150, Height = 850, StartPosition = FormStartPosition.CenterParent };
                var child = new WebView2 { Dock = DockStyle.Fill };
                popup.Controls.Add(child);
                popup.FormClosed += (_, _) => child.Dispose();
                popup.Show(this);
                try
                {
                    await child.EnsureCoreWebView2Async(environment);
                    Configure(child.CoreWebView2);
                    e.NewWindow = child.CoreWebView2;
                    e.Handled = true;
                }
                catch (Exception ex) { e.Handled = true; popup.Close(); MessageBox.Show(ex.Message, "Belge açılamadı"); }
            }
            finally { defer?.Dispose(); }
        };
        // Asks the user where to save, starting from the proposed file name; Handled hides the
        // built-in download UI, and cancelling the dialog aborts the download.
        core.DownloadStarting += (_, e) =>
        {
            using var save = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), OverwritePrompt = true, Title = "Dosyayı kaydet" };
            if (save.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = save.FileName; e.Handled = true; }
            else e.Cancel = true;
        };
        // Every permission request from page content is refused.
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
    }
    private void OpenExternal(string url)
    {
        // Only http, https, tel and mailto links go to the shell; any other scheme, such as file,
        // is silently dropped.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && new[] { "https", "http", "tel", "mailto" }.Contains(u.Scheme))
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(ex.Message, "Bağlantı açılamadı"); }
    }
}
