/*
 * One payment prepared for the payments list: every label is already formatted text, SearchText
 * joins the fields the search box matches, and Payment keeps the record the row was built from.
 */
using EvvaTro.Core.Finance;

namespace EvvaTro.App.ViewModels;

public sealed class PaymentRow {
    public required string Guid { get; init; }
    public required string Title { get; init; }
    public required string PayerName { get; init; }
    public string? PayerAvatarUrl { get; init; }
    public required string PayeeName { get; init; }
    public required string SumLabel { get; init; }
    public required string AllocatedLabel { get; init; }
    public required string Status { get; init; }
    public required string StatusLabel { get; init; }
    public required string DateLabel { get; init; }
    public required string SearchText { get; init; }
    public required Payment Payment { get; init; }
}
