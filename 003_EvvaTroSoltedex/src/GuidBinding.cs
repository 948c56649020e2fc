/*
 * Holds the result of matching local records against server GUIDs. A BindingPlan has one
 * BindingSummary of counts per kind, plus BindingChoice entries. Each choice pairs a local record
 * with its candidate server records, and each candidate has a reason and a title.
 */
using Microsoft.Data.Sqlite;
namespace EvvaTro.Soltedex;
public sealed class BindingCandidate {
    public required string ServerGuid { get; init; }
    public required string Reason { get; init; }
    public required string Title { get; init; }
}
public sealed class BindingChoice {
    public required string LocalGuid { get; init; }
    public required string Kind { get; init; }
    public required string LocalTitle { get; init; }
    public required IReadOnlyList<BindingCandidate> Candidates { get; init; }
    public bool IsAmbiguous { get; init; }
}
public sealed class BindingPlan {
    public required IReadOnlyList<BindingSummary> Summaries { get; init; }
    public required IReadOnlyList<BindingChoice> Choices { get; init; }
}
public sealed class BindingSummary {
    public required string Kind { get; init; }
    public int AlreadyLinked { get; init; }
    public int ToCreate { get; init; }
    public int ToLink { get; init; }
    public int Ambiguous { get; init; }
}
