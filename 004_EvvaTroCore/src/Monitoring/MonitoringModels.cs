/*
 * Models the local court-case monitoring workflow. A request describes how to find cases, and each
 * check yields a MonitoringCaseSnapshot. Snapshots are stored as JSON, and Differences compares a
 * new snapshot with the previous one to report changed fields. CaseMonitoringIndex merges the
 * found cases into lookups, so CRM list rows can show whether a case is watched and has changes.
 * MonitoringCrmCaseMapper turns a found case into a new CRM case, with one first-instance stage
 * and hearing events parsed from the snapshot's hearing lines.
 */
using System.Globalization;
using System.Text.Json;
using EvvaTro.Core.Cases;

namespace EvvaTro.Core.Monitoring;

/// <summary>How a request finds its cases: a card link, a case UID, or a search by parameters.</summary>
public enum MonitoringRequestKind { DirectUrl, Uid, FilterSearch }

public enum MonitoringEventKind { Initial, Changed, Error, Recovered }

/// <summary>What a court card says, as read at one check.</summary>
public sealed class MonitoringCaseSnapshot
{
    public string CaseNumber { get; init; } = "";
    public string Uid { get; init; } = "";
    public string CourtName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Judge { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// Each line is parts joined by " · ". The first part is read as the date (see ToDraft), and a
    /// line with three or more parts counts as a held hearing.
    /// </summary>
    public IReadOnlyList<string> Hearings { get; init; } = [];
    public IReadOnlyList<string> Participants { get; init; } = [];
    public string SourceUrl { get; init; } = "";

    /// <summary>The first hearing not yet held (no result), else the last one.</summary>
    public string NextHearing => Hearings.FirstOrDefault(line => line.Split(" · ").Length < 3) ?? Hearings.LastOrDefault() ?? "";

    /// <summary>
    /// System.Text.Json also writes the computed NextHearing, and ignores it when reading back
    /// because it has no setter.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Blank input and malformed JSON both give null rather than an exception, so a stored snapshot
    /// that cannot be read acts like no previous snapshot.
    /// </summary>
    public static MonitoringCaseSnapshot? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<MonitoringCaseSnapshot>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>What changed from the previous snapshot: (title, "было → стало") per changed field.</summary>
    public IReadOnlyList<(string Title, string Detail)> Differences(MonitoringCaseSnapshot previous)
    {
        var changes = new List<(string, string)>();
        // Values are compared after trimming, so whitespace-only differences are not reported. The
        // detail shows the untrimmed values, with an empty value shown as "—".
        void Compare(string title, string before, string after)
        {
            if (!string.Equals(before.Trim(), after.Trim(), StringComparison.Ordinal))
                changes.Add((title, $"{(before.Length == 0 ? "—" : before)} → {(after.Length == 0 ? "—" : after)}"));
        }
        // Hearings and participants are compared as whole joined lists. A reordered or edited line
        // reports the full before and after lists, and the order of these calls sets the order of
        // the returned changes.
        Compare("Изменились судебные заседания", string.Join("; ", previous.Hearings), string.Join("; ", Hearings));
        Compare("Изменился статус дела", previous.Status, Status);
        Compare("Сменился судья", previous.Judge, Judge);
        Compare("Изменился состав участников", string.Join("; ", previous.Participants), string.Join("; ", Participants));
        Compare("Изменился суд", previous.CourtName, CourtName);
        return changes;
    }
}

public sealed class LocalMonitoringRequest
{
    public Guid Id { get; init; }
    public MonitoringRequestKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    /// <summary>The address the request checks: the card link or the search page.</summary>
    public string Url { get; init; } = "";
    public string Host { get; init; } = "";
    public string? FilterDirectCaseUrl { get; init; }
    public string? FilterUid { get; init; }
    public string? FilterPerson { get; init; }
    public string? FilterCourtName { get; init; }
    public string? FilterCourtUrl { get; init; }
    public string? FilterCourtCode { get; init; }
    public DateTime? FilterDateStart { get; init; }
    public DateTime? FilterDateStop { get; init; }
    /// <summary>1..6, null for all types.</summary>
    public int? FilterCaseType { get; init; }
    public bool IsActive { get; init; }
    /// <summary>0: manual checks only.</summary>
    public int IntervalMinutes { get; init; }
    public bool IsRunning { get; init; }
    public string? LastError { get; init; }
    public DateTimeOffset? LastCheckedAt { get; init; }
    public DateTimeOffset? NextCheckAt { get; init; }
    public int ChecksWithoutChanges { get; init; }
    public MonitoringCaseSnapshot? LastSnapshot { get; init; }
}

/// <summary>
/// IsActive defaults to true, so a draft built without setting it yields an active request.
/// </summary>
public sealed class MonitoringRequestDraft
{
    public MonitoringRequestKind Kind { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? DirectCaseUrl { get; init; }
    public string? Uid { get; init; }
    public string? Participant { get; init; }
    public string? CourtCode { get; init; }
    public string? CourtName { get; init; }
    public string? CourtUrl { get; init; }
    public DateTime? RegistrationDateFrom { get; init; }
    public DateTime? RegistrationDateTo { get; init; }
    public int? CaseType { get; init; }
    public bool IsActive { get; init; } = true;
}

/// <summary>How often a request is checked automatically on this computer.</summary>
public sealed class LocalMonitoringSchedule
{
    public int Minutes { get; init; }
    public string Label { get; init; } = "";

