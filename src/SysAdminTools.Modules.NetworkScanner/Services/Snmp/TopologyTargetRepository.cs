/*
 * Persists the operator's target-list history through EF Core in the app database. RecordAsync
 * normalises the input, then either adds a new row or updates the matching row's timestamp, use
 * count and last counts. It saves, then trims the table to the most recent entries. ListAsync
 * reads that history newest first without tracking, and DeleteAsync removes one row by id.
 */
using Microsoft.EntityFrameworkCore;
using SysAdminTools.Core.Data;
using SysAdminTools.Core.Data.Entities;

namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Remembers the target lists the operator has run, most recent first. Keyed by
/// the normalised form so re-spacing a list or changing its separators does not
/// create a second, duplicate entry. Capped at 8 entries.
/// </summary>
public sealed class TopologyTargetRepository
{
    private const int KeepMostRecent = 8;

    private readonly AppDbContext _db;

    public TopologyTargetRepository(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<TopologyTargetHistory>> ListAsync(
        CancellationToken ct = default)
        => await _db.TopologyTargetHistory
            .AsNoTracking()
            .OrderByDescending(x => x.LastUsedUtc)
            .Take(KeepMostRecent)
            .ToListAsync(ct).ConfigureAwait(false);

    public async Task RecordAsync(
        string targets, int deviceCount, int targetCount,
        CancellationToken ct = default)
    {
        var normalised = Normalise(targets);
        // Blank input, or input of separators only, records nothing, so no empty key row is ever
        // stored.
        if (normalised.Length == 0) return;

        var row = await _db.TopologyTargetHistory
            .FirstOrDefaultAsync(x => x.Targets == normalised, ct)
            .ConfigureAwait(false);

        if (row is null)
        {
            _db.TopologyTargetHistory.Add(new TopologyTargetHistory
            {
                Targets         = normalised,
                LastUsedUtc     = DateTime.UtcNow,
                UseCount        = 1,
                LastDeviceCount = deviceCount,
                LastTargetCount = targetCount
            });
        }
        else
        {
            row.LastUsedUtc     = DateTime.UtcNow;
            row.UseCount       += 1;
            row.LastDeviceCount = deviceCount;
            row.LastTargetCount = targetCount;
        }

        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Pruning runs after the save so a newly added row is counted; since it keeps the newest
        // LastUsedUtc values, the row just touched survives.
        await PruneAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var row = await _db.TopologyTargetHistory
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);
        if (row is null) return;

        _db.TopologyTargetHistory.Remove(row);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private async Task PruneAsync(CancellationToken ct)
    {
        // Rows beyond the first eight by recency are loaded and deleted; with ten rows, the two
        // oldest go.
        var extra = await _db.TopologyTargetHistory
            .OrderByDescending(x => x.LastUsedUtc)
            .Skip(KeepMostRecent)
            .ToListAsync(ct).ConfigureAwait(false);

        if (extra.Count == 0) return;

        _db.TopologyTargetHistory.RemoveRange(extra);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public static string Normalise(string targets)
    {
        if (string.IsNullOrWhiteSpace(targets)) return "";

        // Removing empty entries collapses repeated separators, while the order of targets and any
        // repeated target are kept as given.
        var parts = targets
            .Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0);

        return string.Join(", ", parts);
    }
}
