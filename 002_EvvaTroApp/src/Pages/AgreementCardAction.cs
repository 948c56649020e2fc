namespace EvvaTro.App.Pages;

/// <summary>
/// Действия, отправляемые карточкой договора на услуги на обработку.
/// Значения числовые и совпадают с порядком объявления.
/// </summary>
internal enum AgreementCardAction
{
    /// <summary>
    /// The numbers are explicit because the card sends them as its action, so renumbering an
    /// existing member changes what a sent action means.
    /// </summary>
    Close = 0,
    Edit = 1,
    NewCharge = 2,
    OpenCharge = 3,
}
