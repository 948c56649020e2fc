/*
 * Holds one stored sync conflict: the entity it concerns, optional local and server payloads, and
 * its resolution state.
 */
using System.Text.Json;

namespace EvvaTro.Soltedex;

public sealed class SyncConflictRow
{
    public long Id { get; init; }
    public string? OperationId { get; init; }
    public required string EntityKind { get; init; }
    public required string EntityGuid { get; init; }
    public string? LocalPayload { get; init; }
    public string? ServerPayload { get; init; }
    /// <summary>
    /// Resolution is "unresolved" unless an initializer sets it.
    /// </summary>
    public string Resolution { get; init; } = "unresolved";
}
