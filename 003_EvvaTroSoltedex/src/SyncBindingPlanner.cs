/*
 * Plans how local SQLite rows are bound to server sync items before a resource is synced.
 * PlanAsync indexes the server items that are not deleted by their normalized matching-key values.
 * It then reads each local row that is not marked isDeleted or denySync. A row whose guid already
 * exists on the server is AlreadyLinked; otherwise it becomes Create, Link or Ambiguous, depending
 * on how many distinct server items share one of its key values. SyncBindingPlan keeps these
 * decisions and recounts each kind every time a count property is read.
 */
namespace EvvaTro.Soltedex;

public abstract record SyncBindingDecision(string LocalGuid)
{
    public sealed record AlreadyLinked(string LocalGuid) : SyncBindingDecision(LocalGuid);
    public sealed record Create(string LocalGuid) : SyncBindingDecision(LocalGuid);
    public sealed record Link(string LocalGuid, SyncBindingCandidate Candidate) : SyncBindingDecision(LocalGuid);
    public sealed record Ambiguous(string LocalGuid, IReadOnlyList<SyncBindingCandidate> Candidates) : SyncBindingDecision(LocalGuid);
}

public sealed class SyncBindingCandidate
{
    public required string ServerGuid { get; init; }
    public required string Reason { get; init; }
    public required string Title { get; init; }
}

public sealed class SyncBindingPlan
{
    public required SyncResource Resource { get; init; }
    public required IReadOnlyList<SyncBindingDecision> Decisions { get; init; }
    public int AlreadyLinked => Decisions.Count(item => item is SyncBindingDecision.AlreadyLinked);
    public int ToCreate => Decisions.Count(item => item is SyncBindingDecision.Create);
    public int ToLink => Decisions.Count(item => item is SyncBindingDecision.Link);
    public int Ambiguous => Decisions.Count(item => item is SyncBindingDecision.Ambiguous);
}

public static class SyncBindingPlanner
{
    /// <summary>
    /// Each tuple gives the local column name, the server JSON field and a label used in candidate
    /// reasons. Resources without keys get an empty list, so their unlinked rows always plan as
    /// Create.
    /// </summary>
    public static IReadOnlyList<(string PropertyName, string Column, string Label)> MatchingKeys(SyncResource resource) => resource switch
    {
        SyncResource.Person => [("inn", "inn", "ИНН"), ("ogrn", "ogrn", "ОГРН")],
        SyncResource.Case => [("numberInCourt", "number_in_court", "номер дела"), ("uid", "uid", "идентификатор дела")],
        SyncResource.MonitoringCase => [("caseUin", "case_uin", "УИД")],
        _ => [],
    };

    public static async Task<SyncBindingPlan> PlanAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        SyncResource resource,
        IReadOnlyList<SyncItem> serverItems,
        CancellationToken cancellationToken = default)
    {
        var mapping = SyncEntityMapping.For(resource);
        var keys = MatchingKeys(resource);
        // Deleted server items are still added to this set, so a local row whose guid matches one
        // counts as AlreadyLinked instead of being matched again.
        var serverGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = new Dictionary<string, List<SyncBindingCandidate>>(StringComparer.Ordinal);
        foreach (var item in serverItems)
        {
            serverGuids.Add(item.Guid);
            if (item.IsDeleted) continue;
            foreach (var key in keys)
            {
                var value = Normalized(SyncJson.LookupString(item.Dictionary, key.Column));
                if (value is null) continue;
                // Prefixing the column keeps equal values under different keys apart, e.g. inn
                // 7701 is stored under "inn|7701".
                var lookup = key.Column + "|" + value;
                var list = index.GetValueOrDefault(lookup) ?? [];
                list.Add(new SyncBindingCandidate { ServerGuid = item.Guid, Reason = key.Label + " " + value, Title = TitleOf(item.Dictionary) });
                index[lookup] = list;
            }
        }

        var decisions = new List<SyncBindingDecision>();
        // The guid column comes first, so key i is read at reader ordinal i + 1.
        var columns = string.Join(", ", new[] { "guid" }.Concat(keys.Select(item => item.PropertyName)).Select(SqliteSync.Quote));
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
SELECT {columns}
  FROM {SqliteSync.Quote(mapping.Table)}
 WHERE COALESCE(isDeleted, 0) = 0 AND COALESCE(denySync, 0) = 0;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var guid = reader.GetString(0);
            if (serverGuids.Contains(guid))
            {
                decisions.Add(new SyncBindingDecision.AlreadyLinked(guid));
                continue;
            }
            var candidates = new List<SyncBindingCandidate>();
            for (var index2 = 0; index2 < keys.Count; index2++)
            {
                if (reader.IsDBNull(index2 + 1)) continue;
                var value = Normalized(reader.GetValue(index2 + 1));
                if (value is null) continue;
                // A server item that matches on several keys is added only once, with guids
                // compared case-insensitively.
                foreach (var candidate in index.GetValueOrDefault(keys[index2].Column + "|" + value) ?? [])
                    if (candidates.All(item => !string.Equals(item.ServerGuid, candidate.ServerGuid, StringComparison.OrdinalIgnoreCase)))
                        candidates.Add(candidate);
            }

            // For example, a row whose inn and ogrn point to two different server items becomes
            // Ambiguous.
            decisions.Add(candidates.Count switch
            {
                0 => new SyncBindingDecision.Create(guid),
                1 => new SyncBindingDecision.Link(guid, candidates[0]),
                _ => new SyncBindingDecision.Ambiguous(guid, candidates),
            });
        }

        return new SyncBindingPlan { Resource = resource, Decisions = decisions };
    }

    public static string? Normalized(object? value)
    {
        // Values are trimmed and upper-cased so " ab12 " and "AB12" match; empty text and "0"
        // yield null and never match.
        var text = (value as string ?? Convert.ToString(value))?.Trim().ToUpperInvariant();
        return string.IsNullOrWhiteSpace(text) || text == "0" ? null : text;
    }

    /// <summary>
    /// Uses the first display field present, then falls back to the guid, then to an empty string.
    /// </summary>
    private static string TitleOf(IReadOnlyDictionary<string, object?> raw) => SyncJson.LookupString(raw, "full_name", "title", "caption") ?? SyncJson.LookupString(raw, "guid") ?? "";
}