    /// <summary>
    /// Normalize breaks ties by list order, so the order of these options decides which one an
    /// equidistant value maps to.
    /// </summary>
    public static IReadOnlyList<LocalMonitoringSchedule> Options { get; } =
    [
        new() { Minutes = 0, Label = "Только вручную" },
        new() { Minutes = 60, Label = "Каждый час" },
        new() { Minutes = 180, Label = "Каждые 3 часа" },
        new() { Minutes = 360, Label = "Каждые 6 часов" },
        new() { Minutes = 720, Label = "Дважды в день" },
        new() { Minutes = 1440, Label = "Раз в день" },
    ];

    /// <summary>The nearest option's minutes; 0 or less is manual.</summary>
    public static int Normalize(int minutes) => minutes <= 0 ? 0 : Options.Where(item => item.Minutes > 0).MinBy(item => Math.Abs(item.Minutes - minutes))!.Minutes;

    /// <summary>
    /// Normalize always returns a listed Minutes value, so First finds a match. For example, 120 is
    /// 60 away from both 60 and 180, and MinBy keeps the first, giving "Каждый час". A value of 500
    /// gives 360 (distance 140 versus 220 for 720). A value of -5 gives "Только вручную".
    /// </summary>
    public static string LabelFor(int minutes) => Options.First(item => item.Minutes == Normalize(minutes)).Label;
}

public sealed class LocalMonitoringEvent
{
    public Guid Id { get; init; }
    public MonitoringEventKind Kind { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    public string CaseNumber { get; init; } = "";
    public string CourtName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string? Details { get; init; }
    public string SourceUrl { get; init; } = "";
}

/// <summary>A court case found by monitoring (MONITORING_CASE_DATA) with its last snapshot.</summary>
public sealed class LocalMonitoringCase
{
    public Guid Id { get; init; }
    public string? CaseNum { get; init; }
    public string CaseUin { get; init; } = "";
    /// <summary>The CRM case made from it, if any.</summary>
    public Guid? CaseGuid { get; init; }
    public string CourtName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; init; } = "";
    public string Judge { get; init; } = "";
    public string NextHearing { get; init; } = "";
    public string Participants { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public DateTimeOffset? UpdatedAt { get; init; }
    /// <summary>The last check found changes.</summary>
    public bool HasChanges { get; init; }
    public MonitoringCaseSnapshot? Snapshot { get; init; }
}

public sealed class MonitoringRunSummary
{
    public int Checked { get; init; }
    public int Changed { get; init; }
    public int Failed { get; init; }
}

/// <summary>
/// Which CRM cases monitoring watches, matched by link, UID or number; immutable, so list rows
/// may read it from any thread.
/// </summary>
public sealed class CaseMonitoringIndex
{
    /// <summary>
    /// Each map's value is true when any case merged under that key had changes. Keys are compared
    /// ignoring case, so guid strings and UIDs match regardless of letter case.
    /// </summary>
    private readonly Dictionary<string, bool> _byGuid = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _byUid = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _byNumber = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An index built from no cases, for which Get returns (false, false) for every item.
    /// </summary>
    public static CaseMonitoringIndex Empty { get; } = new([]);

