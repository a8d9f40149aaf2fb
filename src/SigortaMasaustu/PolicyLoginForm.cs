/*
 * Shows the offline licence status and this device's code, installs licence files, and logs in
 * through the local server's login.php. LogIn requires both fields and a valid licence check, then
 * PostLogin sends the form to server.Origin with the STS_DESKTOP key cookie that Answer demands on
 * loopback requests. On success SessionId holds the PHP session id and the dialog closes with OK.
 * The user name is saved in the login preferences and filled in next time.
 */
using System.Net.Http;

namespace SigortaMasaustu;

/// <summary>The native login and licence dialog, shown at start and whenever a page sends the window to login.php.</summary>
internal sealed class PolicyLoginForm : Form
{
    readonly LocalServer server;
    readonly ILicenseService license;
    readonly LoginPreferences preferences;
    readonly Label status = new() { Name = "LicenseStatus", AutoSize = true };
    readonly TextBox userName = new() { Name = "UserName", Width = 380 };
    readonly TextBox password = new() { Name = "Password", Width = 380, UseSystemPasswordChar = true };
    readonly Label message = new() { Name = "Message", AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(380, 0) };
    public string SessionId { get; private set; } = "";

    public PolicyLoginForm(LocalServer server)
    {
        this.server = server;
        // The licence and the login preferences both take the server's data folder.
        license = new OfflineLicense(server.Data);
        preferences = new LoginPreferences(server.Data);
        Text = "STS | Poliçe Takip Sistemi Giriş";
        ClientSize = new Size(440, 440);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(flow);
        status.Text = "Lisans: " + license.Status();
        userName.Text = preferences.Get("username");
        var install = new Button { Name = "InstallLicense", Text = "Lisans dosyası yükle (.stslic)", AutoSize = true };
        install.Click += (_, _) => InstallLicense();
        var login = new Button { Name = "Login", Text = "Giriş yap", AutoSize = true };
        login.Click += async (_, _) => await LogIn();
        flow.Controls.AddRange([status, new Label { Text = "Bu cihazın kodu (lisans için iletin):", AutoSize = true },
            new TextBox { Name = "Device", Text = license.Device, ReadOnly = true, Width = 380 }, install,
            new Label { Text = "Kullanıcı adı", AutoSize = true }, userName, new Label { Text = "Şifre", AutoSize = true }, password, login, message]);
        AcceptButton = login;
    }

    void InstallLicense()
    {
        using var dialog = new OpenFileDialog { Filter = "STS lisansı|*.stslic", Title = "Lisans dosyası" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { license.Install(dialog.FileName); message.Text = ""; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { message.Text = ex.Message; }
        // The status is refreshed whether the install worked or not.
        status.Text = "Lisans: " + license.Status();
    }

    async Task LogIn()
    {
        // The user name is checked trimmed and the password as typed, so a password of spaces is
        // accepted.
        if (userName.Text.Trim() == "" || password.Text == "") { message.Text = "Kullanıcı adı ve şifre girin."; return; }
        var check = license.Check();
        // The licence is checked again on every attempt, so one installed after the form opened
        // counts.
        if (!check.Valid) { message.Text = check.Message; return; }
        message.Text = "";
        try
        {
            if (await PostLogin(userName.Text.Trim(), password.Text)) DialogResult = DialogResult.OK;
            else message.Text = "Kullanıcı adı veya şifre hatalı.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { message.Text = "Sunucuya ulaşılamadı: " + ex.Message; }
    }

    /// <summary>
    /// POSTs the user name and password to login.php without following its redirect. Success is a
    /// SIGORTA_SESSION cookie with a redirect away from login.php: SessionId takes the cookie and
    /// the user name is remembered.
    /// </summary>
    internal async Task<bool> PostLogin(string user, string pass)
    {
        // No automatic redirects and no cookie store, so the login redirect and its Set-Cookie can
        // be read directly and the key cookie is added by hand.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        using var request = new HttpRequestMessage(HttpMethod.Post, server.Origin + "/login.php")
        {
            Content = new FormUrlEncodedContent([new("username", user), new("password", pass)])
        };
        request.Headers.Add("Cookie", "STS_DESKTOP=" + server.Key);
        // No Expect: 100-continue, so the body follows the headers at once; LocalServer reads one
        // request and sends no interim answer.
        request.Headers.ExpectContinue = false;
        using var response = await client.SendAsync(request);
        // The last SIGORTA_SESSION cookie with a value other than "" or "deleted" wins:
        // "SIGORTA_SESSION=deleted" followed by "SIGORTA_SESSION=abc; path=/" gives "abc".
        var session = response.Headers.TryGetValues("Set-Cookie", out var cookies)
            ? cookies.Select(cookie => cookie.Split(';')[0].Split(['='], 2)).LastOrDefault(pair => pair.Length == 2 && pair[0] == "SIGORTA_SESSION" && pair[1] is not ("" or "deleted"))?[1]
            : null;
        // Success needs a 3xx status, a session and a Location not pointing at login.php; a
        // missing Location makes the comparison null != false, which also fails. A 302 to
        // index.php with a session succeeds; a 200 with the form again fails.
        if ((int)response.StatusCode is < 300 or >= 400 || session is null || response.Headers.Location?.ToString().Contains("login.php") != false) return false;
        SessionId = session;
        preferences.Set("username", user);
        return true;
    }
}
