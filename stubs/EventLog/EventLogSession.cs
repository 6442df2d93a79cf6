// Stand-in for System.Diagnostics.Eventing.Reader's EventLogSession, EventLogInformation and
// EventLogConfiguration (see EventLogFolder.cs): a session names the computer whose logs a query reads
// (<folder>/<computer>/<log>.xml); a log's information is counted from its file; its configuration is
// read from <log>.config.xml beside it, the channel's settings as `wevtutil gl <log> /f:xml` exports them
// (enabled, logging/retention, logging/autoBackup, logging/maxSize), or Windows' defaults for a channel
// (enabled, overwritten as needed, 20 MB) when there is no such file.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>A connection to the event logs of this computer or another one.</summary>
public class EventLogSession : IDisposable
{
    public EventLogSession()
    {
    }

    public EventLogSession(string server) => ComputerName = server;

    /// <summary>The computer this session reads; null for this one.</summary>
    internal string? ComputerName { get; }

    /// <summary>The size and record count of <paramref name="logName"/> on this session's computer.</summary>
    /// <exception cref="EventLogNotFoundException">The log does not exist.</exception>
    /// <exception cref="UnauthorizedAccessException">The log may not be read.</exception>
    public EventLogInformation GetLogInformation(string logName, PathType pathType)
    {
        var file = pathType == PathType.FilePath ? logName : EventLogFolder.FileFor(logName, ComputerName);
        var events = EventLogFolder.ReadEvents(file);
        return new EventLogInformation(new FileInfo(file!).Length, events.Count);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>What a log's file holds.</summary>
public sealed class EventLogInformation
{
    internal EventLogInformation(long fileSize, long recordCount)
    {
        FileSize = fileSize;
        RecordCount = recordCount;
    }

    /// <summary>The log file's size in bytes.</summary>
    public long? FileSize { get; }

    /// <summary>How many events the log holds.</summary>
    public long? RecordCount { get; }
}

/// <summary>What a full log does: overwrite old events, archive itself, or keep them and stop.</summary>
public enum EventLogMode
{
    Circular = 0,
    AutoBackup = 1,
    Retain = 2,
}

/// <summary>A log's settings.</summary>
public class EventLogConfiguration : IDisposable
{
    private const long DefaultMaximumSize = 20 * 1024 * 1024;

    public EventLogConfiguration(string logName)
        : this(logName, new EventLogSession())
    {
    }

    /// <exception cref="EventLogNotFoundException">The log does not exist.</exception>
    /// <exception cref="EventLogException">The settings file is not channel XML.</exception>
    public EventLogConfiguration(string logName, EventLogSession session)
    {
        var file = EventLogFolder.FileFor(logName, session.ComputerName);
        if (file is null || !File.Exists(file))
            throw new EventLogNotFoundException("The specified channel could not be found.");
        LogName = logName;

        var settings = Path.ChangeExtension(file, ".config.xml");
        if (!File.Exists(settings))
        {
            IsEnabled = true;
            LogMode = EventLogMode.Circular;
            MaximumSizeInBytes = DefaultMaximumSize;
            return;
        }
        try
        {
            var channel = XDocument.Load(settings).Root!;
            var logging = channel.Elements().FirstOrDefault(e => e.Name.LocalName == "logging");
            string? Setting(string name) => logging?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
            IsEnabled = !string.Equals((string?)channel.Attribute("enabled"), "false", StringComparison.OrdinalIgnoreCase);
            var retention = Setting("retention") == "true";
            LogMode = !retention ? EventLogMode.Circular : Setting("autoBackup") == "true" ? EventLogMode.AutoBackup : EventLogMode.Retain;
            MaximumSizeInBytes = long.TryParse(Setting("maxSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) ? max : DefaultMaximumSize;
        }
        catch (Exception ex) when (ex is XmlException or NullReferenceException)
        {
            throw new EventLogException($"The channel settings are invalid: {ex.Message}", ex);
        }
    }

    public string LogName { get; }

    public bool IsEnabled { get; set; }

    public EventLogMode LogMode { get; set; }

    public long MaximumSizeInBytes { get; set; }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>The session a query reads through.</summary>
public partial class EventLogQuery
{
    /// <summary>The session naming the computer whose log is read; null for this one.</summary>
    public EventLogSession? Session
    {
        get => _session;
        set
        {
            _session = value;
            ComputerName = value?.ComputerName;
        }
    }

    private EventLogSession? _session;
}
