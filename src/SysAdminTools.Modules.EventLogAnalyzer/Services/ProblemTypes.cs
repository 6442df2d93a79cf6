namespace SysAdminTools.Modules.EventLogAnalyzer.Services;

/// <summary>One occurrence kept as evidence (a "Last" drill-in row).</summary>
public sealed record EventSample(DateTime TimeUtc, long EventId, string Provider, string Message);

/// <summary>
/// A grouped *problem* — one curated type, aggregated from every event that matched it.
/// Carries the sample events so the UI can show evidence without re-querying the log.
/// </summary>
public sealed record ProblemGroup(
    string Log,
    string Title,
    Severity Severity,
    string Advice,
    int Count,
    DateTime? LastUtc,
    IReadOnlyList<EventSample> Samples);

/// <summary>What an analysis returns.</summary>
public sealed record AnalysisResult(
    int Days,
    int EventsMatched,
    bool SecurityReadable,
    IReadOnlyList<ProblemGroup> Problems,
    IReadOnlyList<string> Notes);
