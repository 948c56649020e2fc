/*
 * Lists, creates, saves and soft-deletes tasks in the workspace file named by
 * LocalWorkspace.Current.FilePath, working through the LocalRows helpers. Reads join each live
 * TASK_DATA row with its live case's title and with the earliest live TASK_PERSON row and its
 * person card, then sort the results in memory. A write first reconciles the bucket code. Inside
 * one LocalRows.WriteAsync call it then stores the task, the optional accessNum authority mark,
 * the executor row and an optional time entry. After that it raises Changed and returns the task
 * as freshly reloaded.
 */
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Tasks;

/// <summary>
/// Tasks of the open workspace: TASK_DATA (its case in parentGuid) with the executor as the first
/// live TASK_PERSON row. The bucket enum and the stored bucket code are kept in step on save.
/// </summary>
public sealed class LocalTaskService
{
    /// <summary>
    /// One shared instance, so that subscribers to Changed hear every write made through it.
    /// </summary>
    public static LocalTaskService Current { get; } = new();

    /// <summary>
    /// Raised only after a write or delete completes. A thrown TaskWriteException skips it.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Read on every call, so switching the current workspace redirects the next query or write.
    /// </summary>
    private static string Path => LocalWorkspace.Current.FilePath;

    /// <summary>
    /// The text has no closing semicolon, so that LoadAsync can append the case filter. A deleted
    /// case leaves CaseTitle null while parentGuid stays, and the MIN(rowid) subquery picks a
    /// single executor per task.
    /// </summary>
    private const string Sql = """
        SELECT t.guid, t.caption, t.message, t.location, t.start, t.finish, t.taskComplete, t.timeFact, t.parentGuid, t.accessNum, t.gtd_status,
               t.estimateExpected, t.created, t.updated, c.title AS caseTitle,
               tp.guid AS rowGuid, tp.personGuid, tp.typeNum AS personTypeNum,
               p.typeNum, p.lastName, p.firstName, p.secondName, p.publicName, p.fullName, p.avatarURL
          FROM TASK_DATA t
          LEFT JOIN CASE_DATA c ON c.guid = t.parentGuid COLLATE NOCASE AND COALESCE(c.isDeleted, 0) = 0
          LEFT JOIN TASK_PERSON tp ON tp.rowid = (SELECT MIN(x.rowid) FROM TASK_PERSON x WHERE x.taskGuid = t.guid COLLATE NOCASE AND COALESCE(x.isDeleted, 0) = 0)
          LEFT JOIN PERSON_DATA p ON p.guid = tp.personGuid COLLATE NOCASE
         WHERE COALESCE(t.isDeleted, 0) = 0
        """;

    public Task<IReadOnlyList<TaskItem>> ListAsync(CancellationToken cancellationToken = default) => LoadAsync(null, cancellationToken);

    public Task<IReadOnlyList<TaskItem>> ListByCaseAsync(string caseGuid, CancellationToken cancellationToken = default) => LoadAsync(caseGuid, cancellationToken);

    /// <summary>
    /// OrderBy on "DueDate is null" puts false before true, so tasks with a due date come first.
    /// They are then ordered by date, start minute and caption. The $case parameter is bound even
    /// when the filter is absent.
    /// </summary>
    private static Task<IReadOnlyList<TaskItem>> LoadAsync(string? caseGuid, CancellationToken cancellationToken) =>
        LocalRows.ReadAsync<IReadOnlyList<TaskItem>>(Path, async (connection, token) =>
            (await LocalRows.QueryAsync(connection, null, Sql + (caseGuid is null ? ";" : " AND t.parentGuid = $case COLLATE NOCASE;"), Read, token, ("$case", caseGuid)))
            .OrderBy(item => item.DueDate is null).ThenBy(item => item.DueDate).ThenBy(item => item.DueStartMin)
            .ThenBy(item => item.Caption, StringComparer.CurrentCultureIgnoreCase).ToList(), cancellationToken);

