/*
 * Reads and writes the open workspace's cases through LocalRows, using the path of
 * LocalWorkspace.Current on each call. CaseItem objects are built from two queries, one for cases
 * and one for their participants grouped by case guid; events and stages have queries of their
 * own. Every write runs in one LocalRows.WriteAsync callback and raises Changed once that call
 * returns. Writes to participants, events and stages first check that the case exists, then call
 * TouchAsync on the case row. Where the user chose an access level, the column is passed to
 * FieldAuthority.MarkAsync.
 */
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Cases;

/// <summary>
/// Cases of the open workspace: CASE_DATA with its participants (CASE_PERSON), stages
/// (CASE_STAGE) and events (CASE_EVENT). Deletes hide rows (isDeleted); nothing cascades.
/// </summary>
public sealed class LocalCaseService
{
    /// <summary>
    /// A shared instance; Changed is raised on it, so listeners subscribe to this object.
    /// </summary>
    public static LocalCaseService Current { get; } = new();

    /// <summary>Raised after every write, on any thread.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Read on every access, so the next call after the workspace is switched uses the new file.
    /// </summary>
    private static string Path => LocalWorkspace.Current.FilePath;

    /// <summary>
    /// Shared by the case queries; a new CaseItem field needs its column here as well as in
    /// ReadCase and Values.
    /// </summary>
    private const string CaseColumns = "c.guid, c.title, c.description, c.code, c.statusNum, c.numberInCourt, c.uid, c.link, c.path, c.persAccount, "
        + "c.start, c.finish, c.debtPeriodBeg, c.debtPeriodEnd, c.basicDebt, c.fineDebt, c.overhaulDebt, c.overhaulFineDebt, c.accessNum, "
        + "c.denySync, c.created, c.updated";

    /// <summary>
    /// The LEFT JOIN keeps participants whose person row is missing; ReadParticipant then shows a
    /// "not found" name. It ends without ORDER BY or a semicolon so that callers can append
    /// filters.
    /// </summary>
    private const string ParticipantSql = """
        SELECT cp.guid, cp.caseGuid, cp.personGuid, cp.typeName, cp.availableToPerson, cp.notes,
               p.typeNum, p.lastName, p.firstName, p.secondName, p.publicName, p.fullName, p.avatarURL
          FROM CASE_PERSON cp LEFT JOIN PERSON_DATA p ON p.guid = cp.personGuid COLLATE NOCASE
         WHERE COALESCE(cp.isDeleted, 0) = 0
        """;

    public Task<IReadOnlyList<CaseItem>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<CaseItem>>(Path, async (connection, token) => await LoadAsync(connection, null, null, token), cancellationToken);

    /// <summary>Null for a blank, unknown or deleted guid.</summary>
    public async Task<CaseItem?> GetAsync(string guid, CancellationToken cancellationToken = default) =>
        string.IsNullOrWhiteSpace(guid) ? null
        : (await LocalRows.ReadAsync(Path, (connection, token) => LoadAsync(connection, null, guid, token), cancellationToken)).FirstOrDefault();

    private static async Task<List<CaseItem>> LoadAsync(SqliteConnection connection, SqliteTransaction? transaction, string? guid, CancellationToken token)
    {
        // Without a guid, all live cases are loaded.
        var filter = guid is null ? "" : " AND c.guid = $guid COLLATE NOCASE";
        // Most recently updated first, falling back to the creation time; rows with neither sort
        // last as 0, and ties put the newest rowid first.
        var cases = await LocalRows.QueryAsync(connection, transaction,
            $"SELECT {CaseColumns} FROM CASE_DATA c WHERE COALESCE(c.isDeleted, 0) = 0{filter} ORDER BY COALESCE(c.updated, c.created, 0) DESC, c.rowid DESC;",
            ReadCase, token, ("$guid", guid));
        // Without a guid, this also loads participants of deleted cases; they are simply never
        // looked up. The lookup matches case guids ignoring case.
        var participants = (await LocalRows.QueryAsync(connection, transaction,
            ParticipantSql + (guid is null ? "" : " AND cp.caseGuid = $guid COLLATE NOCASE") + " ORDER BY cp.rowid;", ReadParticipant, token, ("$guid", guid)))
            .ToLookup(item => item.CaseGuid, StringComparer.OrdinalIgnoreCase);
        // A case with no participants gets an empty list, because the lookup returns an empty
        // sequence for a missing key.
        foreach (var item in cases) item.Participants = participants[item.Guid].ToList();
        return cases;
    }

