/*
 * Keeps document cards, their numbered file versions and document templates in the workspace's
 * SQLite database, and supplies the display labels built from them. LocalDocumentService reads
 * through LocalRows.ReadAsync on the current workspace path. It writes through
 * LocalRows.WriteAsync on a database path the caller passes, one transaction per call. Each
 * successful write raises Changed and then re-reads the saved record through the same listing.
 * Templates come from a fixed in-code set, which cannot be saved or deleted, and from
 * DOCUMENT_TEMPLATE rows. Cards record their template's guid, so the listing can count uses.
 */
using System.Globalization;
using System.Text.Json;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Documents;

/// <summary>
/// Carries a ready-to-show message; thrown for failed validation, a row that is not found, or an
/// attempt to change or delete a typical template.
/// </summary>
public sealed class DocumentWriteException(string message) : Exception(message);

public static class DocumentTypes
{
    /// <summary>
    /// Maps the DocType code kept on cards and templates to its display name.
    /// </summary>
    public static IEnumerable<(string Code, string Name)> Catalog { get; } =
    [
        ("claim", "Исковое заявление"), ("motion", "Ходатайство"), ("complaint", "Жалоба"), ("contract", "Договор"),
        ("letter", "Письмо"), ("poa", "Доверенность"), ("act", "Акт"), ("other", "Иной документ"),
    ];

    /// <summary>
    /// When no code matches, FirstOrDefault on a tuple sequence yields (null, null), so Name is
    /// null and the fallback runs. A known code such as "poa" gives its name, an unknown "xyz" is
    /// shown as itself, and null or blank gives "Документ". Matching is exact and case-sensitive.
    /// </summary>
    public static string NameOf(string? code) => Catalog.FirstOrDefault(item => item.Code == code).Name ?? (string.IsNullOrWhiteSpace(code) ? "Документ" : code);
}

public static class DocumentTemplateCategories
{
    /// <summary>
    /// GroupOf trims the category and compares it case-insensitively with these entries, returning
    /// the spelling listed here; " ходатайства и жалобы " therefore lands in the second group.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ["Иски и заявления", "Ходатайства и жалобы", "Договоры", "Письма и запросы", "Доверенности"];

