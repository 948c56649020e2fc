/*
 * Stores powers of attorney and lawyer's orders in the AUTHORITY_DATA table and works out their
 * current status from a stored status and an expiry date. ListAsync first reads every person's
 * display name into a dictionary. It then maps each live authority row, resolving principal and
 * representative names through that dictionary and parsing the JSON lists of powers and case
 * references. SaveAsync and RevokeAsync validate the document, write inside one
 * LocalRows.WriteAsync callback, and then reload it through ListAsync, so the returned object
 * carries freshly resolved names. AuthorityRules takes today's date as a parameter instead of
 * reading the clock.
 */
using System.Globalization;
using System.Text.Json;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Authorities;

/// <summary>
/// Thrown by SaveAsync and RevokeAsync with a user-facing message, both for validation failures and
/// for rows that are missing or already revoked.
/// </summary>
public sealed class AuthorityWriteException(string message) : Exception(message);

/// <summary>A power of attorney or a lawyer's order (AUTHORITY_DATA).</summary>
public sealed class AuthorityDoc
{
    public string Guid { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>"poa" or "order".</summary>
    public string Kind { get; set; } = "poa";
    public DateOnly? IssueDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    /// <summary>"active" or "revoked".</summary>
    public string Status { get; set; } = "active";
    public string? PrincipalGuid { get; set; }
    /// <summary>
    /// Filled only by ListAsync; it stays a dash when the guid is null or matches no PERSON_DATA
    /// row. The same holds for RepresentativeName.
    /// </summary>
    public string PrincipalName { get; set; } = "—";
    public string? RepresentativeGuid { get; set; }
    public string RepresentativeName { get; set; } = "—";
    /// <summary>
    /// Stored as JSON arrays in the powers and caseRefs columns; ListAsync turns a blank or
    /// malformed column into an empty list.
    /// </summary>
    public List<string> Powers { get; set; } = [];
    public List<string> CaseGuids { get; set; } = [];

    /// <summary>
    /// Any kind other than "order" counts as a power of attorney, including an empty or unexpected
    /// value, and SaveAsync writes such a value back as "poa".
    /// </summary>
    public bool IsPoa => Kind != "order";
    public bool IsRevoked => Status == "revoked";
    /// <summary>The status as of today: revoked, expired, expiring (30 days or less) or active.</summary>
    public string EvaluatedStatus => AuthorityRules.Evaluate(Status, ExpiryDate, DateOnly.FromDateTime(DateTime.Today));
    public string KindLabel => IsPoa ? "Доверенность" : "Ордер";
    public string IssueLabel => IssueDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// A missing expiry means no end date; Evaluate then never reports expired or expiring.
    /// </summary>
    public string ExpiryLabel => ExpiryDate?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "бессрочно";
    public string StatusLabel => EvaluatedStatus switch { "revoked" => "Отозвана", "expired" => "Истекла", "expiring" => "Скоро истекает", _ => "Действует" };
    /// <summary>
    /// Built from labels rather than guids, and the status part uses the evaluated label, so
    /// matching on the expired label finds documents whose date has passed even though their stored
    /// status is still "active".
    /// </summary>
    public string SearchText => string.Join(" ", KindLabel, Number, PrincipalName, RepresentativeName, StatusLabel, string.Join(" ", Powers));
}

public static class AuthorityRules
{
    /// <summary>
    /// The checks run in order: revoked wins over any date; then an expiry before today gives
    /// expired; then an expiry up to 30 days ahead gives expiring. An expiry equal to today gives 0
    /// ≤ 30, so expiring; 30 days ahead is still expiring; 31 days ahead gives active.
    /// </summary>
    public static string Evaluate(string status, DateOnly? expiry, DateOnly today) =>
        status == "revoked" ? "revoked"
        : expiry is { } date && date < today ? "expired"
        : expiry is { } soon && soon.DayNumber - today.DayNumber <= 30 ? "expiring"
        : "active";

    /// <summary>Expired first, then expiring, active, revoked.</summary>
    public static int Rank(string evaluatedStatus) => evaluatedStatus switch { "expired" => 0, "expiring" => 1, "active" => 2, _ => 3 };
}

/// <summary>
/// Holds no state of its own. ListAsync reads LocalWorkspace.Current.FilePath, but the writes use
/// the databasePath passed in, so the reload after a write finds the row only when both name the
/// same file.
/// </summary>
public sealed class LocalAuthorityService
{
    public static LocalAuthorityService Current { get; } = new();