    /// <summary>
    /// A NULL code or status falls back to "other" or Opened. An unknown statusNum becomes an
    /// undefined enum value, which displays as "not set". The REAL debt columns are cast to
    /// decimal; a value outside decimal's range would throw OverflowException.
    /// </summary>
    private static CaseItem ReadCase(Row row) => new()
    {
        Guid = row.Str("guid"),
        Title = row.Str("title"),
        Description = row.Str("description"),
        Code = row.Text("code") ?? "lm.v1.other",
        Status = (CaseStatus)(row.Int("statusNum") ?? (int)CaseStatus.Opened),
        NumberInCourt = row.Str("numberInCourt"),
        Uid = row.Text("uid"),
        Link = row.Str("link"),
        Path = row.Text("path"),
        PersAccount = row.Text("persAccount"),
        Start = row.Date("start"),
        Finish = row.Date("finish"),
        DebtPeriodBegin = row.Date("debtPeriodBeg"),
        DebtPeriodEnd = row.Date("debtPeriodEnd"),
        BasicDebt = (decimal)(row.Real("basicDebt") ?? 0),
        FineDebt = (decimal)(row.Real("fineDebt") ?? 0),
        OverhaulDebt = (decimal)(row.Real("overhaulDebt") ?? 0),
        OverhaulFineDebt = (decimal)(row.Real("overhaulFineDebt") ?? 0),
        AccessNum = row.Int("accessNum"),
        DenySync = row.Bool("denySync"),
        CreatedAt = row.Unix("created"),
        UpdatedAt = row.Unix("updated"),
    };

    /// <summary>
    /// The name counts as not found only when all four person columns are NULL, which is what the
    /// LEFT JOIN produces for a missing person.
    /// </summary>
    private static CasePerson ReadParticipant(Row row) => new()
    {
        Guid = row.Str("guid"),
        CaseGuid = row.Str("caseGuid"),
        PersonGuid = row.Text("personGuid"),
        Role = row.Str("typeName"),
        AvailableToPerson = row.Int("availableToPerson") ?? 0,
        Notes = row.Text("notes"),
        PersonName = row.IsNull("typeNum") && row.IsNull("fullName") && row.IsNull("lastName") && row.IsNull("publicName")
            ? "Контакт не найден"
            : PersonNames.Display(PersonNames.TypeOf(row.Long("typeNum")), row.Text("lastName"), row.Text("firstName"), row.Text("secondName"),
                row.Text("publicName"), row.Text("fullName")),
        AvatarUrl = row.Text("avatarURL"),
    };

