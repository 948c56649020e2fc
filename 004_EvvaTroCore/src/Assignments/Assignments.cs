using System.Globalization;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Assignments;

public sealed class AssignmentWriteException(string message) : Exception(message);

public static class AssignmentTargetTypes
{
    public static string Label(string targetType) => targetType switch { "task" => "Задача", "case" => "Дело", "case_stage" => "Стадия дела", _ => "Цель" };
}

public sealed class AssignmentEvent
{
    public string EventLabel { get; init; } = "";
    public string? Details { get; init; }
    public string? PersonName { get; init; }
    public string EventDateLabel { get; init; } = "";
}

/// <summary>An assignment (ASSIGNMENT_DATA): work one person gives another on a task, case or stage.</summary>
public sealed class AssignmentItem
{
    public string Guid { get; init; } = "";
    /// <summary>"pending", "accepted", "rejected", "completed" or "revoked".</summary>
    public string Status { get; init; } = "pending";
    public string TargetType { get; init; } = "";
    public string? TargetGuid { get; init; }
    /// <summary>Null when the target has been deleted.</summary>
    public string? TargetLabel { get; init; }
    public string? TargetCaseGuid { get; init; }
    public string? TargetCaseTitle { get; init; }
    public string? AssignedByGuid { get; init; }
    public string? AssignedToGuid { get; init; }
    public string AssignedByName { get; init; } = "—";
    public string AssignedToName { get; init; } = "—";
    public string? AssignedByAvatarUrl { get; init; }
    public string? AssignedToAvatarUrl { get; init; }
    public DateOnly? DueDate { get; init; }
    public int Priority { get; init; }
    public string? Message { get; init; }
    public string? ExpectedResult { get; init; }
    public string? RejectReason { get; init; }
    public string? RevokeReason { get; init; }
    public string? CompletionNote { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public IReadOnlyList<AssignmentEvent> Events { get; init; } = [];

    public string TargetLine => AssignmentTargetTypes.Label(TargetType) + ": " + (TargetLabel ?? "удалена");
    public string? CaseLine => TargetType == "case" ? null : TargetCaseTitle;
    public string DueLabel => DueDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "без срока";
    public string PriorityLabel => Priority switch { 2 => "Срочно", 1 => "Повышенный", _ => "Обычный" };
    public string StatusLabel => AssignmentRules.StatusLabel(Status);
}

public sealed class AssignmentCreateRequest
{
    public string TargetType { get; init; } = "";
    public string TargetGuid { get; init; } = "";
    public string AssignedToGuid { get; init; } = "";
    public DateOnly? DueDate { get; init; }
    public int Priority { get; init; }
    public string? Message { get; init; }
    public string? ExpectedResult { get; init; }
}

public static class AssignmentRules
{
    public static bool SamePerson(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string StatusLabel(string status) => status switch
    {
        "accepted" => "В работе", "rejected" => "Отклонено", "completed" => "Выполнено", "revoked" => "Отозвано", _ => "Ждёт ответа",
    };

    public static bool CanAccept(string status, string? me, string? assignedToGuid) => status == "pending" && SamePerson(me, assignedToGuid);
    public static bool CanReject(string status, string? me, string? assignedToGuid) => status == "pending" && SamePerson(me, assignedToGuid);
    public static bool CanComplete(string status, string? me, string? assignedToGuid) => status == "accepted" && SamePerson(me, assignedToGuid);
    public static bool CanRevoke(string status, string? me, string? assignedByGuid) => status is "pending" or "accepted" && SamePerson(me, assignedByGuid);

    /// <summary>Open ones first (overdue, then by due date and priority), finished ones after, newest first.</summary>
    public static int CompareList(AssignmentItem a, AssignmentItem b, DateOnly today)
    {
        static int Open(AssignmentItem item) => item.Status is "pending" or "accepted" ? 0 : 1;
        int Overdue(AssignmentItem item) => Open(item) == 0 && item.DueDate < today ? 0 : 1;
        var result = Open(a).CompareTo(Open(b));
        if (result == 0) result = Overdue(a).CompareTo(Overdue(b));
        if (result == 0 && Open(a) == 0) result = (a.DueDate ?? DateOnly.MaxValue).CompareTo(b.DueDate ?? DateOnly.MaxValue);
        if (result == 0) result = b.Priority.CompareTo(a.Priority);
        if (result == 0) result = Nullable.Compare(b.CreatedAt, a.CreatedAt);
        return result;
    }
}

/// <summary>Assignments of the workspace with their history (ASSIGNMENT_EVENT); kept in the file, not synchronized.</summary>
public sealed class LocalAssignmentService
{
    public static LocalAssignmentService Current { get; } = new();

    public event EventHandler? Changed;

    public Task<IReadOnlyList<AssignmentItem>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<AssignmentItem>>(LocalWorkspace.Current.FilePath, async (connection, token) => await LoadAsync(connection, null, null, token), cancellationToken);

