/*
 * Defines five change outcomes, numbered implicitly from Added (0) to Unchanged (4).
 */
namespace SysAdminTools.Modules.FolderSize.Services;

public enum DiffStatus
{
    Added,
    Removed,
    Grew,
    Shrunk,
    Unchanged,
}
