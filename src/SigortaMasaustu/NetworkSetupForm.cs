/*
 * Starts from the given settings and shows their mode, port and server. The user can pick a mode,
 * change the port or load a connection file, and Tamam builds a copy with the chosen mode and
 * port. That copy replaces Settings and closes the dialog with OK only when Validate passes.
 * Loading a file changes Settings' connection fields at once, so after Cancel Settings may still
 * hold a loaded server.
 */
using System.Text.Json;

namespace SigortaMasaustu;

/// <summary>Chooses this PC's network mode: alone, office server, or client of an office server.</summary>
internal sealed class NetworkSetupForm : Form
{
    readonly RadioButton local = new() { Name = "Local", Text = "Yalnızca bu bilgisayar", AutoSize = true };
    readonly RadioButton server = new() { Name = "Server", Text = "Ofis sunucusu (diğer bilgisayarlar bağlanır)", AutoSize = true };
    readonly RadioButton client = new() { Name = "Client", Text = "İstemci (ofis sunucusuna bağlanır)", AutoSize = true };
    /// <summary>
    /// The range is 0 to 65535; 0 can be chosen but Validate rejects it.
    /// </summary>
    readonly NumericUpDown port = new() { Name = "Port", Maximum = 65535 };
    readonly Label connection = new() { AutoSize = true };
    readonly Label message = new() { Name = "Message", AutoSize = true, ForeColor = Color.Firebrick, MaximumSize = new Size(460, 0) };
    /// <summary>
    /// Always replaced through record copies with with, so the settings object given to the
    /// constructor is never changed.
    /// </summary>
    public NetworkSettings Settings { get; private set; }

    public NetworkSetupForm(NetworkSettings settings)
    {
        Settings = settings;
        Text = "STS | Ağ Kurulumu";
        ClientSize = new Size(520, 400);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        Controls.Add(flow);
        local.Checked = settings.Mode == "local";
        server.Checked = settings.Mode == "server";
        client.Checked = settings.Mode == "client";
        port.Value = settings.Port;
        connection.Text = settings.Url is null ? "Bağlantı dosyası seçilmedi." : "Sunucu: " + settings.Url;
        var pick = new Button { Name = "ConnectionFile", Text = "Bağlantı dosyası seç (.stsnet)", AutoSize = true };
        pick.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "STS ofis bağlantısı|*.stsnet" };
            if (dialog.ShowDialog(this) == DialogResult.OK) LoadConnection(dialog.FileName);
        };
        var ok = new Button { Name = "Ok", Text = "Tamam", AutoSize = true };
        ok.Click += (_, _) => Accept();
        // Closes with Cancel straight away, without validation.
        var cancel = new Button { Name = "Cancel", Text = "Vazgeç", AutoSize = true, DialogResult = DialogResult.Cancel };
        flow.Controls.AddRange([local, server, new Label { Text = "Ofis sunucusunun HTTPS portu:", AutoSize = true }, port, client, pick, connection, message, ok, cancel]);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>Takes the office server's address, certificate and fingerprint from its connection file.</summary>
    internal void LoadConnection(string path)
    {
        try
        {
            var file = NetworkSettings.Read(path);
            // Only URL, certificate and fingerprint are taken; the file's Mode and Port are
            // ignored, and Forward uses the port inside Url.
            Settings = Settings with { Url = file.Url, Certificate = file.Certificate, Fingerprint = file.Fingerprint };
            client.Checked = true;
            connection.Text = "Sunucu: " + file.Url;
            message.Text = "";
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { message.Text = "Bağlantı dosyası okunamadı: " + ex.Message; }
    }

    void Accept()
    {
        // With no option checked, Mode becomes "", which Validate rejects as an unknown mode.
        var chosen = Settings with { Mode = local.Checked ? "local" : server.Checked ? "server" : client.Checked ? "client" : "", Port = (int)port.Value };
        try { chosen.Validate(); }
        catch (InvalidOperationException ex) { message.Text = ex.Message; return; }
        Settings = chosen;
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }
}