    public async Task<AssignmentItem?> GetAsync(string guid) =>
        (await LocalRows.ReadAsync(LocalWorkspace.Current.FilePath, (connection, token) => LoadAsync(connection, null, guid, token))).FirstOrDefault();

    private static async Task<List<AssignmentItem>> LoadAsync(SqliteConnection connection, SqliteTransaction? transaction, string? guid, CancellationToken token)
    {
        var people = (await LocalRows.QueryAsync(connection, transaction, $"SELECT {LocalPersonService.Columns} FROM PERSON_DATA p;", LocalPersonService.Read, token))
            .ToDictionary(person => person.Guid, StringComparer.OrdinalIgnoreCase);
        string Name(string? person) => person is not null && people.TryGetValue(person, out var found) ? found.DisplayName : "—";
        var events = (await LocalRows.QueryAsync(connection, transaction, "SELECT * FROM ASSIGNMENT_EVENT ORDER BY created, rowid;", row => (Assignment: row.Str("assignmentGuid"),
            Event: new AssignmentEvent
            {
                EventLabel = row.Str("eventCode") switch
                {
                    "created" => "Поручено", "accepted" => "Принято", "rejected" => "Отклонено", "completed" => "Выполнено", "revoked" => "Отозвано", var other => other,
                },
                Details = row.Text("details"), PersonName = row.Text("personGuid") is { } person ? Name(person) : null,
                EventDateLabel = row.Unix("created")?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "",
            }), token)).ToLookup(item => item.Assignment, item => item.Event, StringComparer.OrdinalIgnoreCase);
        return await LocalRows.QueryAsync(connection, transaction, """
            SELECT a.*,
                   CASE a.targetType WHEN 'task' THEN t.caption WHEN 'case' THEN c.title WHEN 'case_stage' THEN s.stageName END AS targetLabel,
                   CASE a.targetType WHEN 'task' THEN t.parentGuid WHEN 'case' THEN c.guid WHEN 'case_stage' THEN s.caseGuid END AS targetCase
              FROM ASSIGNMENT_DATA a
              LEFT JOIN TASK_DATA t ON a.targetType = 'task' AND t.guid = a.targetGuid COLLATE NOCASE AND COALESCE(t.isDeleted, 0) = 0
              LEFT JOIN CASE_DATA c ON a.targetType = 'case' AND c.guid = a.targetGuid COLLATE NOCASE AND COALESCE(c.isDeleted, 0) = 0
              LEFT JOIN CASE_STAGE s ON a.targetType = 'case_stage' AND s.guid = a.targetGuid COLLATE NOCASE AND COALESCE(s.isDeleted, 0) = 0
             WHERE COALESCE(a.isDeleted, 0) = 0
            """ + (guid is null ? ";" : " AND a.guid = $guid COLLATE NOCASE;"), row => new AssignmentItem
        {
            Guid = row.Str("guid"), Status = row.Text("status") ?? "pending", TargetType = row.Str("targetType"), TargetGuid = row.Text("targetGuid"),
            TargetLabel = row.Text("targetLabel") is { Length: > 0 } label ? label : row.IsNull("targetLabel") ? null : "без названия",
            TargetCaseGuid = row.Text("targetCase"),
            TargetCaseTitle = row.Text("targetCase") is { } caseGuid ? Title(connection, transaction, caseGuid) : null,
            AssignedByGuid = row.Text("assignedByGuid"), AssignedToGuid = row.Text("assignedToGuid"),
            AssignedByName = Name(row.Text("assignedByGuid")), AssignedToName = Name(row.Text("assignedToGuid")),
            AssignedByAvatarUrl = row.Text("assignedByGuid") is { } by && people.TryGetValue(by, out var author) ? author.AvatarUrl : null,
            AssignedToAvatarUrl = row.Text("assignedToGuid") is { } to && people.TryGetValue(to, out var executor) ? executor.AvatarUrl : null,
            DueDate = row.Date("dueDate"), Priority = row.Int("priority") ?? 0, Message = row.Text("message"), ExpectedResult = row.Text("expectedResult"),
            RejectReason = row.Text("rejectReason"), RevokeReason = row.Text("revokeReason"), CompletionNote = row.Text("completionNote"),
            CreatedAt = row.Unix("created"), Events = events[row.Str("guid")].ToList(),
        }, token, ("$guid", guid));
    }

    private static string? Title(SqliteConnection connection, SqliteTransaction? transaction, string caseGuid)
    {
        using var command = LocalRows.Command(connection, transaction, "SELECT title FROM CASE_DATA WHERE guid = $guid COLLATE NOCASE;", ("$guid", caseGuid));
        return command.ExecuteScalar() as string;
    }

