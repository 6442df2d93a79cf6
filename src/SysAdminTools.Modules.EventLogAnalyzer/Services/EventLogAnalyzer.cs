/*
 * Reads recent events from the System, Application and Security logs and turns them into sorted
 * problem groups. For each log, Analyze builds XPath filters of event IDs plus a UTC start time,
 * in batches of 20 IDs per query. It asks EventRules to classify each returned record, and the
 * matches accumulate per log and title in Acc objects. Access, missing-log and event-log errors
 * become notes instead of exceptions, and a Security access failure also clears SecurityReadable.
 * Describe flattens each sample's message to one line of at most 298 characters.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace SysAdminTools.Modules.EventLogAnalyzer.Services;

/// <summary>
/// Scans this machine's Application / System / Security event logs (queries filtered by
/// EventID and time, never the whole log) for the known problem IDs in <see cref="EventRules"/> and
/// aggregates them into <see cref="ProblemGroup"/>s.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EventLogAnalyzer
{
    private readonly ILogger<EventLogAnalyzer> _log;
    /// <summary>
    /// Applies per log across all of its queries; because reads go newest first, it is the oldest
    /// events that get left out.
    /// </summary>
    private const int MaxEventsPerLog = 50_000;
    /// <summary>
    /// Evidence rows kept per group; Count keeps rising after this list is full.
    /// </summary>
    private const int MaxSamplesPerProblem = 5;

    public EventLogAnalyzer(ILogger<EventLogAnalyzer> log) => _log = log;

    /// <summary>Run the scan synchronously (callers run it on the thread pool).</summary>
    public AnalysisResult Analyze(int days, CancellationToken ct = default)
    {
        // Pins out-of-range input, e.g. 0 becomes 1 and 1000 becomes 365, so the window is never
        // empty or unbounded.
        days = Math.Clamp(days, 1, 365);
        var since = DateTime.UtcNow.AddDays(-days);

        var accs = new Dictionary<string, Acc>();
        var notes = new List<string>();
        var securityReadable = true;
        var matched = 0;

        // ISO 8601 UTC text with a Z suffix for the SystemTime comparison in the filter; the
        // invariant culture keeps its digits and separators fixed.
        var sinceStr = since.ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        const int IdsPerQuery = 20; // EventIDs ORed per query (keeps the XPath predicate bounded)

        foreach (var logName in new[] { "System", "Application", "Security" })
        {
            var ids = EventRules.EventIdsFor(logName);
            if (ids.Length == 0) continue;

            // Declared outside the chunk loop, so the cap and the stop flag cover the whole log,
            // not each query.
            var eventsRead = 0;
            var stop = false;
            // For example, 45 IDs give three queries of 20, 20 and 5 IDs.
            foreach (var chunk in ids.Chunk(IdsPerQuery))
            {
                if (stop) break;
                // Named log + ID + time window: the server-side filter keeps this off multi-GB logs.
                var idFilter = string.Join(" or ", chunk.Select(id => $"EventID={id}"));
                var xpath = $"*[System[({idFilter}) and TimeCreated[@SystemTime>='{sinceStr}']]]";

                try
                {
                    // ReverseDirection returns newest events first, so both the samples and the
                    // capped counts favour recent activity.
                    var query = new EventLogQuery(logName, PathType.LogName, xpath) { ReverseDirection = true };
                    using var reader = new EventLogReader(query);
                    for (EventRecord? rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                    {
                        using (rec)
                        {
                            // None of the catch blocks below handles cancellation, so it aborts
                            // the whole scan rather than one log.
                            ct.ThrowIfCancellationRequested();
                            var utc = (rec.TimeCreated ?? DateTime.Now).ToUniversalTime();
                            // Checked before matching: the 50,001st record is counted, triggers
                            // the note and is discarded.
                            if (++eventsRead > MaxEventsPerLog)
                            {
                                notes.Add($"{logName}: stopped at {MaxEventsPerLog:N0} events — counts are a lower bound.");
                                stop = true;
                                break;
                            }
                            var provider = rec.ProviderName ?? "";
                            var rule = EventRules.Match(logName, rec.Id, provider);
                            if (rule is null) continue;

                            matched++;
                            // Rules sharing a log and title land in the same group and sum their
                            // counts.
                            var key = rule.Log + "|" + rule.Title;
                            if (!accs.TryGetValue(key, out var acc)) accs[key] = acc = new Acc { Rule = rule };
                            acc.Count++;
                            if (acc.Last is null || utc > acc.Last) acc.Last = utc;
                            if (acc.Samples.Count < MaxSamplesPerProblem)
                                acc.Samples.Add(new EventSample(utc, rec.Id, provider, Describe(rec)));
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Usually the Security log without admin — remaining chunks would fail the same way.
                    if (logName == "Security")
                    {
                        securityReadable = false;
                        notes.Add("Security log needs administrator rights — run the service (or app) elevated to include it.");
                    }
                    else notes.Add($"{logName}: access denied.");
                    // Skips this log's remaining chunks; counts gathered before the failure are
                    // kept.
                    stop = true;
                }
                catch (EventLogNotFoundException)
                {
                    notes.Add($"{logName}: log not found.");
                    stop = true;
                }
                catch (EventLogException ex)
                {
                    notes.Add($"{logName}: {ex.Message}");
                    stop = true;
                }
            }
        }

        // Higher Severity values sort first, then larger counts within the same severity.
        var problems = accs.Values
            .Select(a => new ProblemGroup(a.Rule.Log, a.Rule.Title, a.Rule.Severity, a.Rule.Advice, a.Count, a.Last, a.Samples))
            .OrderByDescending(p => p.Severity)
            .ThenByDescending(p => p.Count)
            .ToList();

        _log.LogInformation("Event-log analysis ({Days}d): {Problems} problem type(s) from {Matched} matched events", days, problems.Count, matched);
        return new AnalysisResult(days, matched, securityReadable, problems, notes);
    }

    /// <summary>The rendered message, tidied to one short line.</summary>
    private static string Describe(EventRecord rec)
    {
        string text;
        // Any formatting exception is treated as an empty message, so the placeholder below is
        // returned.
        try { text = rec.FormatDescription() ?? ""; } catch { text = ""; }
        if (string.IsNullOrWhiteSpace(text)) return $"(event {rec.Id} from {rec.ProviderName})";
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        while (text.Contains("  ")) text = text.Replace("  ", " ");
        // Longer text keeps 297 characters plus one ellipsis character, 298 in total.
        return text.Length <= 300 ? text : text[..297] + "…";
    }

    /// <summary>
    /// Mutable running totals for one group, copied into an immutable ProblemGroup once all logs
    /// are read.
    /// </summary>
    private sealed class Acc
    {
        public EventRule Rule = null!;
        public int Count;
        public DateTime? Last;
        public readonly List<EventSample> Samples = new();
    }
}
