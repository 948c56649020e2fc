/*
 * Models for cases, participants, events, stages and monitoring drafts, with read-only properties
 * that format them for display. Every guid is assigned at construction, so new objects can refer
 * to one another before anything is stored. Display properties fall back through several fields
 * and show a dash or placeholder text for blanks. CaseEvent keeps one nullable DateTime behind two
 * properties, and midnight stands for all day. Dates print as dd.MM.yyyy; CaseItem formats money
 * with the ru-RU culture.
 */
using System.Globalization;

namespace EvvaTro.Core.Cases;

/// <summary>A case (CASE_DATA) with its participants.</summary>
public sealed class CaseItem
{
    /// <summary>
    /// Money uses ru-RU grouping and a decimal comma, so 1234.5 prints as 1 234,50 ₽ with the
    /// culture's group separator.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Assigned at construction: callers attach participants before the case is created.</summary>
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Matches the catalog's fallback type, so a new case and an unknown code show the same label.
    /// </summary>
    public string Code { get; set; } = "lm.v1.other";
    public CaseStatus Status { get; set; } = CaseStatus.Opened;
    public string NumberInCourt { get; set; } = "";
    public string? Uid { get; set; }
    public string Link { get; set; } = "";
    public string? Path { get; set; }
    public string? PersAccount { get; set; }
    public DateOnly? Start { get; set; }
    public DateOnly? Finish { get; set; }
    public DateOnly? DebtPeriodBegin { get; set; }
    public DateOnly? DebtPeriodEnd { get; set; }
    public decimal BasicDebt { get; set; }
    public decimal FineDebt { get; set; }
    public decimal OverhaulDebt { get; set; }
    public decimal OverhaulFineDebt { get; set; }
    /// <summary>0: a personal case, 1: shared.</summary>
    public int? AccessNum { get; set; }
    /// <summary>The user chose the access level, so it is sent to the server.</summary>
    public bool AccessAuthoritative { get; set; }
    public bool DenySync { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public IReadOnlyList<CasePerson> Participants { get; set; } = [];

    /// <summary>
    /// The fallback order is title, then court number, then uid; with all three blank the
    /// placeholder title is used.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title
        : !string.IsNullOrWhiteSpace(NumberInCourt) ? "Дело № " + NumberInCourt
        : !string.IsNullOrWhiteSpace(Uid) ? "Дело " + Uid : "Дело без названия";
    public string StatusLabel => CaseStatusOption.LabelOf(Status);
    public string TypeLabel => CaseType.Find(Code).Label;
    public string PrimaryNumber => !string.IsNullOrWhiteSpace(NumberInCourt) ? NumberInCourt : !string.IsNullOrWhiteSpace(Uid) ? Uid : "—";
    public string PathOrDash => string.IsNullOrWhiteSpace(Path) ? "—" : Path;
    public string PersAccountOrDash => string.IsNullOrWhiteSpace(PersAccount) ? "—" : PersAccount;
    /// <summary>
    /// Either end may be missing: only a start gives "с …", only an end gives "по …", and both give
    /// a range.
    /// </summary>
    public string DebtPeriodLabel => (DebtPeriodBegin, DebtPeriodEnd) switch
    {
        (null, null) => "—",
        ({ } from, null) => "с " + from.ToString("dd.MM.yyyy", Ru),
        (null, { } to) => "по " + to.ToString("dd.MM.yyyy", Ru),
        ({ } from, { } to) => from.ToString("dd.MM.yyyy", Ru) + " — " + to.ToString("dd.MM.yyyy", Ru),
    };
    /// <summary>
    /// The four debt parts are summed as decimals before formatting.
    /// </summary>
    public string TotalDebtLabel => Money(BasicDebt + FineDebt + OverhaulDebt + OverhaulFineDebt);
    public string DebtBreakdownLabel =>
        $"Основной долг: {Money(BasicDebt)}\nПени: {Money(FineDebt)}\nКапремонт: {Money(OverhaulDebt)}\nПени по капремонту: {Money(OverhaulFineDebt)}";
    /// <summary>
    /// Prefers the update time over the creation time and converts it to the local zone; it is
    /// empty when both are missing.
    /// </summary>
    public string UpdatedLabel => (UpdatedAt ?? CreatedAt) is { } at ? "изм. " + at.ToLocalTime().ToString("dd.MM.yyyy", Ru) : "";
    /// <summary>The first client participant's name, or a dash.</summary>
    public string ClientName => Participants.FirstOrDefault(item => CaseRoles.IsClient(item.Role) && !string.IsNullOrWhiteSpace(item.PersonName))?.PersonName ?? "—";

    private static string Money(decimal value) => value.ToString("#,0.00", Ru) + " ₽";
}

/// <summary>A participant of a case (CASE_PERSON) with the person's name and avatar.</summary>
public sealed class CasePerson
{
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string CaseGuid { get; set; } = "";
    public string? PersonGuid { get; set; }
    public string Role { get; set; } = "";
    public string PersonName { get; set; } = "";
    public string? AvatarUrl { get; set; }
    /// <summary>0 no access, 1 view, 2 view and edit.</summary>
    public int AvailableToPerson { get; set; }
    /// <summary>
    /// When false, LocalCaseService leaves availableToPerson out of the insert and does not mark
    /// it, so AvailableToPerson is not sent.
    /// </summary>
    public bool AccessChosen { get; set; }
    public string? Notes { get; set; }

