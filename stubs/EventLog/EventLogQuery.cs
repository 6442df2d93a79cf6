// Stand-in for System.Diagnostics.Eventing.Reader.EventLogQuery (see EventLogFolder.cs).
namespace System.Diagnostics.Eventing.Reader;

/// <summary>Whether a query's path names a log or a file.</summary>
public enum PathType
{
    LogName = 1,
    FilePath = 2,
}

/// <summary>Which events to read: a log (or file), an XPath filter and a direction.</summary>
public partial class EventLogQuery
{
    public EventLogQuery(string path, PathType pathType)
        : this(path, pathType, null)
    {
    }

    public EventLogQuery(string path, PathType pathType, string? query)
    {
        ArgumentNullException.ThrowIfNull(path);
        Path = path;
        ThePathType = pathType;
        Query = query;
    }

    /// <summary>True to read the newest events first.</summary>
    public bool ReverseDirection { get; set; }

    internal string Path { get; }

    internal PathType ThePathType { get; }

    internal string? Query { get; }

    /// <summary>The computer whose log is read; null for this one. A session (EventLogSession) sets it:
    /// its events are then read from the sub-folder named after that computer.</summary>
    internal string? ComputerName { get; set; }

    /// <summary>The file that holds the events this query reads.</summary>
    internal string? FilePath => ThePathType == PathType.FilePath ? Path : EventLogFolder.FileFor(Path, ComputerName);
}
