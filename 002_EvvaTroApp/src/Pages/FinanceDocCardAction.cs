namespace EvvaTro.App.Pages;

/// <summary>
/// Действия, отправляемые карточкой финансового документа (выставленный счёт /
/// акт / закрывающий) на обработку. Значения числовые и совпадают с порядком объявления.
/// </summary>
internal enum FinanceDocCardAction
{
    /// <summary>
    /// Explicit numbers carry the action sent by the card, so an existing value must keep its
    /// number when members are added.
    /// </summary>
    Close = 0,
    Edit = 1,
    Issue = 2,
    Sign = 3,
    Cancel = 4,
}
