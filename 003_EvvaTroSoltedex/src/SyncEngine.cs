/*
 * Classifies sync failures by kind and builds each kind through a static factory, whose fixed
 * messages are user-facing Russian text. ShortDescription turns a failure into a compact code,
 * adding the message only where it adds detail. A merge plan collects the field maps to take, the
 * child rows to take, the conflict entries, and a count of values kept local; HasDifferences
 * summarises all four.
 */
namespace EvvaTro.Soltedex;

public sealed class SyncException : Exception
{
    public SyncException(
        SyncErrorKind kind,
        string message,
        IReadOnlyDictionary<string, object?>? conflictItem = null,
        Exception? innerException = null) : base(message, innerException)
    {
        Kind = kind;
        ConflictItem = conflictItem;
    }

    public SyncErrorKind Kind { get; }
    public int? RetryAfterSeconds { get; internal set; }
    public IReadOnlyDictionary<string, object?>? ConflictItem { get; }
    /// <summary>
    /// Only Temporary counts as retryable. RetryAfterSeconds is not read here and can only be set
    /// by code inside the same assembly.
    /// </summary>
    public bool IsRetryable => Kind == SyncErrorKind.Temporary;
    /// <summary>
    /// Most kinds put a code before the message. WorkspaceNotBound and Conflict give the bare code,
    /// AccountMismatch gives the message alone, and MalformedResponse or any kind not listed falls
    /// to the last arm.
    /// </summary>
    public string ShortDescription => Kind switch
    {
        SyncErrorKind.WorkspaceNotBound => "workspace_not_bound",
        SyncErrorKind.AccountMismatch => Message,
        SyncErrorKind.AuthenticationFailed => "authentication_failed: " + Message,
        SyncErrorKind.AccessDenied => "access_denied: " + Message,
        SyncErrorKind.CursorInvalid => "cursor_invalid: " + Message,
        SyncErrorKind.Conflict => "conflict",
        SyncErrorKind.DependencyMissing => Message.StartsWith("dependency_missing", StringComparison.Ordinal) ? Message : "dependency_missing: " + Message,
        SyncErrorKind.OperationRejected => Message.StartsWith("allocation_rejected", StringComparison.Ordinal) ? Message : "operation_rejected: " + Message,
        SyncErrorKind.BadRequest => "bad_request: " + Message,
        SyncErrorKind.Temporary => "temporary: " + Message,
        SyncErrorKind.ApplyFailed => "apply_failed: " + Message,
        SyncErrorKind.IdentityUnresolved => "identity_unresolved: " + Message,
        _ => "malformed_response: " + Message
    };

    public static SyncException Malformed(string text) => new(SyncErrorKind.MalformedResponse, text);
    public static SyncException WorkspaceNotBound() => new(SyncErrorKind.WorkspaceNotBound, "База не привязана к серверу Soltedex");
    public static SyncException AccountMismatch(string expected, string actual) =>
        new(SyncErrorKind.AccountMismatch, "Эта база подключена к другой учётной записи Soltedex. Войдите под той записью, к которой подключена база, или выберите «Сделать базу личной» в настройках и подключите её заново.");
    public static SyncException Authentication(string text) => new(SyncErrorKind.AuthenticationFailed, text);
    public static SyncException AccessDenied(string text) => new(SyncErrorKind.AccessDenied, text);
    public static SyncException CursorInvalid(string text) => new(SyncErrorKind.CursorInvalid, text);
    /// <summary>
    /// The given item is kept in ConflictItem so that a handler can inspect it.
    /// </summary>
    public static SyncException Conflict(IReadOnlyDictionary<string, object?> item) =>
        new(SyncErrorKind.Conflict, "Версии записи разошлись", item);
    public static SyncException DependencyMissing(string text) => new(SyncErrorKind.DependencyMissing, text);
    public static SyncException OperationRejected(string text) => new(SyncErrorKind.OperationRejected, text);
    public static SyncException BadRequest(string text) => new(SyncErrorKind.BadRequest, text);
    public static SyncException Temporary(string text) => new(SyncErrorKind.Temporary, text);
    public static SyncException ApplyFailed(string text) => new(SyncErrorKind.ApplyFailed, text);
    public static SyncException IdentityUnresolved(string text) => new(SyncErrorKind.IdentityUnresolved, text);
}

/// <summary>
/// Pairs a child row, keyed by Table and Guid, with the field maps to take and the server values
/// they come from.
/// </summary>
public sealed class SyncChildTake
{
    public required string Table { get; init; }
    public required string Guid { get; init; }
    public required IReadOnlyList<SyncFieldMap> Fields { get; init; }
    public required IReadOnlyDictionary<string, object?> Server { get; init; }
}

public sealed class SyncMergePlan
{
    public List<SyncFieldMap> Takes { get; } = [];
    public List<SyncChildTake> ChildTakes { get; } = [];
    public List<string> Conflicts { get; } = [];
    public int KeptLocal { get; set; }
    /// <summary>
    /// True when any list is non-empty or KeptLocal is positive, so a plan that only kept local
    /// values still counts as having differences.
    /// </summary>
    public bool HasDifferences => Conflicts.Count > 0 || Takes.Count > 0 || ChildTakes.Count > 0 || KeptLocal > 0;
}
