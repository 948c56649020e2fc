using System.Globalization;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Inbox;

/// <summary>A planned hearing or event that has passed without its outcome recorded.</summary>
public sealed class InboxItem
{
    public string EventGuid { get; init; } = "";
    public string CaseGuid { get; init; } = "";
    public string CaseLine { get; init; } = "";
    public string EventTitle { get; init; } = "";
    public string? Notes { get; init; }
    public DateTime When { get; init; }
    public IReadOnlyList<EventOutcome> Outcomes { get; init; } = [];
    public bool CanConfirm { get; set; }

    public int DaysAgo => Math.Max(0, (DateTime.Today - When.Date).Days);
    /// <summary>Waiting for more than a week.</summary>
    public bool IsStale => DaysAgo > 7;
    public string WhenLabel => When.ToString(When.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    public string DaysAgoLabel => DaysAgo switch { 0 => "сегодня", 1 => "вчера", _ => $"{DaysAgo} дн. назад" };
    public string SearchText => string.Join(" ", CaseLine, EventTitle, Notes);
}

/// <summary>Past planned events of live cases waiting for their outcome.</summary>
public sealed class LocalInboxService
{
    public static LocalInboxService Current { get; } = new();

    public event EventHandler? Changed;

    public Task<IReadOnlyList<InboxItem>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<InboxItem>>(LocalWorkspace.Current.FilePath, async (connection, token) =>
            (await LocalRows.QueryAsync(connection, null, """
                SELECT e.guid, e.caseGuid, e.eventCode, e.eventDate, e.notes, c.title, c.numberInCourt, r.value AS codeLabel
                  FROM CASE_EVENT e JOIN CASE_DATA c ON c.guid = e.caseGuid COLLATE NOCASE AND COALESCE(c.isDeleted, 0) = 0
                  LEFT JOIN REF_CASEEVENT r ON r.code = e.eventCode
                 WHERE COALESCE(e.isDeleted, 0) = 0 AND COALESCE(e.isPlanned, 0) = 1 AND COALESCE(e.outcomeCode, '') = ''
                   AND e.eventDate IS NOT NULL AND substr(e.eventDate, 1, 10) < $today
                 ORDER BY e.eventDate;
                """, row =>
                {
                    EventCodeRef.Remember(row.Str("eventCode"), row.Text("codeLabel"));
                    var number = row.Text("numberInCourt");
                    return new InboxItem
                    {
                        EventGuid = row.Str("guid"), CaseGuid = row.Str("caseGuid"), Notes = row.Text("notes") is { Length: > 0 } notes ? notes : null,
                        CaseLine = string.IsNullOrWhiteSpace(number) ? row.Str("title") : $"{row.Str("title")} · № {number}",
                        EventTitle = EventCodeRef.Find(row.Text("eventCode")).Label, When = row.DateTime("eventDate") ?? DateTime.Today,
                        Outcomes = EventCodeRef.Outcomes(row.Text("eventCode")),
                    };
                }, token, ("$today", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))), cancellationToken);

    /// <summary>Records what happened: the event gets its outcome and is no longer planned.</summary>
    public async Task SetOutcomeAsync(string eventGuid, string outcomeCode, string actorGuid, string databasePath)
    {
        if (string.IsNullOrWhiteSpace(outcomeCode)) throw new InvalidOperationException("Выберите исход.");
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            var caseGuid = await LocalRows.ScalarAsync(connection, transaction, "SELECT caseGuid FROM CASE_EVENT WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                token, ("$guid", eventGuid)) as string ?? throw new InvalidOperationException("Событие не найдено: возможно, оно удалено.");
            await LocalRows.UpdateAsync(connection, transaction, "CASE_EVENT", RowKind.Child, eventGuid,
                new Dictionary<string, object?> { ["outcomeCode"] = outcomeCode, ["isPlanned"] = 0 }, actorGuid, token);
            return await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", caseGuid, actorGuid, token);
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
