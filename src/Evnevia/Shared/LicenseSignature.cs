using System;
using System.Security.Cryptography;
using System.Text;

namespace Evnevia.Shared;

// Offline license verification: the key holds the signature, the embedded public key only
// verifies.
//
// Key shape: <PRODUCT>-<BATCH:4>-<SUFFIX:4>-<SIG...>. The signed message is
// "EVNEVIA-LICENSE-V2|" + product + "-" + batch + "-" + suffix, signed with ECDSA / P-256 /
// SHA-256; the 64-byte r||s signature is Crockford base32 - 103 chars across the
// remaining dash groups.
//
// Do not rotate the public key or change the encoding, or shipped keys stop verifying.
internal static class LicenseSignature
{
    internal const string ProductionPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEyoCNSM1bR15DSeogMUJrJoRQ6JihryJ5zs7jaEdvvNGe6T9+SVtJlKHzhpp5ji7dhcsmt2MN10sfQVrfpCF6FQ==";

    internal const string MessagePrefix = "EVNEVIA-LICENSE-V2|";
    private const int SignatureBytes = 64;                 // P-1363: r || s, 32 bytes each
    /// <summary>
    /// 64 bytes are 512 bits, and 512 / 5 = 102.4, so 103 chars. That carries 515 bits, leaving 3
    /// pad bits.
    /// </summary>
    private const int SignatureChars = 103;                // ceil(64 * 8 / 5), no padding
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // no I L O U

    // A signature-carrying key has at least four dash-separated parts and a
    // 103-char signature after the third dash.
    internal static bool LooksSigned(string normalizedKey)
        => normalizedKey.Split('-').Length >= 4
           && Concat(normalizedKey.Split('-'), 3).Length == SignatureChars;

    // True when the signature is genuine. The structural checks (prefix, shape) run first so
    // a malformed key costs nothing; any failure returns false.
    internal static bool Verify(string normalizedKey, string ownPrefix, string publicKeySpki = ProductionPublicKey)
    {
        try
        {
            // The signature may be split by further dashes for readability. Concat rejoins
            // everything from part 3.
            var parts = normalizedKey.Split('-');
            if (parts.Length < 4)
            {
                return false;
            }
            string prefix = parts[0];
            // ALL keys unlock any app. The prefix is also inside the signed message, so relabeling
            // a key breaks its signature.
            if (prefix != ownPrefix && prefix != "ALL")
            {
                return false; // cheap structural check before any crypto
            }
            // Batch and suffix must be exactly four uppercase ASCII letters or digits, so callers
            // must uppercase first.
            if (parts[1].Length != 4 || parts[2].Length != 4 || !IsAlnum(parts[1]) || !IsAlnum(parts[2]))
            {
                return false;
            }
            byte[] signature = Base32Decode(Concat(parts, 3));
            if (signature is null || signature.Length != SignatureBytes)
            {
                return false;
            }
            // The message is rebuilt from the parts as given, e.g. product ALL, batch AB12, suffix
            // CD34 gives "EVNEVIA-LICENSE-V2|ALL-AB12-CD34".
            byte[] message = Encoding.ASCII.GetBytes($"{MessagePrefix}{prefix}-{parts[1]}-{parts[2]}");
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpki), out _);
            // P1363 means raw 32-byte r followed by 32-byte s, not DER.
            return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256,
                                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            // A malformed public key, bad base64 or any crypto error counts as not verified.
            return false;
        }
    }

    private static string Concat(string[] parts, int from)
    {
        var sb = new StringBuilder();
        for (int i = from; i < parts.Length; i++) sb.Append(parts[i]);
        return sb.ToString();
    }

    private static bool IsAlnum(string s)
    {
        foreach (char c in s)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')))
            {
                return false;
            }
        }
        return true;
    }

    // Crockford base32 decode: the signature bytes come from the top bits first
    // (MSB-aligned 103*5 = 515 bits), so the trailing pad bits must be zero. Applies the
    // Crockford confusables (I/L -> 1, O -> 0); returns null on any invalid character or
    // bad length.
    internal static byte[] Base32Decode(string s)
    {
        if (s.Length != SignatureChars)
        {
            return null;
        }
        var bytes = new byte[SignatureBytes];
        int bits = 0, nbits = 0, n = 0;
        foreach (char rawCh in s)
        {
            // U has no mapping and lowercase is not in the alphabet, so both make the key invalid.
            char ch = rawCh switch { 'I' => '1', 'L' => '1', 'O' => '0', _ => rawCh };
            int idx = Alphabet.IndexOf(ch);
            if (idx < 0)
            {
                return null;
            }
            bits = (bits << 5) | idx;
            nbits += 5;
            if (nbits >= 8)
            {
                nbits -= 8;
                if (n >= bytes.Length)
                {
                    return null;
                }
                // The top eight pending bits form the next byte. The mask then keeps only the
                // leftover low bits.
                bytes[n++] = (byte)(bits >> nbits);
                bits &= (1 << nbits) - 1;
            }
        }
        // The 3 leftover bits must be zero, so each signature has one spelling apart from the
        // confusables.
        return n == SignatureBytes && bits == 0 ? bytes : null;
    }
}
