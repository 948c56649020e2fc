using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Time;

/// <summary>Time entries of the open workspace (TIME_ENTRY), with their case and client.</summary>
public sealed class LocalTimeService
{
    public static LocalTimeService Current { get; } = new();

    public event EventHandler? Changed;

    private static string Path => LocalWorkspace.Current.FilePath;

    public Task<IReadOnlyList<TimeEntry>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<TimeEntry>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, """
                SELECT e.guid, e.entryDate, e.startMin, e.durationMin, e.billable, e.activityCode, e.description, e.source, e.authorGuid,
                       e.employerGuid, e.clientGuid, e.caseGuid, e.taskGuid, e.denySync, e.created, c.title AS caseTitle,
                       p.typeNum, p.lastName, p.firstName, p.secondName, p.publicName, p.fullName
                  FROM TIME_ENTRY e
                  LEFT JOIN CASE_DATA c ON c.guid = e.caseGuid COLLATE NOCASE
                  LEFT JOIN PERSON_DATA p ON p.guid = e.clientGuid COLLATE NOCASE
                 WHERE COALESCE(e.isDeleted, 0) = 0
                 ORDER BY e.entryDate DESC, COALESCE(e.startMin, -1) DESC, e.rowid DESC;
                """, row => new TimeEntry
                {
                    Guid = row.Str("guid"),
                    EntryDate = row.Date("entryDate") ?? DateOnly.FromDateTime(DateTime.Today),
                    StartMin = row.Int("startMin"),
                    DurationMin = row.Int("durationMin") ?? 0,
                    Billable = row.Bool("billable"),
                    ActivityCode = row.Text("activityCode"),
                    Description = row.Str("description"),
                    Source = row.Text("source") == "task" ? TimeEntrySource.Task : TimeEntrySource.Manual,
                    AuthorGuid = row.Text("authorGuid"),
                    EmployerGuid = row.Text("employerGuid"),
                    ClientGuid = row.Text("clientGuid"),
                    ClientName = row.IsNull("clientGuid") || (row.IsNull("typeNum") && row.IsNull("fullName")) ? null
                        : PersonNames.Display(PersonNames.TypeOf(row.Long("typeNum")), row.Text("lastName"), row.Text("firstName"),
                            row.Text("secondName"), row.Text("publicName"), row.Text("fullName")),
                    CaseGuid = row.Text("caseGuid"),
                    CaseTitle = row.Text("caseTitle"),
                    TaskGuid = row.Text("taskGuid"),
                    DenySync = row.Bool("denySync"),
                    CreatedAt = row.Unix("created"),
                }, token), cancellationToken);

    public async Task<TimeEntry> CreateAsync(TimeEntry item, string author)
    {
        Validate(item);
        item.AuthorGuid ??= string.IsNullOrWhiteSpace(author) ? null : author;
        if (string.IsNullOrWhiteSpace(item.Guid)) item.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            var values = Values(item);
            values["guid"] = item.Guid;
            await LocalRows.InsertAsync(connection, transaction, "TIME_ENTRY", RowKind.Root, values, author, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(item.Guid) ?? item;
    }

    public async Task<TimeEntry> SaveAsync(TimeEntry item, string author)
    {
        Validate(item);
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            if (!await LocalRows.ExistsAsync(connection, transaction, "TIME_ENTRY", item.Guid, token))
                throw new TimeWriteException("Запись времени не найдена: возможно, она удалена.");
            return await LocalRows.UpdateAsync(connection, transaction, "TIME_ENTRY", RowKind.Root, item.Guid, Values(item), author, token);
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(item.Guid) ?? item;
    }

    public async Task DeleteAsync(string guid, string author)
    {
        await LocalRows.WriteAsync(Path, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "TIME_ENTRY", RowKind.Root, guid, author, token));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<TimeEntry?> GetAsync(string guid) =>
        (await ListAsync()).FirstOrDefault(entry => string.Equals(entry.Guid, guid, StringComparison.OrdinalIgnoreCase));

    private static void Validate(TimeEntry item)
    {
        if (item.DurationMin <= 0) throw new TimeWriteException("Укажите длительность больше нуля.");
    }

    private static Dictionary<string, object?> Values(TimeEntry item)
    {
        string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
        return new()
        {
            ["entryDate"] = LocalRows.DateText(item.EntryDate), ["startMin"] = item.StartMin, ["durationMin"] = item.DurationMin,
            ["billable"] = item.Billable ? 1 : 0, ["activityCode"] = Clean(item.ActivityCode), ["description"] = item.Description,
            ["source"] = item.Source == TimeEntrySource.Task ? "task" : "manual", ["authorGuid"] = Clean(item.AuthorGuid),
            ["employerGuid"] = Clean(item.EmployerGuid), ["clientGuid"] = Clean(item.ClientGuid), ["caseGuid"] = Clean(item.CaseGuid),
            ["taskGuid"] = Clean(item.TaskGuid),
        };
    }
}
