using System;
using System.Security.Cryptography;
using System.Text;

namespace TallyBarcodeBridge.SaathiClient.Crypto;

/// <summary>Device-credential helpers — the phone generates its own random device token and sends
/// only its hash to the licence server when redeeming a pair code.</summary>
public static class TokenGen
{
    /// <summary>A cryptographically random, URL-safe base64 token.</summary>
    public static string RandomBase64Url(int bytes)
    {
        var b = RandomNumberGenerator.GetBytes(bytes);
        // Swapping + and / and dropping padding makes the token URL-safe, e.g. 32 bytes give 43
        // characters.
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>Lower-case hex SHA-256 of the UTF-8 bytes.</summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>A random per-device id, used as the <c>phoneId</c> when redeeming a pair code.</summary>
    public static string NewPhoneId() => "phone-" + RandomBase64Url(8).ToLowerInvariant();
}
