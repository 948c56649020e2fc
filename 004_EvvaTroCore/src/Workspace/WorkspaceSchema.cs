/*
 * Builds and upgrades the SQLite schema of a workspace file from one fixed list of table
 * definitions. EnsureAsync switches the file to WAL. Then, inside one transaction, it creates each
 * listed table, adds any listed column the file lacks, creates the listed indexes and seeds the
 * single SYNC_WORKSPACE row with a workspace guid. Open builds the unpooled connection used here
 * and by callers. LocalWorkspace calls EnsureAsync(path) each time it opens a file, both at
 * startup and on a switch.
 */
using Microsoft.Data.Sqlite;

namespace EvvaTro.Core.Workspace;

/// <summary>
/// The workspace file's tables. The upper-case data tables keep the names and columns that the
/// Soltedex mappings use, so Core and sync share one schema; the SYNC_* tables hold the sync
/// bookkeeping. EnsureAsync is idempotent and also adds columns missing from an older file.
/// </summary>
public static class WorkspaceSchema
{
    /// <summary>
    /// Columns holds complete column definitions, each a name, then a space, then the type and
    /// clauses; QuoteColumn and the column loop split them at that first space. Constraints holds
    /// table-level clauses such as composite keys, which are used only when the table is first
    /// created.
    /// </summary>
    private sealed record Table(string Name, string[] Columns, string[] Constraints);

    /// <summary>
    /// These four columns are spread into many tables below. Adding one here gives it, on the next
    /// EnsureAsync, to every table that spreads Audit, in new and existing files alike.
    /// </summary>
    private static readonly string[] Audit = ["created INTEGER", "updated INTEGER", "createdBy TEXT", "updatedBy TEXT"];

    /// <summary>
    /// A synchronized root table: guid, usn (-1 or NULL = never synced), the local edit flag
    /// (0 clean, &gt;0 changed, 2 kept local), soft delete and the per-row exchange ban.
    /// </summary>
    private static Table Root(string name, string[] columns) => new(name,
        ["guid TEXT PRIMARY KEY NOT NULL", "usn INTEGER DEFAULT -1", "isChanged INTEGER DEFAULT 0",
         "isDeleted INTEGER DEFAULT 0", "denySync INTEGER DEFAULT 0", .. columns], []);

    /// <summary>
    /// A child table, synchronized inside its parent's record.
    /// </summary>
    private static Table Child(string name, string parentColumn, string[] columns) => new(name,
        ["guid TEXT PRIMARY KEY NOT NULL", parentColumn + " TEXT", "isChanged INTEGER DEFAULT 0", "isDeleted INTEGER DEFAULT 0", .. columns], []);

