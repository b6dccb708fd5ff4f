/*
 * Wraps BouncyCastle Ed25519 operations for licensing: building keys from raw bytes or PEM text,
 * signing, verifying and generating new keys. By default a signature is accepted when it verifies
 * against either of two public keys embedded as hex. Helpers cover unpadded base64url, lower-case
 * hex and SHA-256 of trimmed UTF-8 text, which the fingerprint collector uses to hash machine
 * identifiers.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace BraveNex.Core.Licensing;

/// <summary>Ed25519 verification (BouncyCastle) + base64url + PEM helpers.</summary>
public static class LicenseCrypto
{
    /// <summary>Public licensing key embedded in the build. A licence is accepted
    /// if its signature verifies against ANY trusted key: this embedded one or
    /// <see cref="WebPublicKeyHex"/>.</summary>
    public const string EmbeddedPublicKeyHex = "cfa6c56a89b3dec14dfcb16ef53aeabe3c6c75ac449d43b8249957ba26580ab6";

    /// <summary>Public half of the web-activation signing key.</summary>
    public const string WebPublicKeyHex = "12f9f1e2f01217fef5f8e2abfc4ddf18a3ec4f725d768ba29f6629c6059bb348";

    public static byte[] EmbeddedPublicKey() => Convert.FromHexString(EmbeddedPublicKeyHex);

    public static byte[] WebPublicKey() => Convert.FromHexString(WebPublicKeyHex);

    /// <summary>
    /// Decodes new arrays on each call, with the embedded key first.
    /// </summary>
    public static IReadOnlyList<byte[]> TrustedPublicKeys() => [EmbeddedPublicKey(), WebPublicKey()];

    /// <summary>True if <paramref name="signature"/> verifies against any of
    /// <paramref name="keys"/> (raw 32-byte Ed25519 publics; defaults to
    /// <see cref="TrustedPublicKeys"/>).</summary>
    public static bool VerifyWithAnyTrusted(byte[] message, byte[] signature, IEnumerable<byte[]>? keys = null)
    {
        // Keys that aren't 32 bytes are skipped rather than reaching PublicFromRaw's exception.
        // The first key that verifies returns true, and an empty key list returns false.
        foreach (byte[] key in keys ?? TrustedPublicKeys())
        {
            if (key.Length == 32 && Verify(message, signature, PublicFromRaw(key)))
            {
                return true;
            }
        }
        return false;
    }

    public static Ed25519PublicKeyParameters PublicFromRaw(byte[] raw)
    {
        // Any length other than 32 throws a LicenseException with "invalid" as its second
        // argument.
        if (raw.Length != 32)
        {
            throw new LicenseException("embedded public key is corrupt", "invalid");
        }
        return new Ed25519PublicKeyParameters(raw, 0);
    }

    public static Ed25519PrivateKeyParameters PrivateFromSeed(byte[] seed)
    {
        // Ed25519 private keys are 32-byte seeds; other lengths throw.
        if (seed.Length != 32)
        {
            throw new InvalidOperationException("Ed25519 private key seed must be 32 bytes.");
        }
        return new Ed25519PrivateKeyParameters(seed, 0);
    }

    public static byte[] PublicRaw(Ed25519PrivateKeyParameters priv)
    {
        // Derives the 32-byte public key from the private seed.
        return priv.GeneratePublicKey().GetEncoded();
    }

    public static byte[] Sign(byte[] message, Ed25519PrivateKeyParameters priv)
    {
        var signer = new Ed25519Signer();
        // Passing true sets the signer up for signing; Verify passes false to set the same signer
        // type up for verification.
        signer.Init(true, priv);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] message, byte[] signature, Ed25519PublicKeyParameters pub)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, pub);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public static string B64UrlEncode(byte[] data)
    {
        // Standard base64 with padding removed and "+" and "/" mapped to "-" and "_". A single
        // zero byte gives "AA".
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] B64UrlDecode(string text)
    {
        // Undoes the character mapping, then restores padding from the length modulo 4: remainder
        // 2 adds "==" and 3 adds "=". Remainder 1 can't come from any byte count, so it throws.
        string s = text.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
            case 0:
                break;
            default:
                throw new FormatException("invalid base64url length");
        }
        return Convert.FromBase64String(s);
    }

    public static Ed25519PrivateKeyParameters LoadPrivatePem(string path)
    {
        return LoadPrivatePemText(File.ReadAllText(path));
    }

    public static Ed25519PrivateKeyParameters LoadPrivatePemText(string text)
    {
        // Only the first PEM object is read; either a bare key or a key pair is accepted.
        using var reader = new PemReader(new StringReader(text));
        object? key = reader.ReadObject();
        if (key is null)
        {
            throw new InvalidOperationException("The PEM file is empty.");
        }
        if (key is Ed25519PrivateKeyParameters direct)
        {
            return direct;
        }
        if (key is AsymmetricCipherKeyPair pair && pair.Private is Ed25519PrivateKeyParameters privFromPair)
        {
            return privFromPair;
        }
        throw new InvalidOperationException("Private key file is not an Ed25519 key (found " + key.GetType().Name + ").");
    }

    public static Ed25519PublicKeyParameters LoadPublicPemText(string text)
    {
        using var reader = new PemReader(new StringReader(text));
        object? key = reader.ReadObject();
        if (key is null)
        {
            throw new InvalidOperationException("The PEM file is empty.");
        }
        if (key is Ed25519PublicKeyParameters direct)
        {
            return direct;
        }
        if (key is AsymmetricCipherKeyPair pair && pair.Public is Ed25519PublicKeyParameters pubFromPair)
        {
            return pubFromPair;
        }
        throw new InvalidOperationException("Public key file is not an Ed25519 key (found " + key.GetType().Name + ").");
    }

    public static string WritePrivatePem(Ed25519PrivateKeyParameters priv)
    {
        var sw = new StringWriter();
        // Serialises the key with BouncyCastle's PEM writer and returns the text.
        new PemWriter(sw).WriteObject(priv);
        return sw.ToString();
    }

    public static string WritePublicPem(Ed25519PublicKeyParameters pub)
    {
        var sw = new StringWriter();
        new PemWriter(sw).WriteObject(pub);
        return sw.ToString();
    }

    public static Ed25519PrivateKeyParameters GeneratePrivate()
    {
        var gen = new Ed25519KeyPairGenerator();
        // Seeds key generation from a new SecureRandom.
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        AsymmetricCipherKeyPair pair = gen.GenerateKeyPair();
        return (Ed25519PrivateKeyParameters)pair.Private;
    }

    public static string HexLower(byte[] data)
    {
        // Lower-case hex, the form stored in fingerprint components.
        return Convert.ToHexString(data).ToLowerInvariant();
    }

    public static byte[] Sha256(string value)
    {
        // The input is trimmed before UTF-8 encoding, so " abc " and "abc" hash the same.
        return System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.Trim()));
    }

    public static string Sha256Hex(string value)
    {
        return HexLower(Sha256(value));
    }
}
