using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zipport.Services;

/// <summary>
/// The non-store product is sold through a web shop. A purchase produces a signed key that the app
/// verifies OFFLINE against a public key embedded here — no server, nothing to forge without the
/// private key. The key is bound to this product, never expires, and is not bound to a device.
/// </summary>
public static class WebLicense
{
    public const string Product = "zipport";
    public const string BuyUrl  = "https://shop.example/windows/zip-rar-extractor/";

    // ECDSA P-256 public key (SubjectPublicKeyInfo, DER, base64).
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUZMVltTKs0PibxuQNuAgqy/hzU7BTxFIsiokBnbZhdwK/zUbFD795C13xCu64c7oy5k/Mi1lGsutz/Vt95iiTA==";

    private const string PrefKey = "bp_license_key";

    public static string SavedKey => Preferences.Default.Get(PrefKey, "");
    public static bool HasValidKey => IsValid(SavedKey);

    /// <summary>
    /// All whitespace is removed, so keys pasted with spaces or line breaks still parse.
    /// </summary>
    private static string Clean(string key) => new((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static bool IsValid(string key)
    {
        try
        {
            var k = Clean(key);
            // The expected shape is "BPL1-" + base64url payload + "." + base64url signature.
            if (!k.StartsWith("BPL1-", StringComparison.Ordinal)) return false;
            var parts = k[5..].Split('.');
            if (parts.Length != 2) return false;

            var payload = B64(parts[0]);
            var sig = B64(parts[1]);
            // 64 bytes is a P-256 signature as r‖s, 32 bytes each, the format VerifyData takes by
            // default.
            if (sig.Length != 64) return false;

            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // The signature is checked before the JSON is read, so unsigned payloads are never
            // parsed.
            if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256)) return false;

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // "p" must equal Product and "k" must be "pro". Other fields are ignored, and
            // non-string values throw, which yields false.
            return root.TryGetProperty("p", out var p) && p.GetString() == Product
                && root.TryGetProperty("k", out var kind) && kind.GetString() == "pro";
        }
        catch { return false; }
    }

    public static bool Activate(string key)
    {
        var k = Clean(key);
        if (!IsValid(k)) return false;
        // The cleaned form is stored, so HasValidKey later rechecks exactly what passed here.
        Preferences.Default.Set(PrefKey, k);
        return true;
    }

    private static byte[] B64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4, e.g. length 22 gets two "=". A length of 4n+1 gets three and
        // still fails to decode, which IsValid turns into false.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
