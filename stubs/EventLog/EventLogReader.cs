// Stand-in for System.Diagnostics.Eventing.Reader.EventLogReader (see EventLogFolder.cs): reads a log's
// file, keeps the events the query selects, oldest first or (ReverseDirection) newest first.
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>Reads the events a query selects, one at a time.</summary>
public partial class EventLogReader : IDisposable
{
    private readonly Queue<XElement> _events;

    /// <exception cref="EventLogNotFoundException">The log does not exist.</exception>
    /// <exception cref="UnauthorizedAccessException">The log may not be read.</exception>
    /// <exception cref="EventLogException">The query is invalid or the log unreadable.</exception>
    public EventLogReader(EventLogQuery eventQuery)
    {
        ArgumentNullException.ThrowIfNull(eventQuery);
        var filter = new EventQueryFilter(eventQuery.Query);
        var selected = EventLogFolder.ReadEvents(eventQuery.FilePath)
            .Select(evt => new EventLogRecord(evt))
            .Where(record => filter.Matches(record.Xml))
            .OrderBy(record => record.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue)
            .ThenBy(record => record.RecordId ?? 0)
            .Select(record => record.Xml);
        _events = new Queue<XElement>(eventQuery.ReverseDirection ? selected.Reverse() : selected);
    }

    /// <summary>The next event, or null when there are no more.</summary>
    public EventRecord? ReadEvent() => _events.TryDequeue(out var evt) ? new EventLogRecord(evt) : null;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing) _events.Clear();
    }
}
