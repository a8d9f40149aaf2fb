/*
 * Issues and checks device-bound licenses and wraps secrets with the Windows data protection API.
 * DeviceCode derives a stable code from the machine GUID. Sign serializes a LicensePayload to JSON
 * and pairs the base64 bytes with an RSA signature in a LicenseEnvelope. Validate reverses this:
 * it checks the signature against trusted public keys, then the fields, device and time window,
 * and reports a LicenseResult. WindowsSecret encrypts and decrypts byte arrays through crypt32
 * with a fixed entropy value.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DraneRa;

public record LicensePayload(
    int Version,
    string Product,
    string Id,
    string Device,
    string Customer,
    string Kind,
    DateTimeOffset IssuedAt,
    DateTimeOffset NotBefore,
    DateTimeOffset? ExpiresAt);

public record LicenseEnvelope(string Payload, string Signature);

/// <summary>
/// License is set once the payload has been read, including for an expired license, and stays null
/// on earlier failures.
/// </summary>
public record LicenseResult(bool Valid, string Message, LicensePayload? License = null);

public static class LicenseProtocol
{
    public const string Product = "RALRANOR-POLICE-DESKTOP";
    /// <summary>
    /// Sign and Validate share these camelCase web options, so the signed bytes and the parsed
    /// payload use the same property names.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string DeviceCode()
    {
        // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
        // MachineGuid as a 64-bit one.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = key?.GetValue("MachineGuid")?.ToString() ?? throw new IOException("Windows cihaz kimliği okunamıyor.");
        if (string.IsNullOrWhiteSpace(guid)) throw new IOException("Windows cihaz kimliği boş.");
        // Keeps the first 32 hex characters of the SHA-256, then splits them into four groups of
        // eight after the RALRANOR- prefix.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Product + "|" + guid.Trim().ToUpperInvariant()))).Substring(0, 32);
        // The hash input is the product name, a bar and the trimmed, uppercased GUID, so case or
        // whitespace in the registry value does not change the code; the result is RALRANOR-
        // followed by four groups of eight uppercase hex digits.
        return "RALRANOR-" + string.Join("-", Enumerable.Range(0, 4).Select(i => hash.Substring(i * 8, 8)));
    }

    public static string Sign(LicensePayload license, RSA key)
    {
        // The signature covers these exact UTF-8 bytes, and the envelope carries them
        // base64-encoded, so Validate verifies the bytes as issued rather than a re-serialized
        // copy.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(license, Json);
        return JsonSerializer.Serialize(new LicenseEnvelope(Convert.ToBase64String(bytes), Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))), Json);
    }

    /// <summary>
    /// Convenience overload that trusts a single PEM public key.
    /// </summary>
    public static LicenseResult Validate(string envelope, string publicPem, string device, DateTimeOffset now) =>
        Validate(envelope, [publicPem], device, now);

    public static LicenseResult Validate(string envelope, IReadOnlyList<string> trustedPublicKeys, string device, DateTimeOffset now)
    {
        try
        {
            // DoS sınırı: gerçek lisanslar birkaç KB'tır; sınır dışını pahalı RSA/base64 işlemi yapmadan reddet
            if (envelope.Length > 16384) return new LicenseResult(false, "Lisans dosyası çok büyük.");
            // A JSON null literal deserializes to null and becomes a FormatException, which the
            // catch below turns into the generic failure.
            var wire = JsonSerializer.Deserialize<LicenseEnvelope>(envelope, Json) ?? throw new FormatException();
            if (string.IsNullOrEmpty(wire.Payload)
                || string.IsNullOrEmpty(wire.Signature))
                return new LicenseResult(false, "Lisans dosyası eksik.");
            // Invalid base64 in either field throws FormatException, which the same catch handles.
            var bytes = Convert.FromBase64String(wire.Payload);
            var signature = Convert.FromBase64String(wire.Signature);
            bool signed = false;
            // Keys are tried in list order and the first that verifies ends the loop. A PEM that
            // cannot be imported throws, ending validation with the generic failure. An empty list
            // yields the invalid-signature result.
            foreach (var trustedPublicKey in trustedPublicKeys)
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(trustedPublicKey);
                if (rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) { signed = true; break; }
            }
            if (!signed) return new LicenseResult(false, "Lisans imzası geçersiz.");
            // The payload is parsed only after its signature verifies, so unsigned field values
            // never reach the checks below.
            var lic = JsonSerializer.Deserialize<LicensePayload>(bytes, Json) ?? throw new FormatException();
            // Version must be exactly 1, the product must match, the id must parse as a GUID, and
            // the customer must be non-blank and at most 160 characters.
            if (lic.Version != 1
                || lic.Product != Product
                || !Guid.TryParse(lic.Id, out _)
                || string.IsNullOrWhiteSpace(lic.Customer)
                || lic.Customer.Length > 160) return new LicenseResult(false, "Lisans biçimi geçersiz.");
            // Device codes are compared ordinally, so the caller must pass the code exactly as
            // DeviceCode formats it.
            if (!string.Equals(lic.Device, device, StringComparison.Ordinal)) return new LicenseResult(false, "Bu lisans başka bir cihaza ait.");
            if (!new[] { "trial30", "annual", "perpetual" }.Contains(lic.Kind)) return new LicenseResult(false, "Lisans türü geçersiz.");
            // This reads as (Kind is perpetual) == (has expiry), so it rejects a perpetual license
            // with an expiry and a trial30 or annual license without one. The second test is false
            // when ExpiresAt is null.
            if (lic.Kind == "perpetual" == lic.ExpiresAt.HasValue
                || lic.ExpiresAt <= lic.NotBefore) return new LicenseResult(false, "Lisans süresi geçersiz.");
            // IssuedAt may be up to 5 minutes ahead of now, allowing for small clock differences,
            // but NotBefore must already have passed.
            if (lic.IssuedAt > now.AddMinutes(5) || lic.NotBefore > now) return new LicenseResult(false, "Lisans henüz başlamadı. Sistem tarihini kontrol edin.");
            if (lic.ExpiresAt is { } expires && expires <= now) return new LicenseResult(false, "Lisans süresi doldu.", lic);
            // Remaining days round up: an expiry 36 hours away gives 1.5, shown as 2. The non-null
            // access is reached only for trial30 and annual, which the check above requires to
            // have an expiry.
            return new LicenseResult(true, lic.Kind == "perpetual" ? "Aktif • Süresiz" : $"Aktif • {Math.Ceiling((lic.ExpiresAt!.Value - now).TotalDays).ToString(System.Globalization.CultureInfo.InvariantCulture)} gün", lic);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException) { return new LicenseResult(false, "Lisans dosyası doğrulanamadı."); }
    }
}

/// <summary>Protects data with the Windows data protection API.</summary>
public static class WindowsSecret
{
    /// <summary>
    /// Matches the native DATA_BLOB layout, a byte count followed by a pointer, so it can be passed
    /// by reference to crypt32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public nint Data;
    }
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
    /// <summary>
    /// Frees the output buffer that crypt32 allocates for the result.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);

    public static byte[] Protect(byte[] bytes) => Transform(bytes, true);
    /// <summary>
    /// Flag 4 requests machine scope, so other accounts on the same machine can decrypt; Protect
    /// uses the default per-user scope.
    /// </summary>
    public static byte[] ProtectMachine(byte[] bytes) => Transform(bytes, true, 4);
    public static byte[] Unprotect(byte[] bytes) => Transform(bytes, false);
    private static byte[] Transform(byte[] bytes, bool protect, int scope = 0)
    {
        // Protect and Unprotect both pass this fixed value as extra entropy, and a blob decrypts
        // only when the same entropy is supplied.
        var purpose = Encoding.UTF8.GetBytes("RALRANOR-POLICE-ISSUER-V1");
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        var entropy = new Blob { Size = purpose.Length, Data = Marshal.AllocHGlobal(purpose.Length) };
        var output = new Blob();
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            Marshal.Copy(purpose, 0, entropy.Data, purpose.Length);
            // Flag 1 forbids any UI prompt; the scope bit is added only when protecting.
            if (!(protect ? CryptProtectData(ref input, "RALRANOR", ref entropy, 0, 0, 1 | scope, out output)
                          : CryptUnprotectData(ref input, 0, ref entropy, 0, 0, 1, out output)))
                throw new CryptographicException("Windows anahtar koruması açılamadı. Anahtar bu Windows kullanıcısına bağlıdır.");
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The unmanaged copy of the input is zeroed before it is freed because it may hold
            // plaintext. output.Data stays zero when the call fails, so LocalFree receives only a
            // real buffer.
            for (var i = 0; i < input.Size; i++) Marshal.WriteByte(input.Data, i, 0);
            Marshal.FreeHGlobal(input.Data);
            Marshal.FreeHGlobal(entropy.Data);
            if (output.Data != 0) LocalFree(output.Data);
        }
    }
}