    private static TaskItem Read(Row row)
    {
        var start = row.DateTime("start");
        var finish = row.DateTime("finish");
        var code = row.Text("gtd_status");
        // Example: a start of 09:30 gives DueStartMin 570. With no TASK_PERSON row,
        // ParticipantTypeNum falls back to 2 and ExecutorName is empty.
        return new TaskItem
        {
            Guid = row.Str("guid"),
            Caption = row.Str("caption"),
            Message = row.Str("message"),
            Location = row.Str("location"),
            Start = start,
            Finish = finish,
            DueStartMin = start is { } s ? (int)s.TimeOfDay.TotalMinutes : null,
            DueEndMin = finish is { } f ? (int)f.TimeOfDay.TotalMinutes : null,
            CaseGuid = row.Text("parentGuid"),
            CaseTitle = row.Text("caseTitle"),
            GtdStatus = GtdStatusOption.FromDb(code),
            StoredGtdStatusCode = code,
            TaskComplete = row.Int("taskComplete") ?? 0,
            EstimateExpected = row.Int("estimateExpected") ?? 0,
            TimeFact = row.Real("timeFact") ?? 0,
            AccessNum = row.Int("accessNum"),
            ExecutorRowGuid = row.Text("rowGuid"),
            ExecutorGuid = row.Text("personGuid"),
            ParticipantTypeNum = row.Int("personTypeNum") ?? 2,
            ExecutorName = row.IsNull("personGuid") ? "" : PersonNames.Display(PersonNames.TypeOf(row.Long("typeNum")), row.Text("lastName"),
                row.Text("firstName"), row.Text("secondName"), row.Text("publicName"), row.Text("fullName")),
            ExecutorAvatarUrl = row.Text("avatarURL"),
            CreatedAt = row.Unix("created"),
            UpdatedAt = row.Unix("updated"),
        };
    }

    public Task<TaskItem> CreateAsync(TaskItem item, string author) => WriteAsync(item, author, isNew: true);

    public Task<TaskItem> SaveAsync(TaskItem item, string author) => WriteAsync(item, author, isNew: false);

