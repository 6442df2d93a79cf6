/*
 * One access entry of a scanned folder, with flags the page filters on and exports.
 */
namespace SysAdminTools.Modules.PermissionsReporter.Services;

public sealed record AceRow(
    string FolderPath,
    string Principal,
    string Sid,
    string Access,
    string Rights,
    bool   Inherited,
    bool   InheritanceBrokenHere,
    bool   BroadPrincipal,
    bool   OrphanSid,
    bool   BuiltIn);
