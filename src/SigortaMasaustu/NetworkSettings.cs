/*
 * Holds the network mode, HTTPS port, office server URL, and the server certificate in Base64 with
 * its fingerprint, stored as indented JSON with web-style camelCase names. Read and Save convert
 * the file, Validate checks it before use, and ApplyInstallMode rewrites only the mode.
 */
using System.Text.Json;

namespace SigortaMasaustu;

/// <summary>data/network.json and the office server's connection file (.stsnet) share this format.</summary>
internal sealed record NetworkSettings
{
    /// <summary>
    /// The only accepted modes, compared with case; both Validate and ApplyInstallMode check
    /// against this list.
    /// </summary>
    internal static readonly string[] Modes = ["local", "server", "client"];
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public string Mode { get; set; } = "local";
    public int Port { get; set; } = 8443;
    public string? Url { get; set; }
    public string? Certificate { get; set; }
    public string? Fingerprint { get; set; }

    /// <summary>
    /// A file containing just null throws; properties missing from the JSON keep their defaults,
    /// local and 8443.
    /// </summary>
    public static NetworkSettings Read(string path) => JsonSerializer.Deserialize<NetworkSettings>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Ağ ayar dosyası boş: " + path);
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public void Validate()
    {
        if (!Modes.Contains(Mode)) throw new InvalidOperationException($"Bilinmeyen çalışma modu: {Mode}");
        if (Port is < 1 or > 65535) throw new InvalidOperationException("Port 1 ile 65535 arasında olmalıdır.");
        // Client mode needs an absolute https Url and a non-blank Fingerprint; Certificate is not
        // checked.
        if (Mode == "client" && !(Uri.TryCreate(Url, UriKind.Absolute, out var url) && url.Scheme == "https")) throw new InvalidOperationException("İstemci modu için https ile başlayan sunucu adresi gerekir. Sunucudan alınan bağlantı dosyasını seçin.");
        if (Mode == "client" && string.IsNullOrWhiteSpace(Fingerprint)) throw new InvalidOperationException("İstemci modu için sunucu sertifikasının parmak izi gerekir. Sunucudan alınan bağlantı dosyasını seçin.");
    }

    /// <summary>The installer's call: sets the mode in network.json and keeps every other setting.</summary>
    public static void ApplyInstallMode(string path, string mode)
    {
        if (!Modes.Contains(mode)) throw new ArgumentException($"Bilinmeyen çalışma modu: {mode}", nameof(mode));
        // A missing file starts from the defaults, so only the mode differs from them.
        var settings = File.Exists(path) ? Read(path) : new NetworkSettings();
        settings.Mode = mode;
        settings.Save(path);
    }
}
