namespace EvvaTro.Core.Sync;

/// <summary>
/// The synchronized resources: their order, names on the wire and in the queue, and local tables.
/// </summary>
public static class SyncResourcesCatalog
{
    private sealed record Info(SyncResource Resource, string Key, string Table, string Title, bool ReadOnly = false);

    // Parents first: persons and cases before what refers to them, monitoring requests and cases
    // before their relations, runs, events and tracks.
    private static readonly Info[] Resources =
    [
        new(SyncResource.Person, "person", "PERSON_DATA", "Контакты"),
        new(SyncResource.Case, "case", "CASE_DATA", "Дела"),
        new(SyncResource.Deadline, "deadline", "CASE_DEADLINE", "Сроки"),
        new(SyncResource.Task, "task", "TASK_DATA", "Задачи"),
        new(SyncResource.TimeEntry, "time_entry", "TIME_ENTRY", "Учёт времени"),
        new(SyncResource.Authority, "authority", "AUTHORITY_DATA", "Доверенности"),
        new(SyncResource.MonitoringRequest, "monitoring_request", "MONITORING_REQUEST_DATA", "Запросы мониторинга"),
        new(SyncResource.MonitoringCase, "monitoring_case", "MONITORING_CASE_DATA", "Дела мониторинга"),
        new(SyncResource.MonitoringRelation, "monitoring_relation", "MONITORING_REQUEST_CASE_RELATION", "Связи мониторинга"),
        new(SyncResource.MonitoringRun, "monitoring_run", "MONITORING_RUN", "Проверки мониторинга"),
        new(SyncResource.MonitoringEvent, "monitoring_event", "MONITORING_EVENT", "События мониторинга"),
        new(SyncResource.MonitoringTrack, "monitoring_track", "MONITORING_CASE_TRACKS", "Снимки мониторинга"),
        new(SyncResource.Agreement, "agreement", "FINANCE_AGREEMENT", "Соглашения"),
        new(SyncResource.Charge, "charge", "FINANCE_CHARGE", "Начисления"),
        new(SyncResource.Invoice, "invoice", "FINANCE_INVOICE", "Счета"),
        new(SyncResource.Act, "act", "FINANCE_ACT", "Акты"),
        new(SyncResource.Payment, "payment", "FINANCE_PAYMENT", "Платежи"),
        // Allocations are made by the payment's allocate command; they are never saved as records.
        new(SyncResource.Allocation, "allocation", "FINANCE_ALLOCATION", "Разнесения", ReadOnly: true),
    ];

    // Tags of the "Загрузить заново" menu that name a resource feed.
    private static readonly Dictionary<string, SyncResource> MenuTags = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cases"] = SyncResource.Case, ["tasks"] = SyncResource.Task, ["persons"] = SyncResource.Person,
        ["time"] = SyncResource.TimeEntry, ["agreements"] = SyncResource.Agreement, ["invoices"] = SyncResource.Invoice,
        ["acts"] = SyncResource.Act, ["payments"] = SyncResource.Payment, ["attorneys"] = SyncResource.Authority,
        ["monitoring"] = SyncResource.MonitoringCase, ["monitoring-requests"] = SyncResource.MonitoringRequest,
        ["receivables"] = SyncResource.Charge, ["billing"] = SyncResource.Charge,
        // Calendar events and the inbox show CASE_EVENT rows, which come with the case feed.
        ["events"] = SyncResource.Case, ["inbox"] = SyncResource.Case,
    };

    public static IReadOnlyList<SyncResource> PullOrder { get; } = Resources.Select(item => item.Resource).ToArray();
    public static IReadOnlyList<SyncResource> PushOrder { get; } = PullOrder;

    private static Info Of(SyncResource resource) => Resources.First(item => item.Resource == resource);

    /// <summary>
    /// The resource named by a queue entity kind, an inbox key, a revocation kind, an enum name or
    /// a menu tag; null for anything else.
    /// </summary>
    public static SyncResource? Parse(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        foreach (var item in Resources)
            if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Resource.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return item.Resource;
        return MenuTags.TryGetValue(name, out var tagged) ? tagged : null;
    }

    public static string PathKey(SyncResource resource) => Of(resource).Key;
    public static string EntityKind(SyncResource resource) => Of(resource).Key;
    public static string ApiPath(SyncResource resource) => "/sync/v1/" + Of(resource).Key;
    public static string Title(SyncResource resource) => Of(resource).Title;
    public static bool IsReadOnly(SyncResource resource) => Of(resource).ReadOnly;
    public static string Table(SyncResource resource) => Of(resource).Table;

    public static SyncResource? ForLocalTable(string table) =>
        Resources.FirstOrDefault(item => string.Equals(item.Table, table, StringComparison.OrdinalIgnoreCase))?.Resource;
}

public static class SyncSchema
{
    /// <summary>The synchronized root tables, which carry usn.</summary>
    public static IEnumerable<string> UsnTables => SyncResourcesCatalog.PullOrder.Select(SyncResourcesCatalog.Table);
}