    /// <summary>The category's group; anything not listed is "Другие".</summary>
    public static string GroupOf(string? category) => All.FirstOrDefault(item => string.Equals(item, category?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Другие";
}

/// <summary>A document card (DOCUMENT_DATA): its metadata, not the file itself.</summary>
public sealed class DocumentItem
{
    /// <summary>
    /// Assigned by SaveAsync when the card is new; the service's lookups compare it
    /// case-insensitively.
    /// </summary>
    public string Guid { get; set; } = "";
    public string Title { get; set; } = "";
    public string? DocType { get; set; }
    public string? Number { get; set; }
    public DateOnly? DocDate { get; set; }
    public string? Description { get; set; }
    public string? FileName { get; set; }
    /// <summary>1 incoming, 2 outgoing, 3 internal.</summary>
    public int Direction { get; set; } = 2;
    /// <summary>1 draft, 2 final, 3 signed, 4 sent.</summary>
    public int PrepStatus { get; set; } = 1;
    public string? CaseGuid { get; set; }
    public string? CaseTitle { get; set; }
    public string? TemplateGuid { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    /// <summary>
    /// Filled by ListAsync in ascending version number; stays empty for a card without version
    /// rows.
    /// </summary>
    public IReadOnlyList<DocumentVersion> Versions { get; set; } = [];

    /// <summary>A signed or sent document is no longer edited.</summary>
    public bool CanEdit => PrepStatus is 1 or 2;
    public string TypeName => DocumentTypes.NameOf(DocType);
    /// <summary>
    /// Any value other than 1 or 3, out-of-range ones included, reads as outgoing, which matches
    /// the default of 2.
    /// </summary>
    public string DirectionLabel => Direction switch { 1 => "Входящий", 3 => "Внутренний", _ => "Исходящий" };
    /// <summary>
    /// Unknown status values read as draft.
    /// </summary>
    public string StatusLabel => PrepStatus switch { 2 => "Готов", 3 => "Подписан", 4 => "Отправлен", _ => "Черновик" };
    /// <summary>
    /// Uses the document date, else the calendar day of CreatedAt after conversion to local time,
    /// else a dash.
    /// </summary>
    public string DateLabel => (DocDate ?? (CreatedAt is { } at ? DateOnly.FromDateTime(at.LocalDateTime) : null))?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// string.Join writes null parts as empty strings, so missing fields only add extra spaces.
    /// </summary>
    public string SearchText => string.Join(" ", Title, Number, TypeName, CaseTitle, Description, FileName, DirectionLabel, StatusLabel);
}

/// <summary>A version of a document: which file, when and why.</summary>
public sealed class DocumentVersion
{
    public string Guid { get; set; } = "";
    public int Number { get; set; }
    public string? FileName { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
}

public sealed class DocumentList
{
    public IReadOnlyList<DocumentItem> Items { get; init; } = [];
    /// <summary>Cards that could not be read and are left out.</summary>
    public int BrokenCount { get; init; }
}

public sealed class DocumentTemplate
{
    /// <summary>
    /// Init-only: SaveTemplateAsync never writes a generated guid back here and keeps it in a local
    /// instead.
    /// </summary>
    public string Guid { get; init; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? FileName { get; set; }
    public string? Category { get; set; }
    public string? DocType { get; set; }
    public List<string> Placeholders { get; set; } = [];
    public bool IsBuiltin { get; init; }
    /// <summary>
    /// Number of card rows that reference this template, filled in by ListTemplatesAsync.
    /// </summary>
    public int UsageCount { get; init; }
    /// <summary>The template's source outline, carried through unchanged.</summary>
    public string? SourceTree { get; init; }

    public string CategoryLabel => DocumentTemplateCategories.GroupOf(Category);
    public string TypeName => DocumentTypes.NameOf(DocType);
    public string KindLabel => IsBuiltin ? "Типовой" : "Свой";
    /// <summary>
    /// Zero gets its own wording; any other count is written as a plain number.
    /// </summary>
    public string UsageLabel => UsageCount == 0 ? "не использовался" : $"использован {UsageCount} раз";
    public string PlaceholdersLabel => Placeholders.Count == 0 ? "без полей" : string.Join(", ", Placeholders);
    public string SearchText => string.Join(" ", Title, Description, CategoryLabel, TypeName, FileName, PlaceholdersLabel);
}

/// <summary>Document cards with their versions, and templates (typical ones are built in), in the workspace.</summary>
public sealed class LocalDocumentService
{
    /// <summary>
    /// Shared process-wide instance, so every subscriber to Changed hears about writes made through
    /// it.
    /// </summary>
    public static LocalDocumentService Current { get; } = new();

    /// <summary>
    /// Raised after a save, version add or delete once the write call has returned; not raised when
    /// validation or the write throws.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Every listing reads the workspace's current file, whereas the write methods use the
    /// databasePath passed to them.
    /// </summary>
    private static string Path => LocalWorkspace.Current.FilePath;

    /// <summary>
    /// Typical templates that exist only in code, never as rows. Their guids are the ones
    /// SaveTemplateAsync and DeleteTemplateAsync refuse, and cards can still reference them through
    /// templateGuid.
    /// </summary>
    private static readonly DocumentTemplate[] Builtins =
    [
        new() { Guid = "7b1f3c40-0001-4c5e-9a11-5d0c2a6f0001", Title = "Исковое заявление о взыскании задолженности", Category = "Иски и заявления", DocType = "claim",
            Description = "Иск о взыскании долга по договору с расчётом неустойки.", FileName = "Иск о взыскании.docx",
            Placeholders = ["суд", "истец", "ответчик", "сумма долга", "расчёт неустойки"], IsBuiltin = true },
        new() { Guid = "7b1f3c40-0002-4c5e-9a11-5d0c2a6f0002", Title = "Ходатайство об отложении судебного заседания", Category = "Ходатайства и жалобы", DocType = "motion",
            Description = "Просьба отложить заседание с указанием причины.", FileName = "Ходатайство об отложении.docx",
            Placeholders = ["суд", "номер дела", "дата заседания", "причина"], IsBuiltin = true },
        new() { Guid = "7b1f3c40-0003-4c5e-9a11-5d0c2a6f0003", Title = "Адвокатский запрос", Category = "Письма и запросы", DocType = "letter",
            Description = "Запрос сведений у организации.", FileName = "Адвокатский запрос.docx", Placeholders = ["адресат", "перечень сведений"], IsBuiltin = true },
    ];

    /// <summary>
    /// Both queries run on one connection inside a single ReadAsync call. Versions are loaded
    /// first, so each card can take its list while it is being mapped.
    /// </summary>
    public Task<DocumentList> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync(Path, async (connection, token) =>
        {
            // ToLookup with a case-insensitive comparer returns an empty sequence for a card that
            // has no versions, so the indexer below never throws. Each group keeps the ORDER BY
            // number order.
            var versions = (await LocalRows.QueryAsync(connection, null,
                "SELECT * FROM DOCUMENT_VERSION WHERE COALESCE(isDeleted, 0) = 0 ORDER BY number;", row => (Document: row.Str("documentGuid"), Version: new DocumentVersion
                {
                    Guid = row.Str("guid"), Number = row.Int("number") ?? 0, FileName = row.Text("fileName"), Note = row.Text("note"),
                    CreatedAt = row.Unix("created"),
                }), token)).ToLookup(item => item.Document, item => item.Version, StringComparer.OrdinalIgnoreCase);
            // Incremented by the row mapper below and read only after the query has finished.
            var broken = 0;
            // The LEFT JOIN keeps cards whose case is missing, and their CaseTitle becomes null.
            // COLLATE NOCASE lets guids that differ only in letter case still match.
            var items = await LocalRows.QueryAsync(connection, null, """
                SELECT d.*, c.title AS caseTitle FROM DOCUMENT_DATA d LEFT JOIN CASE_DATA c ON c.guid = d.caseGuid COLLATE NOCASE
                 WHERE COALESCE(d.isDeleted, 0) = 0;
                """, row =>
                {
                    // A row whose value fails conversion is dropped and counted instead of failing
                    // the whole list; any other exception still propagates.
                    try
                    {
                        return new DocumentItem
                        {
                            Guid = row.Str("guid"), Title = row.Str("title"), DocType = row.Text("docType"), Number = row.Text("number"), DocDate = row.Date("docDate"),
                            Description = row.Text("description"), FileName = row.Text("fileName"), Direction = row.Int("direction") ?? 2, PrepStatus = row.Int("prepStatus") ?? 1,
                            CaseGuid = row.Text("caseGuid"), CaseTitle = row.Text("caseTitle"), TemplateGuid = row.Text("templateGuid"), CreatedAt = row.Unix("created"),
                            Versions = versions[row.Str("guid")].ToList(),
                        };
                    }
                    catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                    {
                        broken++;
                        // Null marks the dropped row; OfType below filters it out.
                        return null;
                    }
                }, token);
            return new DocumentList { Items = items.OfType<DocumentItem>().ToList(), BrokenCount = broken };
        }, cancellationToken);

    /// <summary>
    /// Validates the card, assigns a guid if needed, then inserts or updates the card row in one
    /// write. A new card with a FileName also gets version 1 in the same transaction.
    /// </summary>
    public async Task<DocumentItem> SaveAsync(DocumentItem document, string actorGuid, string databasePath, bool isNew)
    {
        // These checks run before any database access, so rejected input leaves the database
        // untouched.
        if (string.IsNullOrWhiteSpace(document.Title)) throw new DocumentWriteException("Укажите название документа.");
        // Accepted ranges match the labels: Direction 1–3, PrepStatus 1–4.
        if (document.Direction is < 1 or > 3 || document.PrepStatus is < 1 or > 4) throw new DocumentWriteException("Неизвестное направление или статус документа.");
        // The generated guid is written onto the caller's object, so the caller can find the card
        // afterwards.
        if (isNew || string.IsNullOrWhiteSpace(document.Guid)) document.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The title is stored trimmed. A blank CaseGuid is stored as NULL, so whitespace never
            // links the card to a case.
            var values = new Dictionary<string, object?>
            {
                ["title"] = document.Title.Trim(), ["docType"] = document.DocType, ["number"] = document.Number, ["docDate"] = LocalRows.DateText(document.DocDate),
                ["description"] = document.Description, ["fileName"] = document.FileName, ["direction"] = document.Direction, ["prepStatus"] = document.PrepStatus,
                ["caseGuid"] = string.IsNullOrWhiteSpace(document.CaseGuid) ? null : document.CaseGuid, ["templateGuid"] = document.TemplateGuid,
            };
            // Only an insert sets guid; an update matches on document.Guid and leaves the key as
            // it is.
            if (isNew)
            {
                values["guid"] = document.Guid;
                await LocalRows.InsertAsync(connection, transaction, "DOCUMENT_DATA", RowKind.Local, values, actorGuid, token);
                // The first version row records the initial file with the note "Первая версия"; a
                // card saved without a file starts with no versions.
                if (!string.IsNullOrWhiteSpace(document.FileName)) await AddVersionRowAsync(connection, transaction, document.Guid, document.FileName, "Первая версия", actorGuid, token);
            }
            else if (!await LocalRows.UpdateAsync(connection, transaction, "DOCUMENT_DATA", RowKind.Local, document.Guid, values, actorGuid, token))
                throw new DocumentWriteException("Документ не найден: возможно, он удалён.");
            // The callback's result is not used; true only satisfies its return type.
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        // Falls back to the passed object when the re-read does not contain the card, for example
        // when ListAsync drops the row as broken.
        return await GetAsync(document.Guid) ?? document;
    }

    /// <summary>Adds a version (the next number) and makes its file the document's current one.</summary>
    public async Task<DocumentItem> AddVersionAsync(string documentGuid, DocumentVersion version, string actorGuid, string databasePath)
    {
        // Checked before the write; a version without a file is refused.
        if (string.IsNullOrWhiteSpace(version.FileName)) throw new DocumentWriteException("Укажите файл версии.");
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The card is updated first. If no row matches, the exception leaves the callback
            // before any version row is added.
            if (!await LocalRows.UpdateAsync(connection, transaction, "DOCUMENT_DATA", RowKind.Local, documentGuid,
                    new Dictionary<string, object?> { ["fileName"] = version.FileName }, actorGuid, token))
                throw new DocumentWriteException("Документ не найден: возможно, он удалён.");
            await AddVersionRowAsync(connection, transaction, documentGuid, version.FileName, version.Note, actorGuid, token);
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        // Unlike SaveAsync, a card missing from the re-read is treated as an error here.
        return await GetAsync(documentGuid) ?? throw new DocumentWriteException("Документ не найден.");
    }

    /// <summary>
    /// Runs inside the caller's transaction, so the number lookup and the insert belong to the same
    /// write.
    /// </summary>
    private static async Task AddVersionRowAsync(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
        string documentGuid, string? fileName, string? note, string actor, CancellationToken token)
    {
        // Numbering continues from the highest number for the document, counting version rows
        // whatever their isDeleted flag. Versions 1 and 2 give 3; no versions give 1. Document
        // guids match case-insensitively.
        var next = Convert.ToInt32(await LocalRows.ScalarAsync(connection, transaction,
            "SELECT COALESCE(MAX(number), 0) + 1 FROM DOCUMENT_VERSION WHERE documentGuid = $document COLLATE NOCASE;", token, ("$document", documentGuid)));
        await LocalRows.InsertAsync(connection, transaction, "DOCUMENT_VERSION", RowKind.Local, new Dictionary<string, object?>
        {
            ["guid"] = Guid.NewGuid().ToString(), ["documentGuid"] = documentGuid, ["number"] = next, ["fileName"] = fileName, ["note"] = note,
        }, actor, token);
    }

    /// <summary>
    /// Soft-deletes the card row only. Its version rows are left as they are but no longer appear,
    /// because ListAsync skips the card.
    /// </summary>
    public async Task DeleteAsync(string guid, string actorGuid, string databasePath)
    {
        await LocalRows.WriteAsync(databasePath, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "DOCUMENT_DATA", RowKind.Local, guid, actorGuid, token));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-reads the whole list and picks the card by case-insensitive guid; the write methods use
    /// it to return the stored state.
    /// </summary>
    private async Task<DocumentItem?> GetAsync(string guid) =>
        (await ListAsync()).Items.FirstOrDefault(item => string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase));

    /// <summary>The typical templates first, then the workspace's own.</summary>
    public Task<IReadOnlyList<DocumentTemplate>> ListTemplatesAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<DocumentTemplate>>(Path, async (connection, token) =>
        {
            // Counts card rows per template across all of DOCUMENT_DATA, whatever their isDeleted
            // flag. Built-in and own templates share this one usage map.
            var usage = (await LocalRows.QueryAsync(connection, null, "SELECT templateGuid, COUNT(*) AS uses FROM DOCUMENT_DATA WHERE templateGuid IS NOT NULL GROUP BY templateGuid;",
                row => (row.Str("templateGuid"), row.Int("uses") ?? 0), token)).ToDictionary(item => item.Item1, item => item.Item2, StringComparer.OrdinalIgnoreCase);
            // A NULL placeholders column is read as an empty JSON array, and a stored JSON null
            // becomes an empty list.
            var own = await LocalRows.QueryAsync(connection, null, "SELECT * FROM DOCUMENT_TEMPLATE WHERE COALESCE(isDeleted, 0) = 0 ORDER BY title COLLATE NOCASE;",
                row => new DocumentTemplate
                {
                    Guid = row.Str("guid"), Title = row.Str("title"), Description = row.Text("description"), FileName = row.Text("fileName"), Category = row.Text("category"),
                    DocType = row.Text("docType"), Placeholders = JsonSerializer.Deserialize<List<string>>(row.Text("placeholders") ?? "[]") ?? [],
                    SourceTree = row.Text("sourceTree"), UsageCount = usage.GetValueOrDefault(row.Str("guid")),
                }, token);
            // Built-ins are copied, with a new placeholder list, on every call, so changes a
            // caller makes to a returned template never reach the static array.
            return Builtins.Select(item => new DocumentTemplate
            {
                Guid = item.Guid, Title = item.Title, Description = item.Description, FileName = item.FileName, Category = item.Category, DocType = item.DocType,
                Placeholders = item.Placeholders.ToList(), IsBuiltin = true, UsageCount = usage.GetValueOrDefault(item.Guid),
            }).Concat(own).ToList();
        }, cancellationToken);

    /// <summary>
    /// Searches the combined list, so built-in guids resolve too; the match ignores case.
    /// </summary>
    public async Task<DocumentTemplate?> GetTemplateAsync(string guid) =>
        (await ListTemplatesAsync()).FirstOrDefault(item => string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Works as an upsert: it tries an update by guid and inserts only when no row matched, so a
    /// non-blank guid not yet stored creates the template under that guid.
    /// </summary>
    public async Task<DocumentTemplate> SaveTemplateAsync(DocumentTemplate template, string actorGuid, string databasePath)
    {
        // Blocks objects flagged built-in and also any object carrying a built-in guid, so a copy
        // with IsBuiltin cleared still cannot replace a typical template.
        if (template.IsBuiltin || Builtins.Any(item => item.Guid == template.Guid)) throw new DocumentWriteException("Типовой шаблон нельзя изменить или удалить.");
        if (string.IsNullOrWhiteSpace(template.Title)) throw new DocumentWriteException("Укажите название шаблона.");
        // A blank guid gets a fresh one. The re-read below finds the saved template by this value.
        var guid = string.IsNullOrWhiteSpace(template.Guid) ? Guid.NewGuid().ToString() : template.Guid;
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // Placeholders are stored as a JSON array string, the form ListTemplatesAsync
            // deserializes.
            var values = new Dictionary<string, object?>
            {
                ["title"] = template.Title.Trim(), ["description"] = template.Description, ["fileName"] = template.FileName, ["category"] = template.Category,
                ["docType"] = template.DocType, ["placeholders"] = JsonSerializer.Serialize(template.Placeholders), ["sourceTree"] = template.SourceTree,
            };
            if (!await LocalRows.UpdateAsync(connection, transaction, "DOCUMENT_TEMPLATE", RowKind.Local, guid, values, actorGuid, token))
            {
                values["guid"] = guid;
                await LocalRows.InsertAsync(connection, transaction, "DOCUMENT_TEMPLATE", RowKind.Local, values, actorGuid, token);
            }
            return true;
        });
        Changed?.Invoke(this, EventArgs.Empty);
        // Falls back to the caller's object when the re-read misses the template.
        return await GetTemplateAsync(guid) ?? template;
    }

    public async Task DeleteTemplateAsync(string guid, string actorGuid, string databasePath)
    {
        // This guard ignores case: typical templates are never deleted, and any other guid goes to
        // a soft delete.
        if (Builtins.Any(item => string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase))) throw new DocumentWriteException("Типовой шаблон нельзя изменить или удалить.");
        await LocalRows.WriteAsync(databasePath, (connection, transaction, token) =>
            LocalRows.SoftDeleteAsync(connection, transaction, "DOCUMENT_TEMPLATE", RowKind.Local, guid, actorGuid, token));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>An outgoing draft card made from the template for the case; the file is filled in by hand.</summary>
    public async Task<DocumentItem> GenerateFromTemplateAsync(string templateGuid, string? caseGuid, string? caseTitle, string actorGuid, string databasePath)
    {
        // The lookup covers both built-in and own templates.
        var template = await GetTemplateAsync(templateGuid) ?? throw new DocumentWriteException("Шаблон не найден.");
        // Saves as new an outgoing (2) draft (1) card dated today. It has no FileName, so
        // SaveAsync adds no version row. A template titled "Адвокатский запрос" with case title
        // "Дело 5" gives "Адвокатский запрос — Дело 5"; a blank case title keeps the template
        // title alone. TemplateGuid makes the card count toward the template's usage.
        return await SaveAsync(new DocumentItem
        {
            Title = string.IsNullOrWhiteSpace(caseTitle) ? template.Title : $"{template.Title} — {caseTitle}",
            DocType = template.DocType, Direction = 2, PrepStatus = 1, CaseGuid = caseGuid, TemplateGuid = template.Guid, DocDate = DateOnly.FromDateTime(DateTime.Today),
            Description = template.Description,
        }, actorGuid, databasePath, isNew: true);
    }
}
