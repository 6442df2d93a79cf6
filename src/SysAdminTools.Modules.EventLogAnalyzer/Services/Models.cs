using System.Collections.Generic;

namespace SysAdminTools.Modules.EventLogAnalyzer.Services
{
    /// <summary>One event seen during the scan.</summary>
    public sealed record EventSample(
        System.DateTime TimeUtc,
        int EventId,
        string Provider,
        string Message);

    /// <summary>A group of related events, mapped to one finding.</summary>
    public sealed record ProblemGroup(
        string Log,
        string? Title,
        Severity Severity,
        string? Advice,
        int Count,
        System.DateTime? LastUtc,
        IReadOnlyList<EventSample> Samples);

    /// <summary>Result of a whole analysis run.</summary>
    public sealed record AnalysisResult(
        int Days,
        int EventsMatched,
        bool SecurityReadable,
        IReadOnlyList<ProblemGroup> Problems,
        IReadOnlyList<string> Notes);
}
