using EvvaTro.Core.Finance;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// Строка списка счётов и актов финансов: выбранный документ равен загруженной модели,
/// без вторичного запроса по гуиду.
/// </summary>
public sealed class FinanceDocRow
{
    /// <summary>
    /// The document key, kept as a string.
    /// </summary>
    public required string Guid { get; init; }
    public required string Title { get; init; }
    public required string PayerName { get; init; }
    public string? PayerAvatarUrl { get; init; }
    public required string SumLabel { get; init; }
    public required string Status { get; init; }
    public required string StatusLabel { get; init; }
    public required string DateLabel { get; init; }
    public required string ExtraLabel { get; init; }
    public required string SearchText { get; init; }
    /// <summary>
    /// Both Invoice and Act are nullable. This type does not enforce which one is set.
    /// </summary>
    public Invoice? Invoice { get; init; }
    public Act? Act { get; init; }
}
