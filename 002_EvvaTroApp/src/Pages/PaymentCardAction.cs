namespace EvvaTro.App.Pages;

/// <summary>
/// Действия, отправляемые карточкой платежа на обработку.
/// Значения числовые и совпадают с порядком объявления.
/// </summary>
internal enum PaymentCardAction
{
    /// <summary>
    /// The card passes these values on as numbers, so existing members must keep their assigned
    /// values.
    /// </summary>
    Close = 0,
    Edit = 1,
    Allocate = 2,
    Post = 3,
    Cancel = 4,
}
