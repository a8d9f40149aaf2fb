/*
 * Checks an offline license file in the data directory against this device's code and the public
 * keys embedded in the assembly, and refuses to run if the system clock has been turned back.
 * Check validates license.stslic through LicenseProtocol, then compares the current time with a
 * machine-protected record in license-clock.bin that holds the license id and the last UTC ticks
 * seen. Check rewrites that record when it needs updating. Install validates a candidate file,
 * writes it in with WriteAtomic, then calls Check so the clock record is created. The sync lock
 * keeps Check and the license write from running at the same time.
 */
using DraneRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SigortaMasaustu;

sealed class OfflineLicense(string data) : ILicenseService
{
    public string Device { get; } = LicenseProtocol.DeviceCode();
    private readonly object sync = new();
    /// <summary>
    /// Both keys are read from manifest resources when the object is built, so a missing resource
    /// makes the constructor throw instead of Check.
    /// </summary>
    private readonly IReadOnlyList<string> trustedPublicKeys = new[] { "STS.LicensePublicKey", "STS.PortableLicensePublicKey" }
        .Select(name =>
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException("Kurulumda lisans açık anahtarı eksik.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        })
        .ToList()
        .AsReadOnly();

    public LicenseResult Check()
    {
        lock (sync)
        {
            // Only IO, cryptographic and access errors become a failed result here; any other
            // exception still propagates to the caller.
            try
            {
                var path = Path.Combine(data, "license.stslic");
                if (!File.Exists(path)) return new(false, "Lisans gerekli", null);
                // The 16 KiB cap is checked before the file is read, so an oversized file is never
                // loaded into memory.
                if (new FileInfo(path).Length > 16 * 1024) return new(false, "Lisans dosyası çok büyük.", null);
                var now = DateTimeOffset.UtcNow;
                var result = LicenseProtocol.Validate(File.ReadAllText(path), trustedPublicKeys, Device, now);
                if (!result.Valid) return result;
                var clock = Path.Combine(data, "license-clock.bin");
                if (File.Exists(clock))
                {
                    // The record is stored as "id|ticks", so splitting it must give exactly two
                    // parts.
                    var trusted = Encoding.UTF8.GetString(WindowsSecret.Unprotect(File.ReadAllBytes(clock))).Split('|');
                    if (trusted.Length != 2 || !long.TryParse(trusted[1], out var lastUtc)) return new(false, "Lisans saat kaydı doğrulanamadı.", null);
                    // There is a five-minute tolerance. If the last record is 10:00, a time of
                    // 9:54 is rejected and 9:56 is accepted. The check applies only while the
                    // license id is unchanged.
                    if (trusted[0] == result.License!.Id && now.UtcTicks < lastUtc - TimeSpan.FromMinutes(5).Ticks) return new(false, "Sistem saati geri alınmış. Tarih ve saati düzeltin.", null);
                    // If the time is less than one minute past the record, Check returns without
                    // writing. The record therefore moves forward at most about once a minute. A
                    // different license id always falls through and gets a new record.
                    if (trusted[0] == result.License.Id && now.UtcTicks < lastUtc + TimeSpan.FromMinutes(1).Ticks) return result;
                }
                WriteAtomic(clock, WindowsSecret.ProtectMachine(Encoding.UTF8.GetBytes($"{result.License!.Id}|{now.UtcTicks}")));
                return result;
            }
            catch (Exception exception) when (exception is IOException || exception is System.Security.Cryptography.CryptographicException || exception is UnauthorizedAccessException) { return new(false, "Lisans okunamadı: " + exception.Message, null); }
        }
    }
    public string Status() => Check().Message;
    public void Install(string path)
    {
        if (new FileInfo(path).Length > 16 * 1024) throw new IOException("Lisans dosyası çok büyük.");
        var text = File.ReadAllText(path);
        var result = LicenseProtocol.Validate(text, trustedPublicKeys, Device, DateTimeOffset.UtcNow);
        if (!result.Valid) throw new InvalidOperationException(result.Message);
        lock (sync) WriteAtomic(Path.Combine(data, "license.stslic"), Encoding.UTF8.GetBytes(text));
        // This Check writes the first clock record for the new license. If it fails, the new file
        // has already been written and stays in place.
        var installed = Check();
        if (!installed.Valid) throw new InvalidOperationException(installed.Message);
    }
    private static void WriteAtomic(string path, byte[] data)
    {
        // The unique temp file sits beside the target, so an overwriting Move replaces the target
        // in one step. The finally block deletes the temp file only when the write or the move has
        // failed.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
