/*
 * Tests cover licence keys end to end: signature checks, the base32 form of the signature, the
 * shape check, reading and writing licence files, and activation and pro status against the
 * shipped catalogue. Keys are signed here with a fresh P-256 key pair, so a genuine key verifies
 * only against the public key passed with it, and the check without a passed key refuses it. Each
 * test gets its own temporary folder as XDG_CONFIG_HOME, so the default licence path lands inside
 * it; Dispose clears the variable again.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using EllaNix.Core;
using Evnevia.Shared;

namespace EllaNix.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Crockford's 32 symbols in value order, leaving out I, L, O and U; a character's index is its
    /// 5-bit value.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    // Roaming AppData on Linux is XDG_CONFIG_HOME, so the licence files land in a folder of the test's.
    public LicenseTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);

    /// <summary>Crockford base32 of the 64-byte signature, its 3 pad bits zero.</summary>
    private static string Base32(byte[] signature)
    {
        // 64 bytes give 512 bits; shifting left by 3 makes 515 bits, exactly 103 characters of 5
        // bits, with the pad in the low bits of the last one. The loop fills from the right,
        // taking the low 5 bits at each step.
        var bits = new BigInteger(signature, isUnsigned: true, isBigEndian: true) << 3;
        var chars = new char[103];
        for (int i = chars.Length - 1; i >= 0; i--, bits >>= 5) chars[i] = Alphabet[(int)(bits & 31)];
        return new string(chars);
    }

    /// <summary>A key signed with a key pair made here, and its public key.</summary>
    private static (string Key, string PublicKey) MadeKey(string product)
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signed text is the shared prefix, the product and both middle groups, so changing
        // any of them breaks the signature; P1363 format gives a fixed 64-byte value.
        var signature = ecdsa.SignData(Encoding.ASCII.GetBytes($"{LicenseSignature.MessagePrefix}{product}-AB12-CD34"),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var sig = Base32(signature);
        // The 103 characters are split after 50 into the last two groups, and the public key is
        // returned as base64 SubjectPublicKeyInfo.
        return ($"{product}-AB12-CD34-{sig[..50]}-{sig[50..]}", Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Right shape, and the final 0 keeps the pad bits zero so it decodes, but it is not a
    /// signature; only the signature check can refuse it.
    /// </summary>
    private static string MadeUpKey(string product) => $"{product}-AB12-CD34-" + new string('A', 102) + "0";

    [Fact]
    public void Verify_AcceptsOnlyAGenuineKeyForItsProduct()
    {
        var (key, publicKey) = MadeKey("LUMEN");
        Assert.True(LicenseSignature.Verify(key, "LUMEN", publicKey));
        // The key fails for another product, with its product renamed, and with its middle groups
        // lowercased, since all of these are signed text.
        Assert.False(LicenseSignature.Verify(key, "STRIH", publicKey));
        Assert.False(LicenseSignature.Verify("STRIH" + key[5..], "STRIH", publicKey));
        Assert.False(LicenseSignature.Verify(key.Replace("AB12", "ab12"), "LUMEN", publicKey));
        Assert.False(LicenseSignature.Verify(key, "LUMEN"));

        var (all, allPublic) = MadeKey("ALL");
        // A key made for ALL unlocks any product.
        Assert.True(LicenseSignature.Verify(all, "STRIH", allPublic));
        Assert.False(LicenseSignature.Verify(MadeUpKey("ALL"), "STRIH"));
    }

    [Fact]
    public void Base32Decode_MapsConfusables_AndRefusesPadBitsAndOtherCharacters()
    {
        var bytes = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        var text = Base32(bytes);
        Assert.Equal(bytes, LicenseSignature.Base32Decode(text));
        Assert.Equal(bytes, LicenseSignature.Base32Decode(text.Replace('0', 'O').Replace('1', 'I')));
        Assert.Equal(bytes, LicenseSignature.Base32Decode(text.Replace('1', 'L')));

        // The last character carries the 3 pad bits; the next one sets the lowest.
        Assert.Null(LicenseSignature.Base32Decode(text[..^1] + Alphabet[Alphabet.IndexOf(text[^1]) + 1]));
        // U is not in the alphabet.
        Assert.Null(LicenseSignature.Base32Decode(text[..^1] + "U"));
        Assert.Null(LicenseSignature.Base32Decode(text.ToLowerInvariant()));
        // 102 characters are too few.
        Assert.Null(LicenseSignature.Base32Decode(text[..^1]));
    }

    [Fact]
    public void LooksSigned_WantsFourPartsAndA103CharSignature()
    {
        Assert.True(LicenseSignature.LooksSigned(MadeKey("LUMEN").Key));
        // A signature one character short fails, and so does a key with only three groups.
        Assert.False(LicenseSignature.LooksSigned("LUMEN-AB12-CD34-" + new string('A', 102)));
        Assert.False(LicenseSignature.LooksSigned("LUMEN-AB12-" + new string('A', 103)));
    }

    [Fact]
    public void SharedLicenseRead_TrimsAndRefusesEmptyOrOversizedFiles()
    {
        var path = Path.Combine(_dir, "license.dat");
        // Surrounding spaces and the CR LF are trimmed.
        File.WriteAllText(path, "  LUMEN-KEY \r\n");
        Assert.Equal("LUMEN-KEY", SharedLicense.Read(path));
        File.WriteAllText(path, " \n ");
        Assert.Null(SharedLicense.Read(path));
        // 4097 characters exceed the size limit, so the file is refused like a missing or blank
        // one.
        File.WriteAllText(path, new string('A', 4097));
        Assert.Null(SharedLicense.Read(path));
        Assert.Null(SharedLicense.Read(Path.Combine(_dir, "none.dat")));
    }

    [Fact]
    public void IsUnlocked_TriesTheOwnFileBeforeTheSharedOne()
    {
        var own = Path.Combine(_dir, "own.dat");
        var shared = Path.Combine(_dir, "shared.dat");
        // Write trims what it stores, because the checker receives OWN.
        SharedLicense.Write(" OWN ", own);
        SharedLicense.Write("SHARED", shared);
        var asked = new List<string>();

        // A passing own key stops the search, so the shared key is not asked.
        Assert.True(SharedLicense.IsUnlocked(own, key => { asked.Add(key); return true; }, shared));
        Assert.Equal(["OWN"], asked);

        asked.Clear();
        Assert.True(SharedLicense.IsUnlocked(own, key => { asked.Add(key); return key == "SHARED"; }, shared));
        Assert.Equal(["OWN", "SHARED"], asked);

        // A missing own file falls through to the shared key, which this checker rejects.
        Assert.False(SharedLicense.IsUnlocked(Path.Combine(_dir, "none.dat"), key => key == "OWN", shared));
    }

    [Fact]
    public void Activate_RefusesMadeUpAndEmptyKeys_AndWritesNothing()
    {
        var apps = CatalogApp.Load();
        Assert.Equal(Activation.Refused, Licenses.Activate(MadeUpKey("ALL"), apps));
        // A lowercased key fails, and it is signed with the test's own pair anyway.
        Assert.Equal(Activation.Refused, Licenses.Activate(MadeKey("LUMEN").Key.ToLowerInvariant(), apps));
        Assert.Equal(Activation.Refused, Licenses.Activate("", apps));
        // A refused key leaves nothing anywhere under the config folder.
        Assert.Empty(Directory.GetFileSystemEntries(_dir, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void IsPro_FalseWithNoKeyOrARefusedKeyInEitherFile()
    {
        var lumen = CatalogApp.Load().Single(a => a.Id == "lumen");
        Assert.False(Licenses.IsPro(lumen));

        // The own file holds a key signed with the test's pair, which the built-in check refuses.
        SharedLicense.Write(MadeKey("LUMEN").Key, Licenses.OwnPath(lumen));
        Assert.False(Licenses.IsPro(lumen));

        // Without a path, Write uses the default shared path, which sits inside the temporary
        // folder.
        SharedLicense.Write(MadeUpKey("ALL"));
        Assert.StartsWith(_dir, SharedLicense.DefaultPath);
        Assert.False(Licenses.IsPro(lumen));
    }
}
