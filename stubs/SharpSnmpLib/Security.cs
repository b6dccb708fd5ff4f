// Stand-in for Lextm.SharpSnmpLib.Security (not served by the package registry here): the SNMPv3
// user-based security model. Authentication per RFC 3414 (MD5, SHA-1) and RFC 7860 (SHA-2),
// privacy per RFC 3414 (DES-CBC) and RFC 3826 (AES-CFB), with the key extension net-snmp uses
// for AES-192/256. Hashes and ciphers come from BouncyCastle.
using System.Collections.Concurrent;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Lextm.SharpSnmpLib.Security;

/// <summary>Thrown when a response cannot be decrypted with the configured privacy key.</summary>
public sealed class DecryptionException : Exception
{
    public DecryptionException(string message) : base(message) { }
}

public interface IAuthenticationProvider
{
    /// <summary>Length of the truncated HMAC carried in msgAuthenticationParameters (0: no authentication).</summary>
    int DigestLength { get; }

    /// <summary>The password localized to an engine (RFC 3414 A.2).</summary>
    byte[] LocalizeKey(OctetString password, byte[] engineId);

    /// <summary>The truncated HMAC of a whole message, keyed with the localized auth key.</summary>
    byte[] ComputeHash(byte[] message, byte[] engineId);

    byte[] Hash(byte[] data);
}

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static DefaultAuthenticationProvider Instance { get; } = new();
    private DefaultAuthenticationProvider() { }
    public int DigestLength => 0;
    public byte[] LocalizeKey(OctetString password, byte[] engineId) => Array.Empty<byte>();
    public byte[] ComputeHash(byte[] message, byte[] engineId) => Array.Empty<byte>();
    public byte[] Hash(byte[] data) => Array.Empty<byte>();
}

/// <summary>HMAC authentication with one hash function and its truncation length.</summary>
public abstract class HashAuthenticationProvider : IAuthenticationProvider
{
    private readonly OctetString _password;
    private readonly string _digest;
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    protected HashAuthenticationProvider(OctetString password, string digest, int digestLength)
    {
        _password = password;
        _digest = digest;
        DigestLength = digestLength;
    }

    public int DigestLength { get; }

    public byte[] Hash(byte[] data) => DigestUtilities.CalculateDigest(_digest, data);

    /// <summary>Ku = H(password repeated to 1 MiB); Kul = H(Ku || engineID || Ku).</summary>
    public byte[] LocalizeKey(OctetString password, byte[] engineId)
    {
        var cacheKey = Convert.ToBase64String(password.GetRaw()) + "|" + Convert.ToBase64String(engineId);
        return _keys.GetOrAdd(cacheKey, _ =>
        {
            var pw = password.GetRaw();
            if (pw.Length == 0) throw new ArgumentException("empty SNMPv3 password");
            var digest = DigestUtilities.GetDigest(_digest);
            var block = new byte[64];
            var index = 0;
            for (var count = 0; count < 1048576; count += 64)
            {
                for (var i = 0; i < 64; i++) block[i] = pw[index++ % pw.Length];
                digest.BlockUpdate(block, 0, 64);
            }
            var ku = new byte[digest.GetDigestSize()];
            digest.DoFinal(ku, 0);
            return Hash(ku.Concat(engineId).Concat(ku).ToArray());
        });
    }

    public byte[] ComputeHash(byte[] message, byte[] engineId)
    {
        var hmac = new HMac(DigestUtilities.GetDigest(_digest));
        hmac.Init(new KeyParameter(LocalizeKey(_password, engineId)));
        hmac.BlockUpdate(message, 0, message.Length);
        var full = new byte[hmac.GetMacSize()];
        hmac.DoFinal(full, 0);
        return full.Take(DigestLength).ToArray();
    }
}

public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
{
    public MD5AuthenticationProvider(OctetString password) : base(password, "MD5", 12) { }
}

public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
{
    public SHA1AuthenticationProvider(OctetString password) : base(password, "SHA-1", 12) { }
}

public sealed class Sha224AuthenticationProvider : HashAuthenticationProvider
{
    public Sha224AuthenticationProvider(OctetString password) : base(password, "SHA-224", 16) { }
}

public sealed class SHA256AuthenticationProvider : HashAuthenticationProvider
{
    public SHA256AuthenticationProvider(OctetString password) : base(password, "SHA-256", 24) { }
}

public sealed class SHA384AuthenticationProvider : HashAuthenticationProvider
{
    public SHA384AuthenticationProvider(OctetString password) : base(password, "SHA-384", 32) { }
}

public sealed class SHA512AuthenticationProvider : HashAuthenticationProvider
{
    public SHA512AuthenticationProvider(OctetString password) : base(password, "SHA-512", 48) { }
}

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }

    /// <summary>False for no privacy.</summary>
    bool Encrypts { get; }

    /// <summary>Encrypts a scoped PDU; returns the ciphertext and the msgPrivacyParameters (salt).</summary>
    (byte[] cipher, byte[] privacyParameters) Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time);

    byte[] Decrypt(byte[] cipher, byte[] privacyParameters, byte[] engineId, int boots, int time);
}

