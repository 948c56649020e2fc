/*
 * Stores named filter presets for each section in the workspace's FILTER_PRESET table, keeping
 * each preset's condition rows as one JSON text column. Listing reads one section's presets sorted
 * by name. Saving validates the name and gives the preset a guid if it has none. It then removes
 * any other preset with that name in the section and upserts this one by guid, inside a single
 * write transaction.
 */
using System.Text.Json;
using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Queries;

/// <summary>Saved filter presets, per section, in the workspace (FILTER_PRESET; not synchronized).</summary>
public sealed class LocalFilterPresetService
{
    public static LocalFilterPresetService Current { get; } = new();

    /// <summary>
    /// Read again on every access, so each call works against whichever workspace is current at
    /// that moment.
    /// </summary>
    private static string Path => LocalWorkspace.Current.FilePath;

    /// <summary>
    /// A NULL rows column is read as "[]", and a JSON null deserializes to an empty list, so Rows
    /// is never null. SQLite's NOCASE collation folds only ASCII letters, so Cyrillic names sort
    /// case-sensitively.
    /// </summary>
    public Task<IReadOnlyList<FilterPreset>> ListAsync(string section, CancellationToken cancellationToken = default) =>
        LocalRows.ReadAsync<IReadOnlyList<FilterPreset>>(Path, async (connection, token) =>
            await LocalRows.QueryAsync(connection, null, "SELECT guid, section, name, rows FROM FILTER_PRESET WHERE section = $section ORDER BY name COLLATE NOCASE;",
                row => new FilterPreset
                {
                    Guid = row.Str("guid"), Section = row.Str("section"), Name = row.Str("name"),
                    Rows = JsonSerializer.Deserialize<List<FilterPresetRow>>(row.Text("rows") ?? "[]") ?? [],
                }, token, ("$section", section)), cancellationToken);

    /// <summary>Saves the preset; one of the same name in the section is replaced.</summary>
    public Task SaveAsync(FilterPreset preset)
    {
        // Rejects the save before any database work is done. A missing guid is written back onto
        // the caller's object, so after the call the caller holds the id that was stored.
        if (string.IsNullOrWhiteSpace(preset.Name)) throw new ArgumentException("Укажите название набора условий.");
        if (string.IsNullOrWhiteSpace(preset.Guid)) preset.Guid = Guid.NewGuid().ToString();
        return LocalRows.WriteAsync(Path, async (connection, transaction, token) =>
        {
            // Runs first, in the same transaction as the upsert. It drops a different preset that
            // has the same section and trimmed name. Saving a new "Overdue" over an existing
            // "Overdue" therefore leaves one row, while the preset's own row is kept for the
            // update below.
            await LocalRows.ExecuteAsync(connection, transaction, "DELETE FROM FILTER_PRESET WHERE section = $section AND name = $name AND guid <> $guid;", token,
                ("$section", preset.Section), ("$name", preset.Name.Trim()), ("$guid", preset.Guid));
            // Upsert keyed on guid: a new row gets created = LocalRows.Now, and an existing row
            // keeps its created value while its section, name and rows are replaced.
            return await LocalRows.ExecuteAsync(connection, transaction, """
                INSERT INTO FILTER_PRESET (guid, section, name, rows, created) VALUES ($guid, $section, $name, $rows, $now)
                ON CONFLICT(guid) DO UPDATE SET section = excluded.section, name = excluded.name, rows = excluded.rows;
                """, token, ("$guid", preset.Guid), ("$section", preset.Section), ("$name", preset.Name.Trim()),
                ("$rows", JsonSerializer.Serialize(preset.Rows)), ("$now", LocalRows.Now));
        });
    }

    /// <summary>
    /// Removes by guid alone, whatever the section; an unknown guid deletes nothing.
    /// </summary>
    public Task DeleteAsync(string guid) =>
        LocalRows.WriteAsync(Path, (connection, transaction, token) =>
            LocalRows.ExecuteAsync(connection, transaction, "DELETE FROM FILTER_PRESET WHERE guid = $guid;", token, ("$guid", guid)));
}
