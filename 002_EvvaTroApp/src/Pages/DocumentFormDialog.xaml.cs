/*
 * Holds one finance document card action as an immutable result value.
 */
namespace EvvaTro.App.Pages
{
    /// <summary>
    /// Two results compare equal whenever their Action values match.
    /// </summary>
    internal readonly record struct FinanceDocCardResult(FinanceDocCardAction Action);
}
