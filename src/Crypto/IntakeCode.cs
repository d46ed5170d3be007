using System.Security.Cryptography;
using System.Text;

namespace AutoIntake.Crypto;

/// <summary>
/// The 25-character intake key and its config envelope.
/// </summary>
public static class IntakeCode
{
    /// <summary>
    /// The alphabet has no I, L or O, so Normalize folds those letters onto 1 and 0.
    /// </summary>
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int Length = 25;
    static readonly byte[] Magic = "AIC1"u8.ToArray();
    const int Iterations = 600_000;

    /// <summary>
    /// Canonicalize a typed key: strip dashes/whitespace, uppercase, fold
    /// I/L→1 and O→0. Null if anything still isn't in the alphabet or the
    /// length is wrong.
    /// </summary>
    public static string? Normalize(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var sb = new StringBuilder(Length);
        foreach (var ch0 in input.ToUpperInvariant())
        {
            if (!char.IsLetterOrDigit(ch0)) continue; // drop dashes/spaces
            // Folding runs after uppercasing, so lowercase i, l and o fold too.
            var ch = ch0 switch { 'I' or 'L' => '1', 'O' => '0', _ => ch0 };
            if (!Alphabet.Contains(ch)) return null;
            sb.Append(ch);
        }
        return sb.Length == Length ? sb.ToString() : null;
    }

    /// <summary>Group for display/copy as XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.</summary>
    public static string Format(string normalized) =>
        string.Join('-', Enumerable.Range(0, 5).Select(i => normalized.Substring(i * 5, 5)));

    /// <summary>The server-side case ID this key maps to.</summary>
    public static string ConfigId(string normalized)
    {
        var hex = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.ASCII.GetBytes("autointake/id/v1/" + normalized)));
        // Keeps the first 40 of the 64 hex digits, which is 20 hash bytes.
        return hex[..40];
    }

    /// <summary>Decrypt a config envelope with this key. Throws on bad key.</summary>
    public static byte[] Decrypt(string normalized, ReadOnlySpan<byte> blob)
    {
        // The minimum is 48 bytes: magic, salt, nonce and tag with empty ciphertext.
        if (blob.Length < Magic.Length + 16 + 12 + 16 || !blob[..Magic.Length].SequenceEqual(Magic))
            throw new CryptographicException("not an AutoIntake config");
        var salt = blob.Slice(Magic.Length, 16);
        var nonce = blob.Slice(20, 12);
        // Layout is magic 4, salt 16, nonce 12, ciphertext, tag 16; for example, a 100-byte blob
        // holds 52 ciphertext bytes.
        var enc = blob[32..];
        var ct = enc[..^16];
        var tag = enc[^16..];

        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.ASCII.GetBytes(normalized), salt, Iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            // The tag covers the magic plus the 40-character ID, so the encrypting side must use
            // the same bytes.
            var aad = Magic.Concat(Encoding.ASCII.GetBytes(ConfigId(normalized))).ToArray();
            var pt = new byte[ct.Length];
            using var aes = new AesGcm(key, 16);
            // A wrong key or an altered blob throws here.
            aes.Decrypt(nonce, ct, tag, pt, aad);
            return pt;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