    /// <summary>
    /// Tables are created in array order. For a table already in the file, only missing columns are
    /// added. So changing a column's type or default here, dropping a column or adding a
    /// Constraints clause affects only newly created files. Entries built with new(...) instead of
    /// Root or Child lack the sync columns those helpers add, such as isChanged and usn.
    /// </summary>
    private static readonly Table[] Tables =
    [
        Root("PERSON_DATA", ["typeNum INTEGER", "fullName TEXT", "lastName TEXT", "firstName TEXT", "secondName TEXT",
            "publicName TEXT", "inn TEXT", "ogrn TEXT", "birthDate TEXT", "avatarURL TEXT", .. Audit, "notes TEXT",
            "formName TEXT", "importDate TEXT", "accessNum INTEGER",
            "opfCode TEXT", "countryName TEXT", "birthPlace TEXT"]),
        // Phones and e-mails of a person (channel "phone" or "email"); kept on this computer only.
        new("PERSON_CONTACT", ["guid TEXT PRIMARY KEY NOT NULL", "personGuid TEXT", "channel TEXT", "value TEXT", "kind TEXT",
            "isPrimary INTEGER DEFAULT 0", "note TEXT", "isDeleted INTEGER DEFAULT 0"], []),
        Root("CASE_DATA", ["title TEXT", "description TEXT", "start TEXT", "finish TEXT", "statusNum INTEGER", "code TEXT",
            "numberInCourt TEXT", "uid TEXT", "link TEXT", "accessNum INTEGER", "basicDebt REAL", "fineDebt REAL",
            "attention TEXT", .. Audit, "isPaymentLess INTEGER",
            "path TEXT", "persAccount TEXT", "debtPeriodBeg TEXT", "debtPeriodEnd TEXT", "overhaulDebt REAL", "overhaulFineDebt REAL"]),
        Child("CASE_PERSON", "caseGuid", ["personGuid TEXT", "typeNum INTEGER", "typeName TEXT", "notes TEXT", "availableToPerson INTEGER"]),
        Child("CASE_STAGE", "caseGuid", ["stageName TEXT", "numberInCourt TEXT", "dateActBeg TEXT", "dateActEnd TEXT",
            "instance INTEGER", "notes TEXT"]),
        Child("CASE_EVENT", "caseGuid", ["eventCode TEXT", "eventDate TEXT", "notes TEXT", "isPlanned INTEGER",
            "actualDate TEXT", "outcomeCode TEXT", "sourceType TEXT", "sourceUrl TEXT"]),
        Child("CASE_DEBT", "caseGuid", ["dateAct TEXT", "debit REAL", "credit REAL"]),
        new("REF_CASEEVENT", ["code TEXT NOT NULL UNIQUE", "value TEXT"], []),
        Root("CASE_DEADLINE", ["caseGuid TEXT", "deadlineTypeCode TEXT", "title TEXT", "label TEXT", "dueDate TEXT", "side TEXT",
            "severity TEXT", "status TEXT", "sourceEventGuid TEXT", "responsibleGuid TEXT", "notes TEXT", "isAuto INTEGER",
            "created INTEGER", "updated INTEGER"]),
        Root("TASK_DATA", ["caption TEXT", "message TEXT", "start TEXT", "finish TEXT", "taskComplete INTEGER", "timeFact REAL",
            "taskStatus INTEGER", "parentGuid TEXT", "accessNum INTEGER", "gtd_status TEXT", "code TEXT", .. Audit,
            "parentId INTEGER", "moveToAct INTEGER", "location TEXT", "estimateExpected INTEGER"]),
        Child("TASK_PERSON", "taskGuid", ["personGuid TEXT", "typeNum INTEGER", "typeName TEXT", "availableToPerson INTEGER"]),
        Root("TIME_ENTRY", ["entryDate TEXT", "durationMin INTEGER", "billable INTEGER", "activityCode TEXT", "description TEXT",
            "authorGuid TEXT", "caseGuid TEXT", "taskGuid TEXT", "created INTEGER", "updated INTEGER",
            "startMin INTEGER", "source TEXT", "employerGuid TEXT", "clientGuid TEXT"]),
        Root("AUTHORITY_DATA", ["kind TEXT", "number TEXT", "issueDate TEXT", "expiryDate TEXT", "status TEXT", "powers TEXT",
            "caseRefs TEXT", "taskRefs TEXT", "created INTEGER", "updated INTEGER", "principalGuid TEXT", "representativeGuid TEXT"]),
        Root("MONITORING_REQUEST_DATA", ["title TEXT", "uri TEXT", "filterPerson TEXT", "filterUID TEXT", "created INTEGER", "updated INTEGER",
            // Kept on this computer only: the request's kind, filters and schedule.
            "description TEXT", "kind INTEGER", "filterDirectCaseUrl TEXT", "filterCourtCode TEXT", "filterCourtName TEXT", "filterCourtUrl TEXT",
            "filterDateStart TEXT", "filterDateStop TEXT", "filterCaseType INTEGER", "isActive INTEGER DEFAULT 1", "intervalMinutes INTEGER DEFAULT 0",
            "nextCheckAt INTEGER", "lastCheckedAt INTEGER", "lastError TEXT", "checksWithoutChanges INTEGER DEFAULT 0"]),
        Root("MONITORING_CASE_DATA", ["caseUin TEXT", "caseNum TEXT", "caseGuid TEXT", "courtName TEXT", "created INTEGER", "updated INTEGER",
            "title TEXT", "status TEXT", "judge TEXT", "nextHearing TEXT", "participants TEXT", "sourceUrl TEXT", "hasChanges INTEGER DEFAULT 0"]),
        Root("MONITORING_REQUEST_CASE_RELATION", ["monitoringCaseGuid TEXT", "monitoringRequestGuid TEXT", "isBroken INTEGER"]),
        Root("MONITORING_RUN", ["monitoringRequestGuid TEXT", "source TEXT", "startedAt INTEGER", "finishedAt INTEGER",
            "status INTEGER", "errorMessage TEXT"]),
        Root("MONITORING_EVENT", ["monitoringRequestGuid TEXT", "monitoringCaseGuid TEXT", "kind TEXT", "detail TEXT", "occurredAt INTEGER",
            "title TEXT", "description TEXT", "caseNumber TEXT", "courtName TEXT", "sourceUrl TEXT"]),
        Root("MONITORING_CASE_TRACKS", ["monitoringCaseGuid TEXT", "trackShot TEXT", "trackIsFailure INTEGER", "trackPriorShot TEXT",
            "trackShotNumber INTEGER", "haveChanges INTEGER", "isProcessed INTEGER", "created INTEGER"]),
        Root("FINANCE_AGREEMENT", ["number TEXT", "date TEXT", "documentType TEXT", "currency TEXT", "start TEXT", "finish TEXT",
            "description TEXT", "parentGuid TEXT", .. Audit]),
        Child("FINANCE_AGREEMENT_PARTY", "agreementGuid", ["personGuid TEXT", "role TEXT", "isPrimary INTEGER", "isSignatory INTEGER",
            "signatoryBasis TEXT", "note TEXT", .. Audit]),
        Child("FINANCE_ENGAGEMENT", "agreementGuid", ["title TEXT", "subject TEXT", "scopeIncluded TEXT", "scopeExcluded TEXT",
            "status TEXT", "newMatterPolicy TEXT", "start TEXT", "finish TEXT", .. Audit]),
        Child("FINANCE_ENGAGEMENT_MATTER", "engagementGuid", ["caseGuid TEXT", "relationType TEXT", "note TEXT", .. Audit]),
        Child("FINANCE_FEE_COMPONENT", "engagementGuid", ["type TEXT", "title TEXT", "calculationBasis TEXT", "amount INTEGER",
            "rateDefault INTEGER", "currency TEXT", "fundingMode TEXT", "recurrencePeriod TEXT", "proration TEXT", "dueDays INTEGER",
            "unitName TEXT", "successCondition TEXT", "sortOrder INTEGER", "active INTEGER", .. Audit]),
        Child("FINANCE_FEE_COMPONENT_PARTY", "feeComponentGuid", ["personGuid TEXT", "role TEXT", "responsibility TEXT", "shareBps INTEGER", .. Audit]),
        Child("FINANCE_FEE_MODIFIER", "feeComponentGuid", ["kind TEXT", "valueType TEXT", "value INTEGER", "description TEXT", .. Audit]),
        Root("FINANCE_CHARGE", ["kind TEXT", "title TEXT", "sum INTEGER", "currency TEXT", "vatRate INTEGER", "vatSum INTEGER",
            "status TEXT", "dueDate TEXT", "periodStart TEXT", "periodEnd TEXT", "agreementGuid TEXT", "engagementGuid TEXT",
            "feeComponentGuid TEXT", "caseGuid TEXT", "caseStageGuid TEXT", "ownerGuid TEXT", "payerGuid TEXT", "paidSum INTEGER",
            "outstanding INTEGER", "state TEXT", "isOverdue INTEGER", "periodKey TEXT", "sourceType TEXT", "sourceGuid TEXT",
            "invoiceGuid TEXT", "actGuid TEXT", .. Audit]),
        Root("FINANCE_INVOICE", ["agreementGuid TEXT", "ownerGuid TEXT", "date TEXT", "dueDate TEXT", "currency TEXT", "number TEXT",
            "numberYear INTEGER", "sum INTEGER", "paidSum INTEGER", "paymentState TEXT", "isOverdue INTEGER", "status TEXT", .. Audit]),
        Root("FINANCE_ACT", ["agreementGuid TEXT", "ownerGuid TEXT", "date TEXT", "currency TEXT", "number TEXT", "numberYear INTEGER",
            "sum INTEGER", "status TEXT", "signedAt TEXT", .. Audit]),
        Root("FINANCE_PAYMENT", ["number TEXT", "date TEXT", "sum INTEGER", "direction TEXT", "method TEXT", "currency TEXT",
            "details TEXT", "description TEXT", "ownerGuid TEXT", "contractorGuid TEXT", "customerGuid TEXT", "creditedPartyGuid TEXT",
            "allocatedSum INTEGER", "unallocated INTEGER", "status TEXT", .. Audit]),
        Root("FINANCE_ALLOCATION", ["paymentGuid TEXT", "chargeGuid TEXT", "sum INTEGER", "note TEXT", .. Audit]),

        // Kept in the file, not synchronized: documents with their versions and templates, assignments with their history.
        new("DOCUMENT_DATA", ["guid TEXT PRIMARY KEY NOT NULL", "title TEXT", "docType TEXT", "number TEXT", "docDate TEXT", "description TEXT",
            "fileName TEXT", "direction INTEGER", "prepStatus INTEGER", "caseGuid TEXT", "templateGuid TEXT", .. Audit, "isDeleted INTEGER DEFAULT 0"], []),
        new("DOCUMENT_VERSION", ["guid TEXT PRIMARY KEY NOT NULL", "documentGuid TEXT", "number INTEGER", "fileName TEXT", "note TEXT", .. Audit,
            "isDeleted INTEGER DEFAULT 0"], []),
        new("DOCUMENT_TEMPLATE", ["guid TEXT PRIMARY KEY NOT NULL", "title TEXT", "description TEXT", "fileName TEXT", "category TEXT", "docType TEXT",
            "placeholders TEXT", "sourceTree TEXT", .. Audit, "isDeleted INTEGER DEFAULT 0"], []),
        new("ASSIGNMENT_DATA", ["guid TEXT PRIMARY KEY NOT NULL", "targetType TEXT", "targetGuid TEXT", "assignedByGuid TEXT", "assignedToGuid TEXT",
            "dueDate TEXT", "priority INTEGER", "message TEXT", "expectedResult TEXT", "status TEXT", "rejectReason TEXT", "revokeReason TEXT",
            "completionNote TEXT", .. Audit, "isDeleted INTEGER DEFAULT 0"], []),
        new("ASSIGNMENT_EVENT", ["guid TEXT PRIMARY KEY NOT NULL", "assignmentGuid TEXT", "eventCode TEXT", "details TEXT", "personGuid TEXT", "created INTEGER"], []),
        // Saved filter conditions per section; kept in the file, not synchronized.
        new("FILTER_PRESET", ["guid TEXT PRIMARY KEY NOT NULL", "section TEXT NOT NULL", "name TEXT NOT NULL", "rows TEXT", "created INTEGER"], []),

        // Sync bookkeeping. retryNotBefore must default to 0: enqueuing never sets it.
        new("SYNC_OUTBOX", ["id INTEGER PRIMARY KEY AUTOINCREMENT", "operationId TEXT NOT NULL UNIQUE", "entityKind TEXT NOT NULL",
            "entityGuid TEXT NOT NULL", "mutation TEXT NOT NULL", "payload TEXT NOT NULL", "baseUsn INTEGER", "command TEXT",
            "state TEXT NOT NULL DEFAULT 'pending'", "attempts INTEGER NOT NULL DEFAULT 0", "created INTEGER NOT NULL DEFAULT 0",
            "nextAttemptAt INTEGER NOT NULL DEFAULT 0", "retryNotBefore INTEGER NOT NULL DEFAULT 0", "lastError TEXT",
            "firstAttemptAt INTEGER"], []),
        new("SYNC_CONFLICT", ["id INTEGER PRIMARY KEY AUTOINCREMENT", "operationId TEXT", "entityKind TEXT NOT NULL",
            "entityGuid TEXT NOT NULL", "serverUsn INTEGER", "localPayload TEXT", "serverPayload TEXT", "detectedAt INTEGER",
            "resolution TEXT NOT NULL DEFAULT 'unresolved'", "resolvedAt INTEGER"], []),
        new("SYNC_INBOX", ["resource TEXT NOT NULL", "entityGuid TEXT NOT NULL", "usn INTEGER NOT NULL", "payload TEXT NOT NULL"],
            ["UNIQUE(resource, entityGuid)"]),
        new("SYNC_REVOKED", ["entityKind TEXT NOT NULL", "entityGuid TEXT NOT NULL", "reason TEXT", "usn INTEGER",
            "receivedAt INTEGER", "appliedAt INTEGER"], ["UNIQUE(entityKind, entityGuid)"]),
        new("SYNC_WORKSPACE", ["id INTEGER PRIMARY KEY CHECK(id = 1)", "state INTEGER NOT NULL DEFAULT 0", "serverUrl TEXT",
            "accountGuid TEXT", "personGuid TEXT", "pendingIdentityLocalGuid TEXT", "dismissedIdentityGuids TEXT",
            "workspaceGuid TEXT", "lastExchangeAt INTEGER", "actorGuid TEXT"], []),
        new("SYNC_STATE", ["resource TEXT PRIMARY KEY NOT NULL", "cursor TEXT", "snapshotDone INTEGER NOT NULL DEFAULT 0",
            "lastPulledAt INTEGER"], []),
        // The three-way-merge baseline (the server's row as last seen) and the fields the server
        // has supplied a value for.
        new("SYNC_BASE", ["tableName TEXT NOT NULL", "guid TEXT NOT NULL", "row TEXT NOT NULL"], ["PRIMARY KEY(tableName, guid)"]),
        new("SYNC_FIELD_AUTHORITY", ["tableName TEXT NOT NULL", "guid TEXT NOT NULL", "columnName TEXT NOT NULL"],
            ["PRIMARY KEY(tableName, guid, columnName)"]),
    ];

