using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SysAdminTools.Core.Security;

/// <summary>
/// Wraps DPAPI so plaintext secrets never need to be persisted in raw form. Uses
/// <see cref="DataProtectionScope.LocalMachine"/> so any process running under the same
/// machine context can decrypt.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DpapiProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SysAdminTools.v1");

    public static byte[] Protect(ReadOnlySpan<byte> plaintext) =>
        ProtectedData.Protect(plaintext.ToArray(), Entropy, DataProtectionScope.LocalMachine);

    public static byte[] Unprotect(ReadOnlySpan<byte> ciphertext) =>
        ProtectedData.Unprotect(ciphertext.ToArray(), Entropy, DataProtectionScope.LocalMachine);

    public static string ProtectString(string plaintext) =>
        Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(plaintext)));

    public static string UnprotectString(string ciphertextBase64) =>
        Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(ciphertextBase64)));
}