    /// <summary>
    /// One found case can enter up to three maps (CRM guid, trimmed UID, trimmed number). Blank
    /// UIDs and numbers are skipped so they never match anything.
    /// </summary>
    public CaseMonitoringIndex(IEnumerable<LocalMonitoringCase> cases)
    {
        foreach (var item in cases)
        {
            if (item.CaseGuid is { } guid) Merge(_byGuid, guid.ToString(), item.HasChanges);
            if (!string.IsNullOrWhiteSpace(item.CaseUin)) Merge(_byUid, item.CaseUin.Trim(), item.HasChanges);
            if (!string.IsNullOrWhiteSpace(item.CaseNum)) Merge(_byNumber, item.CaseNum.Trim(), item.HasChanges);
        }
    }

    /// <summary>
    /// A key already marked as changed stays changed when a later duplicate is unchanged: false ||
    /// true gives true, and true || false gives true.
    /// </summary>
    private static void Merge(Dictionary<string, bool> map, string key, bool changed) => map[key] = map.GetValueOrDefault(key) || changed;

    /// <summary>(watched, has changes).</summary>
    public (bool, bool) Get(CaseItem item)
    {
        // The value stays null until some map matches, which is how "watched" differs from
        // "watched but unchanged".
        bool? changed = null;
        if (_byGuid.TryGetValue(item.Guid, out var a)) changed = a;
        if (!string.IsNullOrWhiteSpace(item.Uid) && _byUid.TryGetValue(item.Uid.Trim(), out var b)) changed = (changed ?? false) || b;
        if (!string.IsNullOrWhiteSpace(item.NumberInCourt) && _byNumber.TryGetValue(item.NumberInCourt.Trim(), out var c)) changed = (changed ?? false) || c;
        // For example, a guid match with false and a number match with true give changed = true,
        // so the result is (true, true). A single UID match with false gives (true, false), and no
        // match gives (false, false).
        return (changed is not null, changed == true);
    }
}

public sealed class MonitoringCrmCaseDraft
{
    public required CaseItem Case { get; init; }
    public required CaseProgressDraft Progress { get; init; }
    public string CaseNumber { get; init; } = "";
    public string CourtName { get; init; } = "";
    public string? Participants { get; init; }
}

/// <summary>A found court case as a new CRM case with its stage and hearings.</summary>
public static class MonitoringCrmCaseMapper
{
    public static MonitoringCrmCaseDraft ToDraft(LocalMonitoringCase found)
    {
        var snapshot = found.Snapshot;
        // The number comes from the found case, then the snapshot's case number, then "". It is
        // reused for the stage, the CRM case, the title fallback and the draft.
        var number = found.CaseNum ?? snapshot?.CaseNumber ?? "";
        var progress = new CaseProgressDraft();
        // Always exactly one first-instance stage, carrying the court name in its notes.
        progress.Stages.Add(new CaseStage { StageName = "Первая инстанция", Instance = 1, NumberInCourt = number, Notes = found.CourtName });
        foreach (var line in snapshot?.Hearings ?? [])
        {
            var parts = line.Split(" · ");
            // The first part must match "dd.MM.yyyy HH:mm" or "dd.MM.yyyy" exactly. Lines that
            // fail to parse are dropped, and a date-only line gives midnight.
            if (!DateTime.TryParseExact(parts[0], ["dd.MM.yyyy HH:mm", "dd.MM.yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) continue;
            progress.Events.Add(new CaseEvent
            {
                EventCode = "court_hearing",
                EventAt = at,
                IsPlanned = parts.Length < 3 && at > DateTime.Now,
                Notes = string.Join(" · ", parts.Skip(1)),
                SourceType = "monitoring",
                SourceUrl = found.SourceUrl,
            });
        }
        return new MonitoringCrmCaseDraft
        {
            Case = new CaseItem
            {
                Title = string.IsNullOrWhiteSpace(found.Title) ? "Дело № " + number : found.Title,
                Code = "lm.v1.civil",
                Status = CaseStatus.Opened,
                NumberInCourt = number,
                Uid = string.IsNullOrWhiteSpace(found.CaseUin) ? null : found.CaseUin,
                Link = found.SourceUrl,
                Description = string.Join("\n", new[] { found.CourtName, string.IsNullOrWhiteSpace(found.Judge) ? null : "Судья: " + found.Judge }
                    .Where(line => !string.IsNullOrWhiteSpace(line))),
                AccessNum = 1,
            },
            Progress = progress,
            CaseNumber = number,
            CourtName = found.CourtName,
            Participants = string.IsNullOrWhiteSpace(found.Participants) ? null : found.Participants,
        };
    }
}
