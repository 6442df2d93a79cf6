// Stand-in for System.Diagnostics.Eventing.Reader's EventRecord and EventLogRecord (see EventLogFolder.cs):
// one event as the exported event XML holds it.
using System.Globalization;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>One event read from a log.</summary>
public abstract class EventRecord : IDisposable
{
    /// <summary>The event's ID (System/EventID).</summary>
    public abstract int Id { get; }

    /// <summary>The provider that wrote it (System/Provider/@Name).</summary>
    public abstract string? ProviderName { get; }

    /// <summary>When it was written, in local time (System/TimeCreated/@SystemTime).</summary>
    public abstract DateTime? TimeCreated { get; }

    /// <summary>The computer it was written on (System/Computer).</summary>
    public abstract string? MachineName { get; }

    /// <summary>The log it belongs to (System/Channel).</summary>
    public abstract string? LogName { get; }

    /// <summary>Its number in the log (System/EventRecordID).</summary>
    public abstract long? RecordId { get; }

    /// <summary>The values of its EventData, in order.</summary>
    public abstract IList<EventProperty> Properties { get; }

    /// <summary>The rendered message (RenderingInfo/Message), or null when the export has none.</summary>
    public abstract string? FormatDescription();

    /// <summary>The event's XML.</summary>
    public abstract string ToXml();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}

/// <summary>One value of an event's EventData.</summary>
public sealed class EventProperty
{
    internal EventProperty(object? value) => Value = value;

    public object? Value { get; }
}

/// <summary>An event read from an exported event XML file.</summary>
public partial class EventLogRecord : EventRecord
{
    internal EventLogRecord(XElement xml) => Xml = xml;

    /// <summary>The Event element as the file holds it.</summary>
    internal XElement Xml { get; }

    public override int Id => int.TryParse(SystemValue("EventID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

    public override string? ProviderName => (string?)System?.Element(System.Name.Namespace + "Provider")?.Attribute("Name");

    public override DateTime? TimeCreated =>
        (string?)System?.Element(System.Name.Namespace + "TimeCreated")?.Attribute("SystemTime") is { } time
        && DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)
            ? utc.ToLocalTime()
            : null;

    public override string? MachineName => SystemValue("Computer");

    public override string? LogName => SystemValue("Channel");

    public override long? RecordId => long.TryParse(SystemValue("EventRecordID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    public override IList<EventProperty> Properties =>
        Xml.Element(Xml.Name.Namespace + "EventData") is { } data
            ? data.Elements(Xml.Name.Namespace + "Data").Select(value => new EventProperty(value.Value)).ToList()
            : new List<EventProperty>();

    public override string? FormatDescription() =>
        (string?)Xml.Element(Xml.Name.Namespace + "RenderingInfo")?.Element(Xml.Name.Namespace + "Message");

    public override string ToXml() => Xml.ToString(SaveOptions.DisableFormatting);

    private XElement? System => Xml.Element(Xml.Name.Namespace + "System");

    private string? SystemValue(string name) => (string?)System?.Element(System.Name.Namespace + name);
}
