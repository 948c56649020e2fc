/*
 * Fixed reference lists for cases: statuses, case types, participant roles, stage instances, and
 * event types with the outcomes each allows, each mapping a stored code or number to a Russian
 * label. Lookups compare codes ignoring case and fall back instead of throwing: a placeholder
 * label, the last catalog entry, role number 0, or a newly built event type. EventCodeRef also
 * keeps a process-wide, thread-safe map of event labels, filled through Remember while event rows
 * are read, which Find uses for codes outside its catalog.
 */
using System.Collections.Concurrent;

namespace EvvaTro.Core.Cases;

/// <summary>Stored as CASE_DATA.statusNum.</summary>
public enum CaseStatus { Opened = 1, Suspended = 2, Closed = 3, Archived = 4 }

public sealed class CaseStatusOption
{
    public CaseStatus Value { get; init; }
    public string Label { get; init; } = "";

    public static IReadOnlyList<CaseStatusOption> All { get; } =
    [
        new() { Value = CaseStatus.Opened, Label = "В работе" },
        new() { Value = CaseStatus.Suspended, Label = "Приостановлено" },
        new() { Value = CaseStatus.Closed, Label = "Завершено" },
        new() { Value = CaseStatus.Archived, Label = "В архиве" },
    ];

    /// <summary>
    /// A statusNum cast from an unknown number, such as 0 or 7, matches no option and gets the "not
    /// set" label.
    /// </summary>
    public static string LabelOf(CaseStatus status) => All.FirstOrDefault(item => item.Value == status)?.Label ?? "Статус не указан";
}

/// <summary>Case types, stored as CASE_DATA.code.</summary>
public sealed class CaseType
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";

    /// <summary>
    /// Find falls back to Catalog[^1], so "lm.v1.other" must stay the last entry.
    /// </summary>
    public static IReadOnlyList<CaseType> Catalog { get; } =
    [
        new() { Code = "lm.v1.civil", Label = "Гражданское" },
        new() { Code = "lm.v1.arbitration", Label = "Арбитражное" },
        new() { Code = "lm.v1.administrative", Label = "Административное" },
        new() { Code = "lm.v1.criminal", Label = "Уголовное" },
        new() { Code = "lm.v1.debt", Label = "Взыскание задолженности" },
        new() { Code = "lm.v1.enforcement", Label = "Исполнительное производство" },
        new() { Code = "lm.v1.consulting", Label = "Консультирование" },
        new() { Code = "lm.v1.other", Label = "Другое" },
    ];

    /// <summary>An unknown or empty code gives "Другое".</summary>
    public static CaseType Find(string? code) =>
        Catalog.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Catalog[^1];
}

/// <summary>Participant roles (CASE_PERSON.typeName; typeNum is the role's place in the list).</summary>
public static class CaseRoles
{
    /// <summary>
    /// A role's position in this list is the typeNum stored for new participants, so reordering or
    /// inserting entries changes the numbers written from then on.
    /// </summary>
    public static IReadOnlyList<string> Catalog { get; } =
        ["Клиент", "Истец", "Ответчик", "Третье лицо", "Представитель", "Взыскатель", "Должник", "Суд", "Судья", "Эксперт", "Свидетель"];

    public static bool IsClient(string? role) => string.Equals(role?.Trim(), "Клиент", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims the role and compares it ignoring case. "Клиент" gives 1, "Истец" gives 2, and an
    /// unknown, blank or null role gives 0. The list is copied on each call.
    /// </summary>
    public static int TypeNum(string? role)
    {
        var index = Catalog.ToList().FindIndex(item => string.Equals(item, role?.Trim(), StringComparison.OrdinalIgnoreCase));
        return index < 0 ? 0 : index + 1;
    }
}

public sealed class EventOutcome
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
}

