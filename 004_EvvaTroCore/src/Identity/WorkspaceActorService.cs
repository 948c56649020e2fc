using EvvaTro.Core.Workspace;

namespace EvvaTro.Core.Identity;

public sealed record WorkspaceActorCandidate(string Guid, string DisplayName, string? AvatarUrl);

/// <summary>
/// The people who can be the author of a personal workspace: its live individuals' cards.
/// </summary>
public sealed class WorkspaceActorService
{
    public async Task<IReadOnlyList<WorkspaceActorCandidate>> ListCandidatesAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var connection = WorkspaceSchema.Open(path);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT guid, COALESCE(NULLIF(trim(fullName), ''), trim(COALESCE(lastName, '') || ' ' || COALESCE(firstName, '') || ' ' || COALESCE(secondName, ''))) AS name,
                   avatarURL
              FROM PERSON_DATA
             WHERE COALESCE(isDeleted, 0) = 0 AND COALESCE(typeNum, 1) = 1
             ORDER BY name COLLATE NOCASE;
            """;
        var result = new List<WorkspaceActorCandidate>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(reader.GetString(0), reader.IsDBNull(1) || reader.GetString(1).Length == 0 ? "Карточка без имени" : reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2)));
        return result;
    }
}
