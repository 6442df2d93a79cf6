using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>
/// Minimal read-only SNMP v2c client. Read-only by design (GET / WALK only) — nothing here can
/// reconfigure a device. v2c community strings travel in cleartext, so point this only at
/// infrastructure you own.
/// </summary>
public sealed class SnmpClient
{
    private readonly OctetString _community;
    private readonly int _timeoutMs;

    public SnmpClient(string community, int timeoutMs = 2_000)
    {
        // A null, empty or whitespace-only community falls back to "public", so the client always
        // has a community to send.
        _community = new OctetString(string.IsNullOrWhiteSpace(community) ? "public" : community);
        _timeoutMs = timeoutMs;
    }

    /// <summary>Single read. Null on failure or when the OID does not exist, ISnmpData.ToString() on success.</summary>
    public string? Get(IPEndPoint endpoint, string oid)
    {
        try
        {
            var vb = Messenger.Get(VersionCode.V2, endpoint, _community,
                new List<Variable> { new(new ObjectIdentifier(oid)) }, _timeoutMs);
            // An empty response list is treated like a missing OID rather than an error.
            if (vb.Count == 0) return null;

            var data = vb[0].Data;
            // In v2c a missing OID comes back as an exception value inside a normal response, not
            // as a failed request, so these three type codes must be mapped to null here.
            return data.TypeCode is SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView
                ? null
                : data.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Walk a subtree. Returns whatever was collected on failure or timeout so a silent device cannot stall a scan.</summary>
    public IReadOnlyList<(string Oid, Variable Value)> Walk(IPEndPoint endpoint, string rootOid)
    {
        // The list is passed into Messenger.Walk and filled as the walk goes, so whatever arrived
        // before a timeout is still here when the catch runs.
        var result = new List<Variable>();
        try
        {
            Messenger.Walk(VersionCode.V2, endpoint, _community, new ObjectIdentifier(rootOid),
                result, _timeoutMs, WalkMode.WithinSubtree);
        }
        catch
        {
            // partial results are still useful; swallow the failure
        }
        // Each row keeps the Variable alongside its OID text, so callers can still look at the raw
        // data type, as WalkHexColumn does.
        return result.Select(v => (v.Id.ToString(), v)).ToList();
    }

    /// <summary>True if anything answers at sysDescr — the usual "is SNMP enabled here" probe.</summary>
    public bool IsReachable(IPEndPoint endpoint) => Get(endpoint, "1.3.6.1.2.1.1.1.0") is not null;

    /// <summary>Walk one column of a table and return value per leaf index.</summary>
    public IReadOnlyList<(string Index, string Value)> WalkColumn(IPEndPoint endpoint, string columnBaseOid)
    {
        // The trailing dot keeps a column such as ".1.2" from matching a sibling such as ".1.20"
        // in the prefix test below.
        string prefix = columnBaseOid.EndsWith('.') ? columnBaseOid : columnBaseOid + ".";
        var rows = new List<(string, string)>();
        foreach (var (oid, v) in Walk(endpoint, columnBaseOid))
        {
            // Rows outside the requested column are skipped, so a walk that returns more than the
            // subtree adds nothing extra.
            if (!oid.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // The index is whatever follows the column base, for example "5" for base
            // "1.3.6.1.2.1.2.2.1.2" and OID "1.3.6.1.2.1.2.2.1.2.5"; multi-part indexes stay
            // dotted.
            rows.Add((oid[prefix.Length..], v.Data.ToString() ?? ""));
        }
        return rows;
    }

    /// <summary>
    /// Walk a column that stores a MAC address and render each value as colon-separated uppercase
    /// hex, built from the raw OCTET STRING bytes. Non-octet-string and empty values are skipped.
    /// </summary>
    public IReadOnlyList<(string Index, string MacColon)> WalkHexColumn(IPEndPoint endpoint, string columnBaseOid)
    {
        string prefix = columnBaseOid.EndsWith('.') ? columnBaseOid : columnBaseOid + ".";
        var rows = new List<(string, string)>();
        foreach (var (oid, v) in Walk(endpoint, columnBaseOid))
        {
            if (!oid.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (v.Data is not OctetString octets) continue;
            var raw = octets.GetRaw();
            if (raw.Length == 0) continue;
            // Bytes are formatted from the raw octets, not ToString, so a 6-byte value becomes,
            // for example, "00:1A:2B:3C:4D:5E" whatever the bytes are.
            rows.Add((oid[prefix.Length..], string.Join(':', raw.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)))));
        }
        return rows;
    }
}
