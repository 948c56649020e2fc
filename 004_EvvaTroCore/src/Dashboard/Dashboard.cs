/*
 * Builds the dashboard from the other local services. LoadAsync reads cases, tasks, dated events,
 * time entries, receivables and contacts one after another. It then derives the KPI tiles, top
 * clients, attention items, upcoming items and per-author workload from those lists in memory. The
 * result classes are init-only shapes holding text that is already formatted. Their Target
 * strings, such as "tasks:overdue", are returned for the caller to act on. Dates are compared with
 * the local DateTime.Today at load time, and numbers and dates are formatted with ru-RU.
 */
using System.Globalization;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Finance;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Tasks;
using EvvaTro.Core.Time;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Dashboard;

public sealed class DashboardKpi
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Value { get; init; } = "";
    public string Hint { get; init; } = "";
    public string Tooltip { get; init; } = "";
    public string? Target { get; init; }
}

public sealed class DashboardClientChip
{
    public string Name { get; init; } = "";
    public string? AvatarUrl { get; init; }
    public string CountLabel { get; init; } = "";
    /// <summary>"cases:client:" and the client's name, which the cases list searches for.</summary>
    public string Target { get; init; } = "";
}

public sealed class DashboardAttentionItem
{
    public string CaseGuid { get; init; } = "";
    public string CaseTitle { get; init; } = "";
    public string Headline { get; init; } = "";
    public string? Detail { get; init; }
    public string DueLabel { get; init; } = "";
    public string WhoLabel { get; init; } = "";
}

public sealed class DashboardUpcomingItem
{
    public string? TaskGuid { get; init; }
    public string? CaseGuid { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string WhenLabel { get; init; } = "";
    public string Day { get; init; } = "";
    public string Month { get; init; } = "";
    /// <summary>
    /// The sort key that LoadAsync orders upcoming items by; the visible labels are all derived
    /// from it in Upcoming.
    /// </summary>
    internal DateTime At { get; init; }
}

public sealed class DashboardWorkloadItem
{
    public string Name { get; init; } = "";
    public string HoursLabel { get; init; } = "";
}

/// <summary>
/// Every section defaults to empty, so a snapshot built without one still enumerates as an empty
/// sequence.
/// </summary>
public sealed class DashboardSnapshot
{
    public IEnumerable<DashboardKpi> Kpis { get; init; } = [];
    public IEnumerable<DashboardClientChip> Clients { get; init; } = [];
    public IEnumerable<DashboardAttentionItem> Attention { get; init; } = [];
    public IEnumerable<DashboardUpcomingItem> Upcoming { get; init; } = [];
    public IEnumerable<DashboardWorkloadItem> Workload { get; init; } = [];
    public ReceivablesSnapshot Receivables { get; init; } = new();
}

/// <summary>The dashboard counted from the workspace's cases, tasks, events, time, monitoring and money.</summary>
public sealed class LocalDashboardService
{
    /// <summary>
    /// Used for every count, the hours, the weekday names and the month names, so hours show a
    /// decimal comma.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static LocalDashboardService Current { get; } = new();

