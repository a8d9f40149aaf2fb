using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace DraneRa;

/// <summary>RSA.ImportFromPem, which net48 lacks, read through BouncyCastle.</summary>
internal static class RsaPem
{
    extension(RSA rsa)
    {
        /// <summary>Imports an RSA public key; any other PEM throws ArgumentException, as .NET's does.</summary>
        public void ImportFromPem(string pem)
        {
            object? key;
            try { key = new PemReader(new StringReader(pem)).ReadObject(); }
            catch (Exception ex) when (ex is IOException or InvalidCastException) { throw new ArgumentException("PEM okunamadı.", nameof(pem), ex); }
            if (key is not RsaKeyParameters { IsPrivate: false } rsaKey) throw new ArgumentException("PEM bir RSA açık anahtarı değil.", nameof(pem));
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(rsaKey));
        }
    }
}