public sealed class DefaultPrivacyProvider : IPrivacyProvider
{
    public DefaultPrivacyProvider(IAuthenticationProvider auth) => AuthenticationProvider = auth;
    public IAuthenticationProvider AuthenticationProvider { get; }
    public bool Encrypts => false;
    public (byte[] cipher, byte[] privacyParameters) Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time) => (scopedPdu, Array.Empty<byte>());
    public byte[] Decrypt(byte[] cipher, byte[] privacyParameters, byte[] engineId, int boots, int time) => cipher;
}

/// <summary>DES-CBC privacy (RFC 3414 8.1.1): key and pre-IV from the localized privacy key.</summary>
public sealed class DESPrivacyProvider : IPrivacyProvider
{
    private static long _salt = DateTime.UtcNow.Ticks;
    private readonly OctetString _password;

    public DESPrivacyProvider(OctetString password, IAuthenticationProvider auth)
    {
        _password = password;
        AuthenticationProvider = auth;
    }

    public IAuthenticationProvider AuthenticationProvider { get; }
    public bool Encrypts => true;

    public (byte[] cipher, byte[] privacyParameters) Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time)
    {
        var salt = BitConverter.GetBytes(boots).Reverse()
            .Concat(BitConverter.GetBytes((int)Interlocked.Increment(ref _salt)).Reverse()).ToArray();
        var padded = scopedPdu.Concat(new byte[(8 - scopedPdu.Length % 8) % 8]).ToArray();
        return (Run(true, padded, salt, engineId), salt);
    }

    public byte[] Decrypt(byte[] cipher, byte[] privacyParameters, byte[] engineId, int boots, int time)
    {
        if (privacyParameters.Length != 8 || cipher.Length % 8 != 0)
            throw new DecryptionException("DES: bad privacy parameters or cipher length");
        return Run(false, cipher, privacyParameters, engineId);
    }

    private byte[] Run(bool encrypt, byte[] data, byte[] salt, byte[] engineId)
    {
        var key = AuthenticationProvider.LocalizeKey(_password, engineId);
        var iv = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
        var cipher = CipherUtilities.GetCipher("DES/CBC/NoPadding");
        cipher.Init(encrypt, new ParametersWithIV(new DesParameters(key.Take(8).ToArray()), iv));
        return cipher.DoFinal(data);
    }
}

/// <summary>AES-CFB128 privacy (RFC 3826); IV = engineBoots || engineTime || salt.</summary>
public class AESPrivacyProvider : IPrivacyProvider
{
    private static long _salt = DateTime.UtcNow.Ticks;
    private readonly OctetString _password;
    private readonly int _keyBytes;

    public AESPrivacyProvider(OctetString password, IAuthenticationProvider auth) : this(password, auth, 16) { }

    protected AESPrivacyProvider(OctetString password, IAuthenticationProvider auth, int keyBytes)
    {
        // The key comes from the authentication hash; without one it could never reach keyBytes.
        if (auth.DigestLength == 0) throw new ArgumentException("SNMPv3 privacy needs an auth protocol and auth password");
        _password = password;
        AuthenticationProvider = auth;
        _keyBytes = keyBytes;
    }

    public IAuthenticationProvider AuthenticationProvider { get; }
    public bool Encrypts => true;

    public (byte[] cipher, byte[] privacyParameters) Encrypt(byte[] scopedPdu, byte[] engineId, int boots, int time)
    {
        var salt = BitConverter.GetBytes(Interlocked.Increment(ref _salt)).Reverse().ToArray();
        return (Run(true, scopedPdu, salt, engineId, boots, time), salt);
    }

    public byte[] Decrypt(byte[] cipher, byte[] privacyParameters, byte[] engineId, int boots, int time)
    {
        if (privacyParameters.Length != 8) throw new DecryptionException("AES: privacy parameters must be 8 bytes");
        return Run(false, cipher, privacyParameters, engineId, boots, time);
    }

    private byte[] Run(bool encrypt, byte[] data, byte[] salt, byte[] engineId, int boots, int time)
    {
        // A localized key shorter than the AES key is extended by appending the hash of the key so far.
        var key = AuthenticationProvider.LocalizeKey(_password, engineId);
        while (key.Length < _keyBytes) key = key.Concat(AuthenticationProvider.Hash(key)).ToArray();
        var iv = BitConverter.GetBytes(boots).Reverse().Concat(BitConverter.GetBytes(time).Reverse()).Concat(salt).ToArray();
        var cipher = CipherUtilities.GetCipher("AES/CFB/NoPadding");
        cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key.Take(_keyBytes).ToArray()), iv));
        return cipher.DoFinal(data);
    }
}

public sealed class AES192PrivacyProvider : AESPrivacyProvider
{
    public AES192PrivacyProvider(OctetString password, IAuthenticationProvider auth) : base(password, auth, 24) { }
}

public sealed class AES256PrivacyProvider : AESPrivacyProvider
{
    public AES256PrivacyProvider(OctetString password, IAuthenticationProvider auth) : base(password, auth, 32) { }
}