    public string NotesOrDash => string.IsNullOrWhiteSpace(Notes) ? "—" : Notes;
    /// <summary>
    /// The role is shown only when it is set.
    /// </summary>
    public string DisplayLine => string.IsNullOrWhiteSpace(Role) ? PersonName : $"{PersonName} — {Role}";
}

/// <summary>
/// A case event (CASE_EVENT). EventAt and EventDate are two views of one stored date; midnight
/// means all day.
/// </summary>
public sealed class CaseEvent
{
    /// <summary>
    /// The single store behind both EventAt and EventDate.
    /// </summary>
    private DateTime? _at;

    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string CaseGuid { get; set; } = "";
    public string? EventCode { get; set; }
    public DateTime? EventAt { get => _at; set => _at = value; }
    public DateOnly? EventDate
    {
        // Gives the date part only; the time is kept in _at.
        get => _at is { } at ? DateOnly.FromDateTime(at) : null;
        // Changing the date keeps the time of day: an event at 14:30 moved three days on stays at
        // 14:30. Setting a date when none was stored gives midnight, which makes the event all
        // day, and setting null clears the time as well.
        set => _at = value?.ToDateTime(TimeOnly.FromTimeSpan(_at?.TimeOfDay ?? TimeSpan.Zero));
    }
    public string Notes { get; set; } = "";
    public bool IsPlanned { get; set; }
    public DateOnly? ActualDate { get; set; }
    public string? OutcomeCode { get; set; }
    public string SourceType { get; set; } = "user";
    public string? SourceUrl { get; set; }

    /// <summary>
    /// True both without a date and at exactly midnight.
    /// </summary>
    public bool IsAllDay => _at is not { } at || at.TimeOfDay == TimeSpan.Zero;
    public string DisplayLine =>
        (_at is { } at ? at.ToString(IsAllDay ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + " · " : "")
        + EventCodeRef.Find(EventCode).Label;
    /// <summary>
    /// The resolved outcome label is used, or the raw code when it does not resolve. The parts are
    /// joined with " · " after nulls are dropped, so an event with no outcome, plan or notes gives
    /// an empty string.
    /// </summary>
    public string DetailsLine => string.Join(" · ", new[]
    {
        EventCodeRef.ResolveOutcome(EventCode, OutcomeCode)?.Label ?? (string.IsNullOrWhiteSpace(OutcomeCode) ? null : OutcomeCode),
        IsPlanned ? "запланировано" : null,
        string.IsNullOrWhiteSpace(Notes) ? null : Notes,
    }.Where(part => part is not null));
}

/// <summary>A stage of a case (CASE_STAGE).</summary>
public sealed class CaseStage
{
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string CaseGuid { get; set; } = "";
    public string StageName { get; set; } = "";
    public int? Instance { get; set; }
    public DateOnly? DateBegin { get; set; }
    public DateOnly? DateEnd { get; set; }
    public string? NumberInCourt { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// A blank name shows the instance label; SaveStageAsync stores this title, so the label
    /// becomes the saved name.
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(StageName) ? StageInstanceOption.LabelFor(Instance) : StageName;
    /// <summary>
    /// The same open-ended date rules as DebtPeriodLabel, with the court number added when set.
    /// </summary>
    public string DetailsLine => string.Join(" · ", new[]
    {
        (DateBegin, DateEnd) switch
        {
            (null, null) => null,
            ({ } from, null) => "с " + from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            (null, { } to) => "по " + to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            ({ } from, { } to) => from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " — " + to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
        },
        string.IsNullOrWhiteSpace(NumberInCourt) ? null : "№ " + NumberInCourt,
    }.Where(part => part is not null));
}

/// <summary>Stages and events to add to a case, as found by court monitoring.</summary>
public sealed class CaseProgressDraft
{
    /// <summary>
    /// Get-only, but the lists are mutable: monitoring code adds items, and ApplyProgressAsync sets
    /// their case guid before saving.
    /// </summary>
    public IList<CaseStage> Stages { get; } = new List<CaseStage>();
    public IList<CaseEvent> Events { get; } = new List<CaseEvent>();

    /// <summary>
    /// Stages come first, then events, each in insertion order.
    /// </summary>
    public IReadOnlyList<string> SummaryLines =>
    [
        .. Stages.Select(stage => "Стадия: " + stage.DisplayTitle + (string.IsNullOrWhiteSpace(stage.NumberInCourt) ? "" : ", № " + stage.NumberInCourt)),
        .. Events.Select(item => "Событие: " + item.DisplayLine),
    ];
}
