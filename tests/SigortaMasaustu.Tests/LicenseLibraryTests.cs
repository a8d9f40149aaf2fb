/*
 * Tests the licence library with two throwaway RSA keys: Issuer signs licences and supplies the
 * public PEM the validator checks against, and licences signed by Stranger must be refused.
 * Payload builds a licence issued one day before the fixed Now, and Validate signs it and checks
 * it against the fixed Now and Device, so results do not depend on the real clock or machine. The
 * file also checks the WindowsSecret round trip and the device-code format. MachineIdTests edits
 * the registry, so it joins the Sequential collection.
 */
using System.Security.Cryptography;
using DraneRa;
using Microsoft.Win32;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SigortaMasaustu.Tests;

public class LicenseLibraryTests
{
    /// <summary>
    /// DesktopTests also uses Issuer to sign licences that the program must reject.
    /// </summary>
    internal static readonly RSA Issuer = RSA.Create(2048), Stranger = RSA.Create(2048);
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    const string Device = "RALRANOR-00000000-11111111-22222222-33333333";

    internal static string PublicPem(RSA key)
    {
        var text = new StringWriter();
        // BouncyCastle writes the public key as PEM from the .NET RSA parameters; false exports
        // them without the private part.
        new PemWriter(text).WriteObject(DotNetUtilities.GetRsaPublicKey(key.ExportParameters(false)));
        return text.ToString();
    }

    /// <summary>
    /// Issued and notBefore default to one day before Now, so a payload is already active. Expires
    /// stays null unless it is given.
    /// </summary>
    internal static LicensePayload Payload(string device, string kind = "perpetual", DateTimeOffset? expires = null, DateTimeOffset? notBefore = null, string product = LicenseProtocol.Product) =>
        new(1, product, Guid.NewGuid().ToString(), device, "Test Sigorta", kind, Now.AddDays(-1), notBefore ?? Now.AddDays(-1), expires);

    static LicenseResult Validate(LicensePayload payload, RSA? signer = null) =>
        LicenseProtocol.Validate(LicenseProtocol.Sign(payload, signer ?? Issuer), PublicPem(Issuer), Device, Now);

    [Fact]
    public void SignedLicencesValidate()
    {
        var perpetual = Validate(Payload(Device));
        Assert.True(perpetual.Valid);
        Assert.Equal("Aktif • Süresiz", perpetual.Message);
        // An expiry 1.2 days after Now is shown as 2 days, so partial days are rounded up.
        var annual = Validate(Payload(Device, "annual", Now.AddDays(1.2)));
        Assert.True(annual.Valid);
        Assert.Equal("Aktif • 2 gün", annual.Message);
    }

    [Fact]
    public void ValidateRefusesEachBrokenRule()
    {
        // Expired half a day ago, so it is invalid, yet the result still carries the parsed
        // licence.
        var expired = Validate(Payload(Device, "annual", Now.AddDays(-0.5), Now.AddDays(-30)));
        Assert.Equal(("Lisans süresi doldu.", false), (expired.Message, expired.Valid));
        Assert.NotNull(expired.License);
        Assert.Equal("Lisans imzası geçersiz.", Validate(Payload(Device), Stranger).Message);
        Assert.Equal("Bu lisans başka bir cihaza ait.", Validate(Payload(Device.Replace('0', '9'))).Message);
        Assert.Equal("Lisans biçimi geçersiz.", Validate(Payload(Device, product: "BASKA-URUN")).Message);
        Assert.Equal("Lisans türü geçersiz.", Validate(Payload(Device, "lifetime")).Message);
        // A perpetual licence that has an expiry date is refused.
        Assert.Equal("Lisans süresi geçersiz.", Validate(Payload(Device, "perpetual", Now.AddDays(30))).Message);
        Assert.StartsWith("Lisans henüz başlamadı.", Validate(Payload(Device, notBefore: Now.AddHours(1))).Message);
        var pem = PublicPem(Issuer);
        // 16385 characters is one over the 16 KiB limit, and the size is refused with its own
        // message.
        Assert.Equal("Lisans dosyası çok büyük.", LicenseProtocol.Validate(new string(' ', 16385), pem, Device, Now).Message);
        Assert.Equal("Lisans dosyası doğrulanamadı.", LicenseProtocol.Validate("lisans değil", pem, Device, Now).Message);
    }

    [Fact]
    public void WindowsSecretRoundTripsAndRefusesForeignBytes()
    {
        // Output from both Protect and ProtectMachine must unprotect back to the input. Raw bytes
        // that were never protected must throw.
        var secret = "gizli|123"u8.ToArray();
        Assert.Equal(secret, WindowsSecret.Unprotect(WindowsSecret.Protect(secret)));
        Assert.Equal(secret, WindowsSecret.Unprotect(WindowsSecret.ProtectMachine(secret)));
        Assert.Throws<CryptographicException>(() => WindowsSecret.Unprotect(secret));
    }

    [Fact]
    public void DeviceCodeHasFourGroupsOfEightHex() =>
        Assert.Matches("^RALRANOR-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}-[0-9A-F]{8}$", LicenseProtocol.DeviceCode());
}

[CollectionDefinition("Sequential", DisableParallelization = true)]
public class SequentialCollection;

[Collection("Sequential")]
public class MachineIdTests
{
    [Fact]
    public void DeviceCodeIgnoresCaseAndSpacesOfTheMachineId()
    {
        // Opens the key writable, which needs rights to change HKLM. The original value is
        // restored in finally even if an assertion fails.
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", true)!;
        var original = (string)key.GetValue("MachineGuid")!;
        var code = LicenseProtocol.DeviceCode();
        try
        {
            // Surrounding spaces with upper case, and then lower case, must each give the same
            // code as the original value.
            key.SetValue("MachineGuid", "  " + original.ToUpperInvariant() + " ");
            Assert.Equal(code, LicenseProtocol.DeviceCode());
            key.SetValue("MachineGuid", original.ToLowerInvariant());
            Assert.Equal(code, LicenseProtocol.DeviceCode());
        }
        finally { key.SetValue("MachineGuid", original); }
    }
}
