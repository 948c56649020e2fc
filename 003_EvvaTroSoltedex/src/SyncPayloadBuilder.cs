using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Builds the body of a record for the server from its local row: keys are the fields' write keys,
/// read-only fields are left out, and fields sent only once the server has supplied them wait for
/// that; children go under their list keys, and an invoice or act lists its charges.
/// </summary>
public static class SyncPayloadBuilder
{
    public static async Task<IReadOnlyDictionary<string, object>> BodyAsync(SqliteConnection connection, string guid, SyncEntityMapping mapping,
        int? baseUsn = null, CancellationToken cancellationToken = default, SqliteTransaction? transaction = null)
    {
        var rows = await RowsAsync(connection, transaction, mapping.Table, "guid", guid, cancellationToken).ConfigureAwait(false);
        var body = rows.Count == 0
            ? new Dictionary<string, object?>(StringComparer.Ordinal) { ["guid"] = guid }
            : await RowBodyAsync(connection, transaction, mapping.Table, rows[0], mapping.Fields, mapping.Children, cancellationToken).ConfigureAwait(false);
        if (mapping.Composition is { } composition)
        {
            var charges = await RowsAsync(connection, transaction, composition.Table, composition.Column, guid, cancellationToken).ConfigureAwait(false);
            body[composition.PayloadKey] = charges.Where(row => Convert.ToInt64(row.GetValueOrDefault("isDeleted") ?? 0L) == 0)
                .Select(row => (object?)Convert.ToString(row["guid"], CultureInfo.InvariantCulture)).ToList();
        }
        if (baseUsn is { } revision) body["base_usn"] = (long)revision;
        return body!;
    }

    private static async Task<Dictionary<string, object?>> RowBodyAsync(SqliteConnection connection, SqliteTransaction? transaction, string table,
        Dictionary<string, object?> row, IReadOnlyList<SyncFieldMap> fields, IReadOnlyList<SyncChildMapping> children, CancellationToken cancellationToken)
    {
        var guid = Convert.ToString(row["guid"], CultureInfo.InvariantCulture)!;
        var body = new Dictionary<string, object?>(StringComparer.Ordinal) { ["guid"] = guid };
        foreach (var field in fields)
        {
            if (field.IsReadOnly || !row.TryGetValue(field.Column, out var value)) continue;
            if (field.OmitUntilAuthoritative && !await EvvaTro.Core.Sync.FieldAuthority.IsMarkedAsync(connection, transaction, table, guid, field.Column, cancellationToken).ConfigureAwait(false))
                continue;
            body[field.WriteKey] = ServerValue(field.Kind, value);
        }
        foreach (var child in children)
        {
            var list = new List<object?>();
            foreach (var childRow in await RowsAsync(connection, transaction, child.Table, child.ParentColumn, guid, cancellationToken).ConfigureAwait(false))
            {
                if (child.OmitsDeletedRows && Convert.ToInt64(childRow.GetValueOrDefault("isDeleted") ?? 0L) != 0) continue;
                list.Add(await RowBodyAsync(connection, transaction, child.Table, childRow, child.Fields, child.Children, cancellationToken).ConfigureAwait(false));
            }
            body[child.PayloadKey] = list;
        }
        return body;
    }

    private static object? ServerValue(SyncFieldKind kind, object? value)
    {
        if (value is null) return null;
        return kind switch
        {
            SyncFieldKind.Boolean => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0,
            SyncFieldKind.Integer or SyncFieldKind.UnixTime => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            SyncFieldKind.Real => Convert.ToDouble(value, CultureInfo.InvariantCulture),
            SyncFieldKind.Json => value is string json && TryParse(json) is { } element ? SyncJson.Box(element) : value,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };
    }

    private static JsonElement? TryParse(string json)
    {
        try { return SyncJson.Parse(json); }
        catch (JsonException) { return null; }
    }


    private static async Task<List<Dictionary<string, object?>>> RowsAsync(SqliteConnection connection, SqliteTransaction? transaction,
        string table, string column, string value, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT * FROM {SqliteSync.Quote(table)} WHERE {SqliteSync.Quote(column)} = $value ORDER BY rowid;";
        command.Parameters.AddWithValue("$value", value);
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