/// <summary>
/// Case event types (CASE_EVENT.eventCode, REF_CASEEVENT) with the outcomes each allows.
/// </summary>
public sealed class EventCodeRef
{
    /// <summary>
    /// A concurrent dictionary, keyed ignoring case. Only Remember writes to it, adding or
    /// replacing entries and never removing any, so labels persist for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> KnownLabels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// preliminary_hearing reuses these instances by index: 0 postponed, 3 suspended, 4 dismissed.
    /// Reordering this array changes its allowed outcomes.
    /// </summary>
    private static readonly EventOutcome[] HearingOutcomes =
    [
        new() { Code = "postponed", Label = "Отложено" },
        new() { Code = "break", Label = "Объявлен перерыв" },
        new() { Code = "decision", Label = "Вынесено решение" },
        new() { Code = "suspended", Label = "Производство приостановлено" },
        new() { Code = "dismissed", Label = "Оставлено без рассмотрения" },
    ];

    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>
    /// Private; it is read only through Outcomes and ResolveOutcome. Catalog entries that do not
    /// set it allow no outcomes.
    /// </summary>
    private IReadOnlyList<EventOutcome> Allowed { get; init; } = [];

    public static IReadOnlyList<EventCodeRef> Catalog { get; } =
    [
        new() { Code = "court_hearing", Label = "Судебное заседание", Allowed = HearingOutcomes },
        new() { Code = "preliminary_hearing", Label = "Предварительное заседание",
            Allowed = [new() { Code = "appointed", Label = "Назначено заседание" }, HearingOutcomes[0], HearingOutcomes[3], HearingOutcomes[4]] },
        new() { Code = "claim_filed", Label = "Подача иска" },
        new() { Code = "appeal_filed", Label = "Подача жалобы" },
        new() { Code = "decision_received", Label = "Получено решение" },
        new() { Code = "writ_received", Label = "Получен исполнительный лист" },
        new() { Code = "client_meeting", Label = "Встреча с клиентом" },
        new() { Code = "other", Label = "Другое событие" },
    ];

    /// <summary>Remembers the title of a code met in the workspace (REF_CASEEVENT).</summary>
    internal static void Remember(string code, string? label)
    {
        // A blank code or label is ignored; a later label for the same code replaces the earlier
        // one.
        if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(label)) KnownLabels[code] = label;
    }

    /// <summary>Never null: an unknown code gets an item titled by the workspace's reference or the code itself.</summary>
    public static EventCodeRef Find(string? code) =>
        Catalog.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? new EventCodeRef { Code = code ?? "", Label = code is not null && KnownLabels.TryGetValue(code, out var label) ? label : code ?? "" };

    /// <summary>
    /// An unknown code gives an empty list, even when Remember holds a label for it.
    /// </summary>
    public static IReadOnlyList<EventOutcome> Outcomes(string? eventCode) =>
        Catalog.FirstOrDefault(item => string.Equals(item.Code, eventCode, StringComparison.OrdinalIgnoreCase))?.Allowed ?? [];

    /// <summary>
    /// The event's own outcomes are tried first, then any outcome of any catalog type in catalog
    /// order, so "decision" recorded under claim_filed still resolves to the hearing outcome. A
    /// blank outcome code gives null.
    /// </summary>
    public static EventOutcome? ResolveOutcome(string? eventCode, string? outcomeCode) =>
        string.IsNullOrWhiteSpace(outcomeCode) ? null
        : Outcomes(eventCode).FirstOrDefault(item => string.Equals(item.Code, outcomeCode, StringComparison.OrdinalIgnoreCase))
          ?? Catalog.SelectMany(item => item.Allowed).FirstOrDefault(item => string.Equals(item.Code, outcomeCode, StringComparison.OrdinalIgnoreCase));
}

public sealed class StageInstanceOption
{
    public int? Value { get; init; }
    public string Label { get; init; } = "";

    /// <summary>
    /// The null Value marks the pre-trial stage, so LabelFor(null) returns its label.
    /// </summary>
    public static IReadOnlyList<StageInstanceOption> All { get; } =
    [
        new() { Value = 1, Label = "Первая инстанция" },
        new() { Value = 2, Label = "Апелляция" },
        new() { Value = 3, Label = "Кассация" },
        new() { Value = 4, Label = "Надзор" },
        new() { Value = 5, Label = "Исполнительное производство" },
        new() { Value = null, Label = "Досудебная стадия" },
    ];

    /// <summary>
    /// A number outside the list, such as 6, gives the generic "Стадия".
    /// </summary>
    public static string LabelFor(int? instance) => All.FirstOrDefault(item => item.Value == instance)?.Label ?? "Стадия";
}

/// <summary>
/// Thrown by LocalCaseService writes with a user-facing message, for a missing title, event type,
/// date, contact or role, or a missing case.
/// </summary>
public sealed class CaseWriteException(string message) : Exception(message);
