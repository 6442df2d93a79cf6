// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which has no implementation
// outside Windows. Machine scope: AES-GCM under a 256-bit key kept in a file on this machine
// (created on first use, readable by its owner only), with the optional entropy bound in as
// associated data. Ciphertext made under another key, or with other entropy, fails with
// CryptographicException, as DPAPI's does.
namespace System.Security.Cryptography;

/// <summary>Whose key protects the data; this stand-in keeps one key for the machine.</summary>
public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>Protect and Unprotect as DPAPI offers them.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string KeyPath = "/var/lib/sysadmintools/dpapi-machine.key";

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is invalid.");
        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath))
            return File.ReadAllBytes(KeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(KeyPath, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            stream.Write(key);
        }
        return key;
    }
}