    public async Task DeleteAsync(string guid, string author)
    {
        await LocalRows.WriteAsync(Path, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "TASK_DATA", RowKind.Root, guid, author, token));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<TaskItem> WriteAsync(TaskItem item, string author, bool isNew)
    {
        // The caption check comes before any change to the item. Reconcile and the new GUID then
        // alter the item even if the write later throws.
        if (string.IsNullOrWhiteSpace(item.Caption)) throw new TaskWriteException("Укажите название задачи.");
        Reconcile(item);
        if (string.IsNullOrWhiteSpace(item.Guid)) item.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            // The caption is trimmed, and a blank CaseGuid is stored as NULL, so the task is
            // detached from any case.
            var values = new Dictionary<string, object?>
            {
                ["caption"] = item.Caption.Trim(), ["message"] = item.Message, ["location"] = item.Location,
                ["start"] = LocalRows.DateTimeText(item.Start), ["finish"] = LocalRows.DateTimeText(item.Finish),
                ["taskComplete"] = item.TaskComplete, ["timeFact"] = item.TimeFact, ["parentGuid"] = string.IsNullOrWhiteSpace(item.CaseGuid) ? null : item.CaseGuid,
                ["accessNum"] = item.AccessNum, ["gtd_status"] = item.StoredGtdStatusCode, ["estimateExpected"] = item.EstimateExpected,
            };
            // A new task gets its GUID in the values. A save first requires the row to exist, and
            // if either check fails it throws TaskWriteException.
            if (isNew)
            {
                values["guid"] = item.Guid;
                await LocalRows.InsertAsync(connection, transaction, "TASK_DATA", RowKind.Root, values, author, token);
            }
            else if (!await LocalRows.ExistsAsync(connection, transaction, "TASK_DATA", item.Guid, token)
                     || !await LocalRows.UpdateAsync(connection, transaction, "TASK_DATA", RowKind.Root, item.Guid, values, author, token))
                throw new TaskWriteException("Задача не найдена: возможно, она удалена.");
            // Marks accessNum in the field-authority table only when the item asks for it.
            if (item.AccessAuthoritative)
                await FieldAuthority.MarkAsync(connection, transaction, "TASK_DATA", item.Guid, "accessNum", token);
            await SaveExecutorAsync(connection, transaction, item, token);
            // Each write with a FactSheet inserts another TIME_ENTRY with a new GUID. The entry is
            // billable, its description falls back to the caption when the note is blank, and its
            // source is "task".
            if (item.FactSheet is { } fact)
                await LocalRows.InsertAsync(connection, transaction, "TIME_ENTRY", RowKind.Root, new Dictionary<string, object?>
                {
                    ["guid"] = Guid.NewGuid().ToString(), ["entryDate"] = LocalRows.DateText(fact.Day), ["startMin"] = fact.StartMin,
                    ["durationMin"] = fact.DurationMin, ["billable"] = 1, ["description"] = string.IsNullOrWhiteSpace(fact.Note) ? item.Caption : fact.Note,
                    ["authorGuid"] = string.IsNullOrWhiteSpace(author) ? null : author, ["caseGuid"] = item.CaseGuid, ["taskGuid"] = item.Guid,
                    ["source"] = "task",
                }, author, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        // Reloads the whole list to return the stored form, with case title and executor name. It
        // falls back to the passed item when the task is not found.
        return (await ListAsync()).FirstOrDefault(task => string.Equals(task.Guid, item.Guid, StringComparison.OrdinalIgnoreCase)) ?? item;
    }

    /// <summary>
    /// The stored code follows the enum when they disagree (a task completed by the button), so
    /// the bucket survives a reload; a code the board does not know stays while the enum agrees.
    /// </summary>
    private static void Reconcile(TaskItem item)
    {
        // Example: GtdStatus is Done but the stored code maps to another bucket, or the code is
        // blank; the code is then replaced with Done's code, or with null if Find knows none. A
        // code that maps back to the same enum is kept as it is.
        if (GtdStatusOption.FromDb(item.StoredGtdStatusCode) != item.GtdStatus || string.IsNullOrWhiteSpace(item.StoredGtdStatusCode))
            item.StoredGtdStatusCode = GtdStatusOption.Find(item.GtdStatus)?.Code;
        // Done forces at least 100: 40 becomes 100, while 120 stays 120.
        if (item.GtdStatus == GtdStatus.Done) item.TaskComplete = Math.Max(item.TaskComplete, 100);
    }

    private static async Task SaveExecutorAsync(SqliteConnection connection, SqliteTransaction transaction, TaskItem item, CancellationToken token)
    {
        // With no executor chosen, the executor row loaded earlier, if there is one, is
        // soft-deleted, and nothing is inserted.
        if (string.IsNullOrWhiteSpace(item.ExecutorGuid))
        {
            if (!string.IsNullOrWhiteSpace(item.ExecutorRowGuid))
                await LocalRows.SoftDeleteAsync(connection, transaction, "TASK_PERSON", RowKind.Child, item.ExecutorRowGuid, null, token);
            return;
        }
        // isDeleted = 0 revives a soft-deleted row when the update reaches it.
        var values = new Dictionary<string, object?>
        {
            ["taskGuid"] = item.Guid, ["personGuid"] = item.ExecutorGuid, ["typeNum"] = item.ParticipantTypeNum,
            ["typeName"] = TaskPersonRoles.Label(item.ParticipantTypeNum), ["isDeleted"] = 0,
        };
        // When there is no row GUID, or the update reports failure, a row is inserted under a
        // fresh GUID. That GUID is written back to item.ExecutorRowGuid, so a repeated save
        // updates that same row.
        if (string.IsNullOrWhiteSpace(item.ExecutorRowGuid)
            || !await LocalRows.UpdateAsync(connection, transaction, "TASK_PERSON", RowKind.Child, item.ExecutorRowGuid, values, null, token))
        {
            values["guid"] = item.ExecutorRowGuid = Guid.NewGuid().ToString();
            await LocalRows.InsertAsync(connection, transaction, "TASK_PERSON", RowKind.Child, values, null, token);
        }
    }
}