    /// <summary>
    /// Each entry is one table and one column in the form TABLE(column), parsed by the index loop
    /// in EnsureAsync. Both must exist in Tables: an unknown table or column makes CREATE INDEX
    /// throw, and the whole EnsureAsync transaction is then rolled back. The text between the
    /// brackets becomes one quoted name, so an entry cannot list several columns.
    /// </summary>
    private static readonly string[] Indexes =
    [
        "CASE_PERSON(caseGuid)", "CASE_PERSON(personGuid)", "CASE_STAGE(caseGuid)", "CASE_EVENT(caseGuid)", "CASE_DEBT(caseGuid)",
        "TASK_DATA(parentGuid)", "PERSON_CONTACT(personGuid)", "TASK_PERSON(taskGuid)", "TIME_ENTRY(caseGuid)", "FINANCE_CHARGE(agreementGuid)",
        "FINANCE_ALLOCATION(paymentGuid)", "DOCUMENT_VERSION(documentGuid)", "ASSIGNMENT_EVENT(assignmentGuid)", "FINANCE_ALLOCATION(chargeGuid)", "SYNC_OUTBOX(entityGuid)", "SYNC_CONFLICT(entityGuid)",
    ];

    /// <summary>
    /// A connection to the workspace file, not yet opened; the caller opens and disposes it.
    /// Only create makes a missing file; otherwise opening one fails.
    /// </summary>
    public static SqliteConnection Open(string path, bool create = false) => new(new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        DefaultTimeout = 30,
        Pooling = false,
    }.ToString());

    /// <summary>
    /// Opens or creates the file and creates every missing table, column and index.
    /// </summary>
    public static async Task EnsureAsync(string path, CancellationToken cancellationToken = default)
    {
        // This overload always passes create: true, so it makes a missing file.
        // LocalWorkspace.OpenAsync checks that the file exists before calling it when no new file
        // was asked for.
        await using var connection = Open(path, create: true);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The connection is disposed on return, and with Pooling off, the file is not kept open
        // once the schema work ends.
        await EnsureAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Works on a connection the caller has already opened and still owns; it is not disposed here.
    /// Every table, column, index and row change goes into one transaction. They are committed
    /// together, or, if any statement throws, the uncommitted transaction is rolled back when it is
    /// disposed.
    /// </summary>
    public static async Task EnsureAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        // Runs before the transaction begins because SQLite cannot switch into WAL inside a
        // transaction. The WAL mode is stored in the file, so later connections use it too.
        await ExecuteAsync(connection, "PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var table in Tables)
        {
            // Column names are quoted by QuoteColumn. Constraints follow them unchanged, so
            // SYNC_BASE, for example, ends with PRIMARY KEY(tableName, guid).
            var definitions = table.Columns.Select(QuoteColumn).Concat(table.Constraints);
            // IF NOT EXISTS makes this do nothing for a table already in the file, and that
            // table's existing definition is not compared with the one here.
            await ExecuteAsync(connection, $"CREATE TABLE IF NOT EXISTS \"{table.Name}\" ({string.Join(", ", definitions)});",
                cancellationToken, transaction).ConfigureAwait(false);
            // Read after the CREATE, so for a table made just now every listed column already
            // exists and the loop below adds nothing. The set ignores case, as SQLite does for
            // column names.
            var existing = await ColumnsAsync(connection, table.Name, transaction, cancellationToken).ConfigureAwait(false);
            foreach (var column in table.Columns)
            {
                // The name is the text up to the first space, so isChanged INTEGER DEFAULT 0 gives
                // isChanged.
                var name = column.Split(' ')[0];
                // A key column cannot be added to an existing table; every other missing one is.
                if (existing.Contains(name) || column.Contains("PRIMARY KEY") || column.Contains("UNIQUE")) continue;
                // The added column keeps its full definition, including any DEFAULT, so existing
                // rows take that default. Adding isChanged INTEGER DEFAULT 0, for example, gives
                // every older row 0.
                await ExecuteAsync(connection, $"ALTER TABLE \"{table.Name}\" ADD COLUMN {QuoteColumn(column)};",
                    cancellationToken, transaction).ConfigureAwait(false);
            }
        }
        foreach (var index in Indexes)
        {
            // For CASE_PERSON(caseGuid), the table is CASE_PERSON and the column is caseGuid,
            // which gives the index IX_CASE_PERSON_caseGuid. An entry without a bracket makes
            // IndexOf return -1, and the range throws.
            var table = index[..index.IndexOf('(')];
            var column = index[(index.IndexOf('(') + 1)..^1];
            // An existing index is matched by name only, so an index already named this way is
            // kept as it is.
            await ExecuteAsync(connection, $"CREATE INDEX IF NOT EXISTS \"IX_{table}_{column}\" ON \"{table}\" (\"{column}\");",
                cancellationToken, transaction).ConfigureAwait(false);
        }
        // The CHECK on id lets SYNC_WORKSPACE hold only row 1. OR IGNORE leaves an existing row
        // and its state untouched.
        await ExecuteAsync(connection, "INSERT OR IGNORE INTO SYNC_WORKSPACE (id, state) VALUES (1, 0);", cancellationToken, transaction).ConfigureAwait(false);
        // A new guid is made on every call but stored only while workspaceGuid is NULL, so once a
        // file has a workspace guid, this statement never changes it.
        await ExecuteAsync(connection, "UPDATE SYNC_WORKSPACE SET workspaceGuid = $guid WHERE id = 1 AND workspaceGuid IS NULL;",
            cancellationToken, transaction, Guid.NewGuid().ToString()).ConfigureAwait(false);
        // Nothing above takes effect until this commit. A cancellation or failure before it leaves
        // the file's tables, columns and indexes as they were.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the name in double quotes and keeps the rest, so guid TEXT PRIMARY KEY NOT NULL
    /// becomes "guid" TEXT PRIMARY KEY NOT NULL. A definition with no space gives IndexOf -1 and
    /// the slice throws, so every entry in Tables needs a type after its name.
    /// </summary>
    private static string QuoteColumn(string definition)
    {
        var space = definition.IndexOf(' ');
        return "\"" + definition[..space] + "\"" + definition[space..];
    }

    private static async Task<HashSet<string>> ColumnsAsync(SqliteConnection connection, string table, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite will not run a command on a connection with a pending transaction
        // unless the command carries that transaction. That is why it is set here and in
        // ExecuteAsync.
        command.Transaction = transaction;
        command.CommandText = $"SELECT name FROM pragma_table_info('{table}');";
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) names.Add(reader.GetString(0));
        return names;
    }

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, SqliteTransaction? transaction = null, string? guid = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        if (guid is not null) command.Parameters.AddWithValue("$guid", guid);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
