namespace SysAdminTools.Core.Data.Entities;

/// <summary>A stored credential for one SMB server; the password is kept only as DPAPI
/// ciphertext.</summary>
public sealed class NetworkShareCredential
{
    public Guid Id { get; set; }
    public string ServerKey { get; set; } = string.Empty;
    public string? Domain { get; set; }
    public string Username { get; set; } = string.Empty;
    public string EncryptedPasswordBase64 { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
