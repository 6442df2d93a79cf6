using System.Runtime.Versioning;
using Microsoft.EntityFrameworkCore;
using SysAdminTools.Core.Data;
using SysAdminTools.Core.Data.Entities;
using SysAdminTools.Core.Security;

namespace SysAdminTools.Modules.FolderSize.Services;

/// <summary>
/// DPAPI-machine-scoped credential cache for UNC scans. Stored entries are
/// keyed by exact server name (case-insensitive). The plaintext password is
/// only decrypted at scan time, in-process.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CredentialStore
{
    private readonly AppDbContext _db;
    public CredentialStore(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<NetworkShareCredential>> ListAsync(CancellationToken ct = default)
        => await _db.NetworkShareCredentials.OrderBy(c => c.ServerKey).ToListAsync(ct);

    public async Task<NetworkShareCredential?> FindByServerAsync(string server, CancellationToken ct = default)
    {
        var key = server.ToLowerInvariant();
        return await _db.NetworkShareCredentials.FirstOrDefaultAsync(c => c.ServerKey == key, ct);
    }

    /// <summary>
    /// Persist a credential, encrypting the password under the DPAPI
    /// machine scope. Existing rows for the same server are updated.
    /// </summary>
    public async Task UpsertAsync(string server, string? domain, string username, string password, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(server);
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentNullException.ThrowIfNull(password);

        var key = server.ToLowerInvariant();
        var encrypted = DpapiProtector.ProtectString(password);
        var existing = await _db.NetworkShareCredentials.FirstOrDefaultAsync(c => c.ServerKey == key, ct);
        if (existing is null)
        {
            _db.NetworkShareCredentials.Add(new NetworkShareCredential
            {
                ServerKey = key,
                Domain = string.IsNullOrWhiteSpace(domain) ? null : domain.Trim(),
                Username = username.Trim(),
                EncryptedPasswordBase64 = encrypted,
                CreatedUtc = DateTime.UtcNow,
                UpdatedUtc = DateTime.UtcNow,
            });
        }
        else
        {
            existing.Domain = string.IsNullOrWhiteSpace(domain) ? null : domain.Trim();
            existing.Username = username.Trim();
            existing.EncryptedPasswordBase64 = encrypted;
            existing.UpdatedUtc = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var row = await _db.NetworkShareCredentials.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (row is null) return;
        _db.NetworkShareCredentials.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Resolve to plaintext for in-process use. Returns null if no row.</summary>
    public async Task<ResolvedCredential?> ResolveAsync(string server, CancellationToken ct = default)
    {
        var row = await FindByServerAsync(server, ct);
        if (row is null) return null;
        try
        {
            var pw = DpapiProtector.UnprotectString(row.EncryptedPasswordBase64);
            return new ResolvedCredential(row.ServerKey, row.Domain, row.Username, pw);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Most likely the row was protected on a different machine
            // (DPAPI machine-scope is not portable).
            throw new System.Security.SecurityException(
                $"Stored credential for '{row.ServerKey}' could not be decrypted on this machine. "
              + "DPAPI is machine-scoped — credentials saved on a different machine won't transfer.");
        }
    }
}

public sealed record ResolvedCredential(string Server, string? Domain, string Username, string Password)
{
    public string FullUsername
        => string.IsNullOrEmpty(Domain) ? Username : Domain + "\\" + Username;
}