    /// <summary>Gives the assignment; the executor must be a person and the target must exist.</summary>
    public async Task<AssignmentItem> CreateAsync(AssignmentCreateRequest request, string? actorGuid, string databasePath)
    {
        if (string.IsNullOrWhiteSpace(actorGuid)) throw new AssignmentWriteException("Сначала выберите «Я в этой базе» в настройках.");
        if (string.IsNullOrWhiteSpace(request.AssignedToGuid)) throw new AssignmentWriteException("Выберите исполнителя.");
        var table = request.TargetType switch { "task" => "TASK_DATA", "case" => "CASE_DATA", "case_stage" => "CASE_STAGE", _ => null }
            ?? throw new AssignmentWriteException("Неизвестная цель поручения.");
        var guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            if (!await LocalRows.ExistsAsync(connection, transaction, table, request.TargetGuid, token)) throw new AssignmentWriteException("Цель не найдена или уже удалена.");
            var type = await LocalRows.ScalarAsync(connection, transaction, "SELECT COALESCE(typeNum, 1) FROM PERSON_DATA WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                token, ("$guid", request.AssignedToGuid));
            if (type is not long typeNum) throw new AssignmentWriteException("Исполнитель не найден.");
            if (typeNum != (int)PersonType.Natural) throw new AssignmentWriteException("Исполнителем может быть только человек.");
            await LocalRows.InsertAsync(connection, transaction, "ASSIGNMENT_DATA", RowKind.Local, new Dictionary<string, object?>
            {
                ["guid"] = guid, ["targetType"] = request.TargetType, ["targetGuid"] = request.TargetGuid, ["assignedByGuid"] = actorGuid,
                ["assignedToGuid"] = request.AssignedToGuid, ["dueDate"] = LocalRows.DateText(request.DueDate), ["priority"] = Math.Clamp(request.Priority, 0, 2),
                ["message"] = request.Message, ["expectedResult"] = request.ExpectedResult, ["status"] = "pending",
            }, actorGuid, token);
            await AddEventAsync(connection, transaction, guid, "created", request.Message, actorGuid, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(guid) ?? throw new AssignmentWriteException("Поручение не сохранено.");
    }

    public Task<AssignmentItem> AcceptAsync(string guid, string actorGuid, string expectedStatus, string databasePath) =>
        MoveAsync(guid, actorGuid, expectedStatus, databasePath, "accepted", null, null, AssignmentRules.CanAccept, item => item.AssignedToGuid, "Принять поручение может только исполнитель, пока оно ждёт ответа.");

    public Task<AssignmentItem> RejectAsync(string guid, string actorGuid, string expectedStatus, string? reason, string databasePath) =>
        MoveAsync(guid, actorGuid, expectedStatus, databasePath, "rejected", "rejectReason", reason, AssignmentRules.CanReject, item => item.AssignedToGuid, "Отклонить поручение может только исполнитель, пока оно ждёт ответа.");

    public Task<AssignmentItem> CompleteAsync(string guid, string actorGuid, string expectedStatus, string? note, string databasePath) =>
        MoveAsync(guid, actorGuid, expectedStatus, databasePath, "completed", "completionNote", note, AssignmentRules.CanComplete, item => item.AssignedToGuid, "Отметить выполненным может только исполнитель принятого поручения.");

    public Task<AssignmentItem> RevokeAsync(string guid, string actorGuid, string expectedStatus, string? reason, string databasePath) =>
        MoveAsync(guid, actorGuid, expectedStatus, databasePath, "revoked", "revokeReason", reason, AssignmentRules.CanRevoke, item => item.AssignedByGuid, "Отозвать поручение может только его автор, пока оно не закрыто.");

    /// <summary>A status change: refused when the stored status is no longer the one the user saw, or the rules do not allow it.</summary>
    private async Task<AssignmentItem> MoveAsync(string guid, string actorGuid, string expectedStatus, string databasePath, string status, string? column, string? text,
        Func<string, string?, string?, bool> allowed, Func<AssignmentItem, string?> who, string refusal)
    {
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            var item = (await LoadAsync(connection, transaction, guid, token)).FirstOrDefault() ?? throw new AssignmentWriteException("Поручение не найдено.");
            if (item.Status != expectedStatus) throw new AssignmentWriteException("Поручение уже изменилось. Обновите список.");
            if (!allowed(item.Status, actorGuid, who(item))) throw new AssignmentWriteException(refusal);
            var values = new Dictionary<string, object?> { ["status"] = status };
            if (column is not null) values[column] = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            await LocalRows.UpdateAsync(connection, transaction, "ASSIGNMENT_DATA", RowKind.Local, guid, values, actorGuid, token);
            await AddEventAsync(connection, transaction, guid, status, text, actorGuid, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(guid) ?? throw new AssignmentWriteException("Поручение не найдено.");
    }

    private static Task<int> AddEventAsync(SqliteConnection connection, SqliteTransaction transaction, string assignment, string code, string? details, string person, CancellationToken token) =>
        LocalRows.ExecuteAsync(connection, transaction,
            "INSERT INTO ASSIGNMENT_EVENT (guid, assignmentGuid, eventCode, details, personGuid, created) VALUES ($guid, $assignment, $code, $details, $person, $now);", token,
            ("$guid", Guid.NewGuid().ToString()), ("$assignment", assignment), ("$code", code), ("$details", string.IsNullOrWhiteSpace(details) ? null : details.Trim()),
            ("$person", person), ("$now", LocalRows.Now));
}