    public Task<IReadOnlyList<AuthorityDoc>> ListAsync(CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<AuthorityDoc>>(LocalWorkspace.Current.FilePath, async (connection, token) =>
        {
            // The query has no WHERE clause, so every PERSON_DATA row is read. The dictionary
            // compares guids ignoring case, to match how the authority rows refer to people.
            var people = (await LocalRows.QueryAsync(connection, null, $"SELECT {LocalPersonService.Columns} FROM PERSON_DATA p;", LocalPersonService.Read, token))
                .ToDictionary(person => person.Guid, person => person.DisplayName, StringComparer.OrdinalIgnoreCase);
            // A NULL isDeleted counts as live. With no ORDER BY, the list comes back in whatever
            // order SQLite returns. A NULL kind or status falls back to "poa" or "active".
            return await LocalRows.QueryAsync(connection, null, "SELECT * FROM AUTHORITY_DATA WHERE COALESCE(isDeleted, 0) = 0;", row => new AuthorityDoc
            {
                Guid = row.Str("guid"), Number = row.Str("number"), Kind = row.Text("kind") ?? "poa", IssueDate = row.Date("issueDate"), ExpiryDate = row.Date("expiryDate"),
                Status = row.Text("status") ?? "active", PrincipalGuid = row.Text("principalGuid"), RepresentativeGuid = row.Text("representativeGuid"),
                PrincipalName = row.Text("principalGuid") is { } principal ? people.GetValueOrDefault(principal) ?? "—" : "—",
                RepresentativeName = row.Text("representativeGuid") is { } representative ? people.GetValueOrDefault(representative) ?? "—" : "—",
                Powers = List(row.Text("powers")), CaseGuids = List(row.Text("caseRefs")),
            }, token);
        }, cancellationToken);

    /// <summary>
    /// A blank column, the JSON literal null and malformed JSON all give an empty list instead of
    /// an exception, so a single bad row does not break the whole listing.
    /// </summary>
    private static List<string> List(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    public async Task<AuthorityDoc> SaveAsync(AuthorityDoc document, string actorGuid, string databasePath, bool isNew)
    {
        // Only blankness is checked here; the number is trimmed when it is written.
        if (string.IsNullOrWhiteSpace(document.Number)) throw new AuthorityWriteException("Укажите номер документа.");
        if (string.IsNullOrWhiteSpace(document.PrincipalGuid) || string.IsNullOrWhiteSpace(document.RepresentativeGuid))
            throw new AuthorityWriteException("Укажите доверителя и представителя.");
        // This check runs only when both dates are set; an expiry on the issue day itself passes.
        if (document.IssueDate is { } issued && document.ExpiryDate is { } expires && expires < issued)
            throw new AuthorityWriteException("Срок действия кончается раньше даты выдачи.");
        // A new document always gets a fresh guid, even if one was set. With isNew false and a
        // blank Guid, the fresh guid matches no row, so the update below reports the document as
        // not found.
        if (isNew || string.IsNullOrWhiteSpace(document.Guid)) document.Guid = Guid.NewGuid().ToString();
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // Holds no guid, so the same dictionary serves the update; for an insert the guid is
            // added below.
            var values = new Dictionary<string, object?>
            {
                ["kind"] = document.IsPoa ? "poa" : "order", ["number"] = document.Number.Trim(), ["issueDate"] = LocalRows.DateText(document.IssueDate),
                ["expiryDate"] = LocalRows.DateText(document.ExpiryDate), ["status"] = document.Status, ["principalGuid"] = document.PrincipalGuid,
                ["representativeGuid"] = document.RepresentativeGuid, ["powers"] = JsonSerializer.Serialize(document.Powers),
                ["caseRefs"] = JsonSerializer.Serialize(document.CaseGuids),
            };
            if (isNew)
            {
                values["guid"] = document.Guid;
                await LocalRows.InsertAsync(connection, transaction, "AUTHORITY_DATA", RowKind.Root, values, actorGuid, token);
            }
            else if (!await LocalRows.UpdateAsync(connection, transaction, "AUTHORITY_DATA", RowKind.Root, document.Guid, values, actorGuid, token))
                throw new AuthorityWriteException("Документ не найден: возможно, он удалён.");
            return true;
        });
        // The reload goes through the full ListAsync. If the row is not found there, for example
        // because databasePath differs from the workspace path, the caller gets back the object it
        // passed in.
        return await GetAsync(document.Guid) ?? document;
    }

    /// <summary>Marks the document revoked; it stays listed.</summary>
    public async Task<AuthorityDoc> RevokeAsync(string guid, string actorGuid, string databasePath)
    {
        await LocalRows.WriteAsync(databasePath, async (connection, transaction, token) =>
        {
            // The status is read inside the same transaction as the update. Any result that is not
            // a string counts as not found, which includes a live row whose status column is NULL,
            // even though ListAsync shows such a row as active.
            if (await LocalRows.ScalarAsync(connection, transaction, "SELECT status FROM AUTHORITY_DATA WHERE guid = $guid COLLATE NOCASE AND COALESCE(isDeleted, 0) = 0;",
                    token, ("$guid", guid)) is not string status)
                throw new AuthorityWriteException("Документ не найден.");
            if (status == "revoked") throw new AuthorityWriteException("Документ уже отозван.");
            // The update's boolean result becomes the callback's result; the method itself does
            // not check it.
            return await LocalRows.UpdateAsync(connection, transaction, "AUTHORITY_DATA", RowKind.Root, guid,
                new Dictionary<string, object?> { ["status"] = "revoked" }, actorGuid, token);
        });
        // Unlike SaveAsync, a failed reload here throws instead of falling back to an object.
        return await GetAsync(guid) ?? throw new AuthorityWriteException("Документ не найден.");
    }

    /// <summary>
    /// Loads the whole list, including all people, for a single document and compares guids
    /// ignoring case, so the cost grows with both tables.
    /// </summary>
    private async Task<AuthorityDoc?> GetAsync(string guid) =>
        (await ListAsync()).FirstOrDefault(item => string.Equals(item.Guid, guid, StringComparison.OrdinalIgnoreCase));
}
