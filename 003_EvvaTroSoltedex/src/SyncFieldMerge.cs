/*
 * Three-way merges one record pulled from the server into its local SQLite row. Plan compares each
 * field's local and server values and, where they differ, uses the stored baseline to decide
 * whether the change is server-only (a take), local-only (kept) or a conflict.
 * IncludeChildrenAsync walks the child tables recursively and adds their takes and conflicts to
 * the same plan. ApplyTakesAsync and ApplyChildTakesAsync then write the taken server values, and
 * RebaseChildrenAsync hands server rows to SyncBase for changed child rows. All SQL runs on the
 * caller's connection and transaction. Value and Same normalise values by field kind, so a mere
 * difference of representation never counts as a change.
 */
using System.Globalization;
using System.Text.Json;
using EvvaTro.Core.Sync;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>Compares local, server, and server-origin base values per SQLite column.</summary>
public static class SyncFieldMerge
{
    /// <summary>Copies server-changed values into the active SQLite transaction.</summary>
    public static async Task ApplyTakesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string guid,
        IReadOnlyList<SyncFieldMap> takes,
        IReadOnlyDictionary<string, object> server,
        CancellationToken cancellationToken = default)
    {
        // With no takes no UPDATE is issued, which also avoids an empty SET list that SQLite would
        // reject as a syntax error.
        if (takes.Count == 0) return;

        var assignments = new List<string>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        for (var i = 0; i < takes.Count; i++)
        {
            // Parameters are numbered by position in takes. For example, takes for name and qty
            // give SET name = $v0, qty = $v1 with the column names quoted. Formatting the index
            // with InvariantCulture keeps the parameter names plain digits.
            assignments.Add(SqliteSync.Quote(takes[i].Column) + " = $v" + i.ToString(CultureInfo.InvariantCulture));
            // A null from SqlValue is bound as DBNull.Value, so the column is written as SQL NULL.
            command.Parameters.AddWithValue(
                "$v" + i.ToString(CultureInfo.InvariantCulture),
                SqliteSync.SqlValue(takes[i], server) ?? DBNull.Value);
        }
        command.CommandText =
            $"UPDATE {SqliteSync.Quote(table)} SET {string.Join(", ", assignments)} WHERE guid = $guid;";
        // If no row has this guid, the UPDATE changes nothing and raises no error; the
        // affected-row count is ignored.
        command.Parameters.AddWithValue("$guid", guid);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // Fields withheld until authoritative are marked once the server has supplied them.
        foreach (var field in takes.Where(item => item.OmitUntilAuthoritative))
            await FieldAuthority.MarkAsync(connection, transaction, table, guid, field.Column, cancellationToken)
                .ConfigureAwait(false);
    }
    /// <summary>
    /// Builds the plan for one record. Only fields that are writable, not server-maintained,
    /// present in the server answer and different between the local and server sides are
    /// classified. Fields equal on both sides appear nowhere in the plan.
    /// </summary>
    public static SyncMergePlan Plan(
        IReadOnlyList<SyncFieldMap> fields,
        IReadOnlyDictionary<string, object> local,
        IReadOnlyDictionary<string, object> server,
        IReadOnlyDictionary<string, object>? baseline)
    {
        var plan = new SyncMergePlan();

        // Each origin is one of "onlyLocal", "onlyServer", "both" or "unknown", as returned by
        // Classify.
        var compared = new List<(SyncFieldMap Field, string Origin)>();
        foreach (var field in fields)
        {
            if (field.IsReadOnly) continue;
            // Server-owned columns are matched on WriteKey, not on Column.
            if (ServerOwned.Contains(field.WriteKey)) continue;

            // Fields the server does not return
            // contribute nothing in either direction.
            if (!field.ServerKeys.Any(server.ContainsKey)) continue;

            // Both sides are read through ServerKeys, so the local dictionary must be keyed like
            // the server payload.
            var mine = Value(field, local, fromColumn: false);
            var theirs = Value(field, server, fromColumn: false);
            if (Same(mine, theirs, field)) continue;

            compared.Add((field, Classify(field, mine, theirs, baseline)));
        }

        // A deletion whose origin differs from that of another changed field
        // turns every compared field into a conflict.
        var deletion = compared.FirstOrDefault(item =>
            string.Equals(item.Field.Column, "isDeleted", StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a tuple list yields a default tuple with a null Field when isDeleted
        // is not among the changed fields.
        if (deletion.Field is not null)
        {
            var others = compared.Where(item =>
                !string.Equals(item.Field.Column, "isDeleted", StringComparison.OrdinalIgnoreCase)).ToList();
            // For example, deleting locally while the server changed a title gives isDeleted
            // onlyLocal and title onlyServer. Every compared field then becomes a conflict, so no
            // server value is written into a row the user deleted. If isDeleted is the only
            // changed field, or every other field shares its origin, nothing is escalated.
            var localDeleted = deletion.Origin == "onlyLocal" && others.Any(item => item.Origin != "onlyLocal");
            var serverDeleted = deletion.Origin == "onlyServer" && others.Any(item => item.Origin != "onlyServer");
            if (localDeleted || serverDeleted)
                compared = compared.Select(item => (item.Field,
                    item.Origin == "unknown" ? "unknown" : "both")).ToList();
        }

        foreach (var (field, origin) in compared)
        {
            switch (origin)
            {
                case "onlyServer":
                    // Only server-side changes are written back later by ApplyTakesAsync.
                    plan.Takes.Add(field);
                    break;
                case "onlyLocal":
                    // A local-only change is just counted; the local value stays and nothing is
                    // written.
                    plan.KeptLocal++;
                    break;
                default:
                    // Both changed differently, or no baseline tells us what
                    // either change is measured against.
                    plan.Conflicts.Add(field.WriteKey);
                    break;
            }
        }
        return plan;
    }

    /// <summary>
    /// Serialises the server's values of the mapped fields as a JSON row.
    /// </summary>
    public static string ServerRowJson(
        IReadOnlyList<SyncFieldMap> fields,
        IReadOnlyDictionary<string, object> server)
    {
        // Keys are case-insensitive column names. Fields the server did not return are left out
        // rather than serialised as null. Values go through Value, so the JSON holds normalised
        // forms, such as 0 or 1 for booleans.
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
            if (field.ServerKeys.Any(server.ContainsKey))
                row[field.Column] = Value(field, server, fromColumn: false);
        return JsonSerializer.Serialize(row);
    }

    /// <summary>True when any row of the child subtree carries unsettled local work.</summary>
    public static async Task<bool> HasDirtyChildrenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncEntityMapping mapping,
        string guid,
        CancellationToken cancellationToken)
    {
        // Child groups are checked in order, and the search stops at the first dirty row found.
        foreach (var child in mapping.Children)
            if (await ChildDirtyAsync(connection, transaction, child, guid, cancellationToken).ConfigureAwait(false))
                return true;
        return false;
    }

    private static async Task<bool> ChildDirtyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncChildMapping child,
        string parentGuid,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // A NULL isChanged counts as 0 through COALESCE, and EXISTS yields 0 or 1.
        command.CommandText =
            $"""
            SELECT EXISTS(
                SELECT 1 FROM {SqliteSync.Quote(child.Table)}
                 WHERE {SqliteSync.Quote(child.ParentColumn)} = $parent
                   AND COALESCE(isChanged, 0) > 0);
            """;
        command.Parameters.AddWithValue("$parent", parentGuid);
        if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture) != 0)
            return true;

        // Every child row is listed here, clean ones included, so that dirty grandchildren under a
        // clean child are still found.
        await using var list = connection.CreateCommand();
        list.Transaction = transaction;
        list.CommandText =
            $"SELECT guid FROM {SqliteSync.Quote(child.Table)} WHERE {SqliteSync.Quote(child.ParentColumn)} = $parent;";
        list.Parameters.AddWithValue("$parent", parentGuid);
        var guids = new List<string>();
        await using (var reader = await list.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                guids.Add(reader.GetString(0));

        // The guids are read into a list before recursing, so the reader is closed before any
        // nested query runs.
        foreach (var nested in child.Children)
            foreach (var guid in guids)
                if (await ChildDirtyAsync(connection, transaction, nested, guid, cancellationToken)
                    .ConfigureAwait(false))
                    return true;
        return false;
    }

    /// <summary>Adds child-row work to the enclosing head merge plan.</summary>
    public static async Task IncludeChildrenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<SyncChildMapping> children,
        string parentGuid,
        IReadOnlyDictionary<string, object> local,
        IReadOnlyDictionary<string, object> server,
        SyncMergePlan plan,
        CancellationToken cancellationToken = default)
    {
        foreach (var child in children)
        {
            var dirty = await DirtyRowsAsync(connection, transaction, child, parentGuid, cancellationToken)
                .ConfigureAwait(false);
            // The first ReadKey present in the server answer names the group. Null means the
            // server left this group out.
            var serverKey = child.ReadKeys.FirstOrDefault(server.ContainsKey);
            if (serverKey is null)
            {
                // The server answer omits this group, so pending local rows
                // cannot be compared.
                if (dirty.Count > 0) plan.Conflicts.Add(child.ServerKey);
                continue;
            }

            // Both sides are indexed by guid; a missing local payload key gives an empty index.
            var serverRows = Index(Rows(server[serverKey]));
            var localRows = Index(Rows(local.TryGetValue(child.PayloadKey, out var value) ? value : null));
            foreach (var row in dirty)
            {
                // The Index dictionaries ignore case, so lowering the guid only affects the key
                // string.
                var key = row.Guid.ToLowerInvariant();
                var onServer = serverRows.TryGetValue(key, out var serverRow);
                // A deleted row that is also absent on the server adds nothing to the plan,
                // because both sides agree that it is gone.
                if (row.Deleted)
                {
                    // A local deletion of a row the server still holds is a conflict.
                    if (onServer) plan.Conflicts.Add(child.ServerKey + ":" + row.Guid);
                    continue;
                }

                // The baseline is loaded before the on-server check because it is what tells a
                // server deletion from a local insert.
                var childBaseline = await SyncBase.TryLoadAsync(
                        connection, transaction, child.Table, row.Guid, cancellationToken)
                    .ConfigureAwait(false);
                if (!onServer)
                {
                    // A row with a stored baseline was deleted on the server
                    // against a local edit; one without is a local insert.
                    if (childBaseline is not null) plan.Conflicts.Add(child.ServerKey + ":" + row.Guid);
                    continue;
                }
                // The row is dirty in the database but missing from the local payload, so there
                // are no local values to compare with the server.
                if (!localRows.TryGetValue(key, out var localRow))
                {
                    plan.Conflicts.Add(child.ServerKey + ":" + row.Guid);
                    continue;
                }

                // The head Plan runs again on the child row with the child's own baseline. Its
                // conflicts are field write keys, added without a row prefix.
                var childPlan = Plan(child.Fields, localRow, serverRow!, childBaseline);
                plan.KeptLocal += childPlan.KeptLocal;
                plan.Conflicts.AddRange(childPlan.Conflicts);
                // The server row is kept with the take, because ApplyTakesAsync reads the values
                // from it.
                if (childPlan.Takes.Count > 0)
                    plan.ChildTakes.Add(new SyncChildTake
                    {
                        Table = child.Table,
                        Guid = row.Guid,
                        Fields = childPlan.Takes,
                        Server = serverRow!
                    });
                // Recursion reaches only dirty, non-deleted rows present in both payloads, so
                // grandchildren of clean child rows are not examined here.
                await IncludeChildrenAsync(connection, transaction, child.Children, row.Guid,
                    localRow, serverRow!, plan, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Applies the child take-from-server fields within the given transaction.</summary>
    public static async Task ApplyChildTakesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncMergePlan plan,
        CancellationToken cancellationToken = default)
    {
        // Each child take runs as its own UPDATE, in plan order, inside the same transaction.
        foreach (var take in plan.ChildTakes)
            await ApplyTakesAsync(connection, transaction, take.Table, take.Guid, take.Fields,
                take.Server, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For each changed child row the server still returns, the baseline is rebased on that server
    /// row and the row's own children are visited. For each changed row the server lacks, or whose
    /// group is missing, the baseline is deleted. Unchanged rows are left alone and their children
    /// are not visited.
    /// </summary>
    public static async Task RebaseChildrenAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<SyncChildMapping> children,
        string parentGuid,
        IReadOnlyDictionary<string, object> server,
        CancellationToken cancellationToken = default)
    {
        foreach (var child in children)
        {
            var rows = await ChildFlagsAsync(connection, transaction, child, parentGuid, cancellationToken)
                .ConfigureAwait(false);
            var serverKey = child.ReadKeys.FirstOrDefault(server.ContainsKey);
            // An empty index when the group is missing lets the lookup below treat every row the
            // same way.
            var serverRows = serverKey is null
                ? new Dictionary<string, IReadOnlyDictionary<string, object>>(StringComparer.OrdinalIgnoreCase)
                : Index(Rows(server[serverKey]));
            foreach (var row in rows)
            {
                if (serverKey is null || !row.Changed ||
                    !serverRows.TryGetValue(row.Text, out var serverRow))
                {
                    if (row.Changed)
                        await SyncBase.DeleteAsync(
                                connection, transaction, child.Table, row.Text, cancellationToken)
                            .ConfigureAwait(false);
                    continue;
                }
                await SyncBase.RebaseAsync(connection, transaction, child.Table, row.Text,
                    ServerRowJson(child.Fields, serverRow), cancellationToken).ConfigureAwait(false);
                await RebaseChildrenAsync(connection, transaction, child.Children, row.Text,
                    serverRow, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task<List<(string Guid, bool Deleted)>> DirtyRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncChildMapping child,
        string parentGuid,
        CancellationToken cancellationToken)
    {
        var rows = await ChildFlagsAsync(connection, transaction, child, parentGuid, cancellationToken)
            .ConfigureAwait(false);
        // Only rows flagged as changed are kept, each paired with its deleted flag.
        return rows.Where(row => row.Changed).Select(row => (row.Text, row.Deleted)).ToList();
    }

    private static async Task<List<(string Text, bool Changed, bool Deleted)>> ChildFlagsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SyncChildMapping child,
        string parentGuid,
        CancellationToken cancellationToken)
    {
        var rows = new List<(string Text, bool Changed, bool Deleted)>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"""
            SELECT guid, COALESCE(isChanged, 0), COALESCE(isDeleted, 0)
              FROM {SqliteSync.Quote(child.Table)}
             WHERE {SqliteSync.Quote(child.ParentColumn)} = $parent;
            """;
        command.Parameters.AddWithValue("$parent", parentGuid);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Changed requires isChanged > 0, so a negative value counts as unchanged, while any
        // non-zero isDeleted counts as deleted.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add((reader.GetString(0),
                Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) > 0,
                Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture) != 0));
        return rows;
    }

    private static Dictionary<string, IReadOnlyDictionary<string, object>> Index(
        IReadOnlyList<IReadOnlyDictionary<string, object>> rows)
    {
        // Rows without a guid, or with a blank one, are dropped. For a duplicate guid, TryAdd
        // keeps the first row.
        var result = new Dictionary<string, IReadOnlyDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var guid = SyncJson.LookupString(row, "guid");
            if (!string.IsNullOrWhiteSpace(guid)) result.TryAdd(guid, row);
        }
        return result;
    }

    private static List<IReadOnlyDictionary<string, object>> Rows(object? value)
    {
        // A typed sequence is copied as it is. Otherwise only dictionary items of an object
        // sequence are kept, and null or scalar input gives an empty list.
        if (value is IEnumerable<IReadOnlyDictionary<string, object>> typed) return typed.ToList();
        var rows = new List<IReadOnlyDictionary<string, object>>();
        if (value is IEnumerable<object?> objects)
            foreach (var item in objects)
                if (item is IReadOnlyDictionary<string, object> row) rows.Add(row);
        return rows;
    }

    private static string Classify(
        SyncFieldMap field,
        object? mine,
        object? theirs,
        IReadOnlyDictionary<string, object>? baseline)
    {
        // With no baseline, a write-only field, a column missing from the baseline, or the literal
        // marker string stored in its place, there is nothing to measure the changes against.
        if (baseline is null || field.IsWriteOnly ||
            !baseline.TryGetValue(field.Column, out var raw) ||
            (raw is string text && text == "sync_base:blob"))
            return "unknown";

        // The baseline value is read by Column and normalised exactly like the local and server
        // sides.
        var basis = Value(field, new Dictionary<string, object>
        {
            [field.Column] = raw
        }, fromColumn: true);

        // Unchanged on the server means only the local side moved, and the
        // other way round.
        if (Same(basis, theirs, field)) return "onlyLocal";
        // Example: base 3, local 5, server 3 gives onlyLocal; base 3, local 3, server 7 gives
        // onlyServer; base 3, local 5, server 7 gives both.
        if (Same(basis, mine, field)) return "onlyServer";
        return "both";
    }

    // Columns the server maintains itself; they never take part in the comparison.
    private static readonly HashSet<string> ServerOwned = new(StringComparer.OrdinalIgnoreCase)
    {
        "usn", "updated", "updated_at", "created", "created_at",
        "updated_by", "created_by"
    };

    // Normalised by field kind, so equal values in different representations
    // (such as `False` and `0`) compare as equal.
    private static object? Value(SyncFieldMap field, IReadOnlyDictionary<string, object> source, bool fromColumn)
    {
        object? raw = null;
        var found = false;
        // Baseline lookups use Column; payload lookups take the first ServerKey present, in
        // ServerKeys order.
        if (fromColumn) found = source.TryGetValue(field.Column, out raw);
        else
            foreach (var key in field.ServerKeys)
                if (source.TryGetValue(key, out raw))
                {
                    found = true;
                    break;
                }

        // A missing or null value becomes "" for fields that clear with an empty string, and null
        // otherwise.
        if (!found || raw is null)
            return field.ClearsWithEmptyString ? "" : null;
        if (raw is JsonElement element)
        {
            // A JsonElement is unwrapped first: integral numbers become long, other numbers
            // double, and arrays or objects their raw JSON text.
            raw = element.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => element.GetRawText()
            };
            if (raw is null) return field.ClearsWithEmptyString ? "" : null;
        }

        // Examples: for Boolean, true gives 1, 0L gives 0 and 2 gives 1; for Integer, "42" gives
        // 42L; for other kinds, " abc " gives "abc". A value that cannot convert, such as "abc"
        // for Integer, throws out of Plan.
        return field.Kind switch
        {
            SyncFieldKind.Boolean => Convert.ToInt32(raw, CultureInfo.InvariantCulture) == 0 ? 0 : 1,
            SyncFieldKind.Integer or SyncFieldKind.UnixTime =>
                Convert.ToInt64(raw, CultureInfo.InvariantCulture),
            SyncFieldKind.Real => Convert.ToDouble(raw, CultureInfo.InvariantCulture),
            _ => Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim() ?? ""
        };
    }

    private static bool Same(object? left, object? right, SyncFieldMap field)
    {
        // Two nulls are equal. Null against a value is equal only for a non-clearing field whose
        // value is zero-like, so null and 0L match.
        if (left is null && right is null) return true;
        if (left is null || right is null)
        {
            // A NULL mark and the missing-field zero both mean “no entry”; a
            // clearing field distinguishes them.
            var side = left ?? right;
            return !field.ClearsWithEmptyString && IsZero(side);
        }
        // Doubles are equal within an absolute 1e-7, so 0.1 + 0.2 matches 0.3.
        if (left is double || right is double)
            return Math.Abs(Convert.ToDouble(left, CultureInfo.InvariantCulture) -
                            Convert.ToDouble(right, CultureInfo.InvariantCulture)) < 1e-7;
        // Everything else compares as invariant strings, ordinally and case-sensitively, so 1L and
        // 1 match but "Abc" and "abc" do not.
        return string.Equals(
            Convert.ToString(left, CultureInfo.InvariantCulture),
            Convert.ToString(right, CultureInfo.InvariantCulture),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts null, numeric zero, false, "" and "0" as zero.
    /// </summary>
    private static bool IsZero(object? value) =>
        value is null ||
        value is int and 0 ||
        value is long and 0 ||
        value is double and 0 ||
        value is bool and false ||
        (value is string text && (text.Length == 0 || text == "0"));
}