    /// <summary>Creates the case (keeping its guid) and, when given, its client participant.</summary>
    public async Task<CaseItem> CreateAsync(CaseItem item, CasePerson? initialParticipant, string author)
    {
        Validate(item);
        // The guid is kept as set at construction, so participants made beforehand already refer
        // to it.
        if (string.IsNullOrWhiteSpace(item.Guid)) item.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            var values = Values(item);
            values["guid"] = item.Guid;
            await LocalRows.InsertAsync(connection, transaction, "CASE_DATA", RowKind.Root, values, author, token);
            // A new case always carries the access level chosen for it.
            if (item.AccessNum is not null)
                await FieldAuthority.MarkAsync(connection, transaction, "CASE_DATA", item.Guid, "accessNum", token);
            // An initial participant without a person is skipped silently; a blank role becomes
            // the client role.
            if (initialParticipant is not null && !string.IsNullOrWhiteSpace(initialParticipant.PersonGuid))
            {
                initialParticipant.CaseGuid = item.Guid;
                if (string.IsNullOrWhiteSpace(initialParticipant.Role)) initialParticipant.Role = "Клиент";
                await InsertParticipantAsync(connection, transaction, initialParticipant, author, token);
            }
            return true;
        });
        // Raised only after the write returns; an exception inside skips it.
        Changed?.Invoke(this, EventArgs.Empty);
        // Reloaded so that participant names and timestamps come from the database.
        return await GetAsync(item.Guid) ?? item;
    }

    /// <summary>Saves the case's own fields; participants change through their own calls.</summary>
    public async Task<CaseItem> SaveAsync(CaseItem item, string author)
    {
        Validate(item);
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            // The existence check makes the update's own boolean result unneeded, so it is ignored
            // below.
            if (!await LocalRows.ExistsAsync(connection, transaction, "CASE_DATA", item.Guid, token))
                throw new CaseWriteException("Дело не найдено: возможно, оно удалено.");
            await LocalRows.UpdateAsync(connection, transaction, "CASE_DATA", RowKind.Root, item.Guid, Values(item), author, token);
            // The column is marked only when the user chose the access level, whereas CreateAsync
            // marks it whenever one is set.
            if (item.AccessAuthoritative)
                await FieldAuthority.MarkAsync(connection, transaction, "CASE_DATA", item.Guid, "accessNum", token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        return await GetAsync(item.Guid) ?? item;
    }

    /// <summary>Makes the person the case's only client; null removes the client.</summary>
    public async Task SetClientAsync(string caseGuid, string? personGuid, string author)
    {
        await LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            await RequireCaseAsync(connection, transaction, caseGuid, token);
            // Reads every live participant of the case and keeps those in the client role.
            var clients = (await LocalRows.QueryAsync(connection, transaction, ParticipantSql + " AND cp.caseGuid = $case COLLATE NOCASE;",
                ReadParticipant, token, ("$case", caseGuid))).Where(item => CaseRoles.IsClient(item.Role)).ToList();
            // Removes each client who is not the chosen person. With clients A and B, choosing B
            // deletes A and keeps B without inserting anything; passing null deletes every client.
            foreach (var client in clients.Where(item => !string.Equals(item.PersonGuid, personGuid, StringComparison.OrdinalIgnoreCase)))
                await LocalRows.SoftDeleteAsync(connection, transaction, "CASE_PERSON", RowKind.Child, client.Guid, author, token);
            // Inserts only when the person is not already a client, so repeating the call adds no
            // duplicate.
            if (!string.IsNullOrWhiteSpace(personGuid) && clients.All(item => !string.Equals(item.PersonGuid, personGuid, StringComparison.OrdinalIgnoreCase)))
                await InsertParticipantAsync(connection, transaction, new CasePerson { CaseGuid = caseGuid, PersonGuid = personGuid, Role = "Клиент" }, author, token);
            await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", caseGuid, author, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Soft-deletes only the case row, with no existence check. Its events drop out of the event
    /// queries, which join on a live case, but stage rows stay and ListStagesAsync still returns
    /// them.
    /// </summary>
    public Task DeleteAsync(string caseGuid, string author) =>
        WriteAsync((connection, transaction, token) => LocalRows.SoftDeleteAsync(connection, transaction, "CASE_DATA", RowKind.Root, caseGuid, author, token));

    public Task AddParticipantAsync(CasePerson participant, string author) =>
        WriteAsync(async (connection, transaction, token) =>
        {
            // The validation runs inside the write callback, so a failure raises the exception
            // before any row is written. No duplicate check is made: the same person can be added
            // twice in the same role.
            if (string.IsNullOrWhiteSpace(participant.PersonGuid)) throw new CaseWriteException("Выберите контакт.");
            if (string.IsNullOrWhiteSpace(participant.Role)) throw new CaseWriteException("Выберите роль.");
            await RequireCaseAsync(connection, transaction, participant.CaseGuid, token);
            await InsertParticipantAsync(connection, transaction, participant, author, token);
            await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", participant.CaseGuid, author, token);
            return true;
        });

    public Task DeleteParticipantAsync(string participantGuid, string author) =>
        DeleteChildAsync("CASE_PERSON", participantGuid, author);

    /// <summary>
    /// Sorted by the stored eventDate text, then by insertion order.
    /// </summary>
    public Task<IReadOnlyList<CaseEvent>> ListEventsAsync(string caseGuid, CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<CaseEvent>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, EventSql + " AND e.caseGuid = $case COLLATE NOCASE ORDER BY e.eventDate, e.rowid;",
                ReadEvent, token, ("$case", caseGuid)), cancellationToken);

    /// <summary>
    /// Undated stages sort last, because '9999' sorts after any date text that starts with a
    /// four-digit year. This query does not join CASE_DATA, so stages of a deleted case are still
    /// returned.
    /// </summary>
    public Task<IReadOnlyList<CaseStage>> ListStagesAsync(string caseGuid, CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<CaseStage>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, """
                SELECT guid, caseGuid, stageName, instance, dateActBeg, dateActEnd, numberInCourt, notes FROM CASE_STAGE
                 WHERE caseGuid = $case COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0 ORDER BY COALESCE(dateActBeg, '9999'), rowid;
                """, ReadStage, token, ("$case", caseGuid)), cancellationToken);

    /// <summary>Events of live cases with a date, each with its case's number or title.</summary>
    public Task<IReadOnlyList<(CaseEvent Event, string? CaseNumber)>> ListDatedEventsAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<(CaseEvent, string?)>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, EventSql + " AND e.eventDate IS NOT NULL ORDER BY e.eventDate;",
                row => (ReadEvent(row), row.Text("caseNumber") ?? row.Text("caseTitle")), token), cancellationToken);

    /// <summary>
    /// The inner join hides events of deleted or missing cases. A blank court number becomes NULL,
    /// so ListDatedEventsAsync falls back to the case title. codeLabel comes from the workspace's
    /// REF_CASEEVENT table.
    /// </summary>
    private const string EventSql = """
        SELECT e.guid, e.caseGuid, e.eventCode, e.eventDate, e.notes, e.isPlanned, e.actualDate, e.outcomeCode, e.sourceType, e.sourceUrl,
               r.value AS codeLabel, NULLIF(trim(c.numberInCourt), '') AS caseNumber, c.title AS caseTitle
          FROM CASE_EVENT e JOIN CASE_DATA c ON c.guid = e.caseGuid COLLATE NOCASE AND COALESCE(c.isDeleted, 0) = 0
          LEFT JOIN REF_CASEEVENT r ON r.code = e.eventCode
         WHERE COALESCE(e.isDeleted, 0) = 0
        """;

    private static CaseEvent ReadEvent(Row row)
    {
        // Each read feeds the label cache, so EventCodeRef.Find later shows the workspace's title
        // for codes outside the built-in catalog.
        EventCodeRef.Remember(row.Str("eventCode"), row.Text("codeLabel"));
        return new CaseEvent
        {
            Guid = row.Str("guid"),
            CaseGuid = row.Str("caseGuid"),
            EventCode = row.Text("eventCode"),
            EventAt = row.DateTime("eventDate"),
            Notes = row.Str("notes"),
            IsPlanned = row.Bool("isPlanned"),
            ActualDate = row.Date("actualDate"),
            OutcomeCode = row.Text("outcomeCode"),
            SourceType = row.Text("sourceType") ?? "user",
            SourceUrl = row.Text("sourceUrl"),
        };
    }

    private static CaseStage ReadStage(Row row) => new()
    {
        Guid = row.Str("guid"),
        CaseGuid = row.Str("caseGuid"),
        StageName = row.Str("stageName"),
        Instance = row.Int("instance"),
        DateBegin = row.Date("dateActBeg"),
        DateEnd = row.Date("dateActEnd"),
        NumberInCourt = row.Text("numberInCourt"),
        Notes = row.Text("notes"),
    };

    public Task SaveEventAsync(CaseEvent item, string author) =>
        WriteAsync((connection, transaction, token) => SaveEventAsync(connection, transaction, item, author, token));

    public Task DeleteEventAsync(string eventGuid, string author) => DeleteChildAsync("CASE_EVENT", eventGuid, author);

    public Task SaveStageAsync(CaseStage item, string author) =>
        WriteAsync((connection, transaction, token) => SaveStageAsync(connection, transaction, item, author, token));

    public Task DeleteStageAsync(string stageGuid, string author) => DeleteChildAsync("CASE_STAGE", stageGuid, author);

    /// <summary>Adds monitoring's stages and events to the case.</summary>
    public Task ApplyProgressAsync(string caseGuid, CaseProgressDraft progress, string author) =>
        WriteAsync(async (connection, transaction, token) =>
        {
            // Stages and events are saved in one write callback. Each item's CaseGuid is
            // overwritten with the target case, and draft items carry fresh guids, so
            // UpsertChildAsync inserts them.
            foreach (var stage in progress.Stages)
            {
                stage.CaseGuid = caseGuid;
                await SaveStageAsync(connection, transaction, stage, author, token);
            }
            foreach (var item in progress.Events)
            {
                item.CaseGuid = caseGuid;
                await SaveEventAsync(connection, transaction, item, author, token);
            }
            return true;
        });

    private static async Task<bool> SaveEventAsync(SqliteConnection connection, SqliteTransaction transaction, CaseEvent item, string author, CancellationToken token)
    {
        // Both the event type and the date are required; ApplyProgressAsync items go through the
        // same checks.
        if (string.IsNullOrWhiteSpace(item.EventCode)) throw new CaseWriteException("Укажите тип события.");
        if (item.EventAt is null) throw new CaseWriteException("Укажите дату.");
        await RequireCaseAsync(connection, transaction, item.CaseGuid, token);
        // For a code outside the catalog this is the remembered label or the code itself.
        var label = EventCodeRef.Find(item.EventCode).Label;
        // INSERT OR IGNORE keeps the label already stored for a code, so an existing workspace
        // label is never overwritten from here.
        await LocalRows.ExecuteAsync(connection, transaction, "INSERT OR IGNORE INTO REF_CASEEVENT (code, value) VALUES ($code, $value);", token,
            ("$code", item.EventCode), ("$value", label));
        var values = new Dictionary<string, object?>
        {
            ["caseGuid"] = item.CaseGuid, ["eventCode"] = item.EventCode, ["eventDate"] = LocalRows.DateTimeText(item.EventAt),
            ["notes"] = item.Notes, ["isPlanned"] = item.IsPlanned ? 1 : 0, ["outcomeCode"] = string.IsNullOrWhiteSpace(item.OutcomeCode) ? null : item.OutcomeCode,
            ["sourceType"] = item.SourceType, ["sourceUrl"] = item.SourceUrl,
        };
        await UpsertChildAsync(connection, transaction, "CASE_EVENT", item.Guid, values, token);
        // Touches the case so that its modified time reflects the event; the result becomes the
        // callback's result.
        return await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", item.CaseGuid, author, token);
    }

    /// <summary>
    /// Only the case's existence is checked; a stage with no name, dates or instance is still
    /// saved, under the instance label.
    /// </summary>
    private static async Task<bool> SaveStageAsync(SqliteConnection connection, SqliteTransaction transaction, CaseStage item, string author, CancellationToken token)
    {
        await RequireCaseAsync(connection, transaction, item.CaseGuid, token);
        var values = new Dictionary<string, object?>
        {
            ["caseGuid"] = item.CaseGuid, ["stageName"] = item.DisplayTitle, ["instance"] = item.Instance,
            ["dateActBeg"] = LocalRows.DateText(item.DateBegin), ["dateActEnd"] = LocalRows.DateText(item.DateEnd),
            ["numberInCourt"] = string.IsNullOrWhiteSpace(item.NumberInCourt) ? null : item.NumberInCourt.Trim(), ["notes"] = item.Notes,
        };
        await UpsertChildAsync(connection, transaction, "CASE_STAGE", item.Guid, values, token);
        return await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", item.CaseGuid, author, token);
    }

    /// <summary>
    /// Tries an update first and inserts only when no row matched. A blank guid is replaced with a
    /// fresh one in this local variable only, so the caller's item keeps its blank Guid. The actor
    /// passed to LocalRows is null for both calls.
    /// </summary>
    private static async Task UpsertChildAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string guid,
        Dictionary<string, object?> values, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(guid)) guid = Guid.NewGuid().ToString();
        if (!await LocalRows.UpdateAsync(connection, transaction, table, RowKind.Child, guid, values, null, token))
        {
            values["guid"] = guid;
            await LocalRows.InsertAsync(connection, transaction, table, RowKind.Child, values, null, token);
        }
    }

    private static async Task InsertParticipantAsync(SqliteConnection connection, SqliteTransaction transaction, CasePerson participant, string author, CancellationToken token)
    {
        // The generated guid is written back to the participant object, so the caller sees the
        // stored id.
        if (string.IsNullOrWhiteSpace(participant.Guid)) participant.Guid = Guid.NewGuid().ToString();
        var values = new Dictionary<string, object?>
        {
            ["guid"] = participant.Guid, ["caseGuid"] = participant.CaseGuid, ["personGuid"] = participant.PersonGuid,
            ["typeNum"] = CaseRoles.TypeNum(participant.Role), ["typeName"] = participant.Role, ["notes"] = participant.Notes,
        };
        // The access level is sent only once the user has chosen it.
        if (participant.AccessChosen) values["availableToPerson"] = participant.AvailableToPerson;
        // typeNum comes from the role's position in CaseRoles.Catalog; an unknown role is stored
        // as 0.
        await LocalRows.InsertAsync(connection, transaction, "CASE_PERSON", RowKind.Child, values, author, token);
        if (participant.AccessChosen)
            await FieldAuthority.MarkAsync(connection, transaction, "CASE_PERSON", participant.Guid, "availableToPerson", token);
    }

    /// <summary>
    /// The table name is interpolated, and it comes only from the three literal names the public
    /// delete methods pass. The case guid is read before the delete; when nothing was soft-deleted
    /// the callback returns false and the case is not touched.
    /// </summary>
    private Task DeleteChildAsync(string table, string guid, string author) =>
        WriteAsync(async (connection, transaction, token) =>
        {
            var caseGuid = await LocalRows.ScalarAsync(connection, transaction, $"SELECT caseGuid FROM \"{table}\" WHERE guid = $guid COLLATE NOCASE;",
                token, ("$guid", guid)) as string;
            if (!await LocalRows.SoftDeleteAsync(connection, transaction, table, RowKind.Child, guid, author, token)) return false;
            if (caseGuid is not null) await LocalRows.TouchAsync(connection, transaction, "CASE_DATA", caseGuid, author, token);
            return true;
        });

    private static async Task RequireCaseAsync(SqliteConnection connection, SqliteTransaction transaction, string caseGuid, CancellationToken token)
    {
        // A blank guid is rejected before any query runs.
        if (string.IsNullOrWhiteSpace(caseGuid) || !await LocalRows.ExistsAsync(connection, transaction, "CASE_DATA", caseGuid, token))
            throw new CaseWriteException("Дело не найдено: возможно, оно удалено.");
    }

    /// <summary>
    /// Changed is raised only when LocalRows.WriteAsync returns; an exception skips it.
    /// </summary>
    private async Task WriteAsync(Func<SqliteConnection, SqliteTransaction, CancellationToken, Task<bool>> work)
    {
        await LocalRows.WriteAsync(Path, work);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The title is the only required case field.
    /// </summary>
    private static void Validate(CaseItem item)
    {
        if (string.IsNullOrWhiteSpace(item.Title)) throw new CaseWriteException("Укажите название дела.");
    }

    /// <summary>
    /// Optional text is trimmed and blanks become NULL through Clean. The description is stored as
    /// is and the title is trimmed. Decimals are stored as double. The guid is left out, so the
    /// same dictionary serves both insert and update.
    /// </summary>
    private static Dictionary<string, object?> Values(CaseItem item)
    {
        string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return new()
        {
            ["title"] = item.Title.Trim(), ["description"] = item.Description, ["code"] = item.Code, ["statusNum"] = (int)item.Status,
            ["numberInCourt"] = Clean(item.NumberInCourt), ["uid"] = Clean(item.Uid), ["link"] = Clean(item.Link), ["path"] = Clean(item.Path),
            ["persAccount"] = Clean(item.PersAccount), ["start"] = LocalRows.DateText(item.Start), ["finish"] = LocalRows.DateText(item.Finish),
            ["debtPeriodBeg"] = LocalRows.DateText(item.DebtPeriodBegin), ["debtPeriodEnd"] = LocalRows.DateText(item.DebtPeriodEnd),
            ["basicDebt"] = (double)item.BasicDebt, ["fineDebt"] = (double)item.FineDebt, ["overhaulDebt"] = (double)item.OverhaulDebt,
            ["overhaulFineDebt"] = (double)item.OverhaulFineDebt, ["accessNum"] = item.AccessNum,
        };
    }
}