    public async Task<DashboardSnapshot> LoadAsync(int workloadDays, CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The loads run in sequence with the same token; a cancellation or failure in any one of
        // them fails the whole call.
        var cases = await LocalCaseService.Current.ListAsync(cancellationToken);
        var tasks = await LocalTaskService.Current.ListAsync(cancellationToken);
        var events = await LocalCaseService.Current.ListDatedEventsAsync(cancellationToken);
        var time = await LocalTimeService.Current.ListAsync(cancellationToken);
        var receivables = await LocalFinanceService.Current.ListReceivablesAsync(cancellationToken);
        // ToDictionary throws if two contacts share a guid ignoring case; the same holds for case
        // guids in the next line.
        var people = (await Contacts.LocalPersonService.Current.ListAsync(cancellationToken)).ToDictionary(person => person.Guid, StringComparer.OrdinalIgnoreCase);
        var titles = cases.ToDictionary(item => item.Guid, item => item.DisplayTitle, StringComparer.OrdinalIgnoreCase);

        var active = cases.Where(item => item.Status == CaseStatus.Opened).ToList();
        var overdue = tasks.Where(item => item.IsOverdue).ToList();
        var weekEnd = today.AddDays(7);
        // The window runs from today through six days ahead, because weekEnd is exclusive; only
        // events with a date and the code "court_hearing" count.
        var hearings = events.Where(item => item.Event.EventDate is { } date && date >= today && date < weekEnd && item.Event.EventCode == "court_hearing").ToList();
        // Read synchronously from the monitoring service's current state, not loaded here.
        var changes = LocalCourtMonitoringService.Current.GetCases().Count(item => item.HasChanges);
        // The window includes today: workloadDays 7 starts six days back and covers seven days,
        // and 1 means today only.
        var from = today.AddDays(-(workloadDays - 1));
        var recent = time.Where(item => item.EntryDate >= from).ToList();
        // Hours are summed minutes divided by 60, shown with at most one decimal; e.g. 150 minutes
        // gives "2,5".
        var kpis = new[]
        {
            new DashboardKpi { Key = "KpiCases", Title = "Дела в работе", Value = active.Count.ToString(Ru), Hint = $"всего дел: {cases.Count}", Tooltip = "Дела со статусом «В работе»", Target = "cases:inProgress" },
            new DashboardKpi { Key = "KpiOverdue", Title = "Просроченные задачи", Value = overdue.Count.ToString(Ru), Hint = $"открытых задач: {tasks.Count(item => !item.IsDone)}", Tooltip = "Задачи со сроком в прошлом", Target = "tasks:overdue" },
            new DashboardKpi { Key = "KpiHearings", Title = "Заседания на неделе", Value = hearings.Count.ToString(Ru), Hint = "ближайшие 7 дней", Tooltip = "Судебные заседания по делам", Target = "calendar" },
            new DashboardKpi { Key = "KpiMonitoring", Title = "Изменения в судах", Value = changes.ToString(Ru), Hint = "по последним проверкам", Tooltip = "Дела мониторинга с изменениями", Target = "monitoring" },
            new DashboardKpi { Key = "KpiTime", Title = "Учтено часов", Value = (recent.Sum(item => item.DurationMin) / 60.0).ToString("0.#", Ru), Hint = $"за {workloadDays} дн.", Tooltip = "Время по записям учёта", Target = "time" },
            new DashboardKpi { Key = "KpiReceivables", Title = "Дебиторка", Value = receivables.TotalLabel, Hint = "просрочено " + receivables.OverdueLabel, Tooltip = "Неоплаченные начисления", Target = "receivables" },
        };

        // Client participants with a person guid are taken from opened cases, grouped by guid
        // ignoring case and ordered by how often they appear, keeping the top 8. A client listed
        // twice in one case counts twice. Ties keep the order of first appearance, and name and
        // avatar come from each group's first row.
        var clients = active.SelectMany(item => item.Participants.Where(person => CaseRoles.IsClient(person.Role) && !string.IsNullOrWhiteSpace(person.PersonGuid)))
            .GroupBy(person => person.PersonGuid!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count()).Take(8)
            .Select(group => new DashboardClientChip
            {
                Name = group.First().PersonName, AvatarUrl = group.First().AvatarUrl, CountLabel = $"дел: {group.Count()}",
                Target = "cases:client:" + group.First().PersonName,
            }).ToList();

        // Overdue tasks whose case is in the case list come first, then past planned events
        // without an outcome. Because Take(10) follows Concat, events show only when fewer than 10
        // tasks qualify. An event with no date drops out, since the lifted comparison with today
        // is false.
        var attention = overdue.Where(item => item.CaseGuid is not null && titles.ContainsKey(item.CaseGuid))
            .Select(item => new DashboardAttentionItem
            {
                CaseGuid = item.CaseGuid!, CaseTitle = titles[item.CaseGuid!], Headline = item.DisplayCaption, Detail = string.IsNullOrWhiteSpace(item.Message) ? null : item.Message,
                DueLabel = "срок " + item.DueLabel, WhoLabel = string.IsNullOrWhiteSpace(item.ExecutorName) ? "без исполнителя" : item.ExecutorName,
            })
            .Concat(events.Where(item => item.Event.IsPlanned && string.IsNullOrWhiteSpace(item.Event.OutcomeCode) && item.Event.EventDate < today)
                .Select(item => new DashboardAttentionItem
                {
                    CaseGuid = item.Event.CaseGuid, CaseTitle = titles.GetValueOrDefault(item.Event.CaseGuid) ?? "", Headline = "Нет исхода: " + EventCodeRef.Find(item.Event.EventCode).Label,
                    DueLabel = item.Event.EventAt?.ToString("dd.MM.yyyy", Ru) ?? "", WhoLabel = item.CaseNumber ?? "",
                }))
            .Take(10).ToList();

        // The horizon is midnight 14 days ahead. A task due on that day qualifies, because its due
        // date at midnight equals the horizon, but a timed event later that day does not; events
        // from earlier today still pass the date test.
        var horizon = DateTime.Today.AddDays(14);
        var upcoming = tasks.Where(item => !item.IsDone && item.DueDate is { } due && due >= today && due.ToDateTime(TimeOnly.MinValue) <= horizon)
            .Select(item => Upcoming(item.DueDate!.Value.ToDateTime(TimeOnly.MinValue).AddMinutes(item.DueStartMin ?? 0), item.IsAllDay, item.DisplayCaption,
                item.CaseTitle ?? "Задача", item.Guid, item.CaseGuid))
            .Concat(events.Where(item => item.Event.EventAt is { } at && at.Date >= DateTime.Today && at <= horizon)
                .Select(item => Upcoming(item.Event.EventAt!.Value, item.Event.IsAllDay, EventCodeRef.Find(item.Event.EventCode).Label,
                    titles.GetValueOrDefault(item.Event.CaseGuid) ?? item.CaseNumber ?? "", null, item.Event.CaseGuid)))
            .OrderBy(item => item.At).Take(10).ToList();

        // Time entries are grouped by author guid ignoring case, with a missing author grouped
        // under an empty key. Any key not found among the contacts gets the no-author label, and
        // the list is sorted by total minutes, largest first.
        var workload = recent.GroupBy(item => item.AuthorGuid ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(group => (Name: people.TryGetValue(group.Key, out var person) ? person.DisplayName : "Автор не указан", Minutes: group.Sum(item => item.DurationMin)))
            .OrderByDescending(item => item.Minutes)
            .Select(item => new DashboardWorkloadItem { Name = item.Name, HoursLabel = (item.Minutes / 60.0).ToString("0.#", Ru) + " ч" }).ToList();

        return new DashboardSnapshot { Kpis = kpis, Clients = clients, Attention = attention, Upcoming = upcoming, Workload = workload, Receivables = receivables };
    }

    /// <summary>
    /// Shows the weekday alone for all-day items and the weekday with the time otherwise; Month
    /// drops any trailing dot of the ru-RU abbreviation.
    /// </summary>
    private static DashboardUpcomingItem Upcoming(DateTime at, bool allDay, string title, string subtitle, string? task, string? caseGuid) => new()
    {
        TaskGuid = task, CaseGuid = caseGuid, Title = title, Subtitle = subtitle, At = at,
        WhenLabel = allDay ? at.ToString("dddd", Ru) : at.ToString("dddd, HH:mm", Ru),
        Day = at.Day.ToString(Ru), Month = at.ToString("MMM", Ru).TrimEnd('.'),
    };
}
