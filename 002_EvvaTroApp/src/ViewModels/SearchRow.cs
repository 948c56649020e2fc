/*
 * Plain display records for the search list. Each SearchRow is one list entry, and its RowKind
 * says which optional payload is filled: hit, recent open, recent query or court link. Each
 * SearchKindChip is one kind filter with its count.
 */
using EvvaTro.Core.Queries;

namespace EvvaTro.App.ViewModels;

public sealed class SearchRow
{
    public string Header { get; init; } = "";
    public required string Id { get; init; }
    public required SearchRowKind RowKind { get; init; }
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Glyph { get; init; } = "\uE721";
    public SearchHit? Hit { get; init; }
    public RecentSearchOpen? RecentOpen { get; init; }
    public string? RecentQuery { get; init; }
    public CourtSearchUrl? Court { get; init; }
    public bool IsHeader => RowKind == SearchRowKind.Header;
}

public sealed class SearchKindChip
{
    public required string Label { get; init; }
    public int Count { get; init; }
    /// <summary>
    /// Null marks the chip that clears the kind filter.
    /// </summary>
    public SearchHitKind? Kind { get; init; }
    public string Glyph { get; init; } = "\uEA37";
    public bool IsSelected { get; init; }
}
