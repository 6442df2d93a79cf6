// Stand-in for the Windows event log service behind System.Diagnostics.Eventing.Reader, for machines
// that are not Windows. Each log is a file of events in Windows' own event XML, as
// `wevtutil qe <log> /f:xml > <log>.xml` exports them, kept in the folder that the environment variable
// SYSADMINTOOLS_EVENTLOG_DIR names: <folder>/<log>.xml for this computer, <folder>/<computer>/<log>.xml
// for another one ('/' in a log name is written %4, as Windows names its log files). A log with no file
// is not found; a file nobody may read (no read bit in its mode, even for root) or that this process
// cannot open is access denied, as the Security log is on Windows without administrator rights.
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>Finds and reads the event files that stand in for the logs.</summary>
internal static class EventLogFolder
{
    /// <summary>The environment variable naming the folder of event files.</summary>
    public const string Variable = "SYSADMINTOOLS_EVENTLOG_DIR";

    private const UnixFileMode AnyRead = UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    /// <summary>The folder of event files, or null when none is set.</summary>
    public static string? Root => Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } root ? root : null;

    /// <summary>True when <paramref name="computerName"/> means this computer.</summary>
    public static bool IsLocal(string? computerName) =>
        string.IsNullOrEmpty(computerName)
        || computerName is "." or "localhost"
        || string.Equals(computerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The file holding <paramref name="logName"/> of <paramref name="computerName"/>
    /// (null: this computer), or null when no folder is set.</summary>
    public static string? FileFor(string logName, string? computerName)
    {
        if (Root is not { } root) return null;
        var folder = IsLocal(computerName) ? root : Path.Combine(root, computerName!);
        return Path.Combine(folder, logName.Replace("/", "%4") + ".xml");
    }

    /// <summary>Reads every event of a file, in the order the file holds them.</summary>
    /// <exception cref="EventLogNotFoundException">There is no such file.</exception>
    /// <exception cref="UnauthorizedAccessException">The file may not be read.</exception>
    /// <exception cref="EventLogException">The file is not event XML.</exception>
    public static List<XElement> ReadEvents(string? file)
    {
        if (file is null || !File.Exists(file))
            throw new EventLogNotFoundException("The specified channel could not be found.");
        if (!OperatingSystem.IsWindows() && (File.GetUnixFileMode(file) & AnyRead) == 0)
            throw new UnauthorizedAccessException("Attempted to perform an unauthorized operation.");

        var events = new List<XElement>();
        using var stream = File.OpenRead(file);
        var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, DtdProcessing = DtdProcessing.Prohibit };
        try
        {
            using var reader = XmlReader.Create(stream, settings);
            reader.Read();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                    events.Add((XElement)XNode.ReadFrom(reader));
                else
                    reader.Read();
            }
        }
        catch (XmlException ex)
        {
            throw new EventLogException($"The event log file is corrupted: {ex.Message}", ex);
        }
        return events;
    }
}
