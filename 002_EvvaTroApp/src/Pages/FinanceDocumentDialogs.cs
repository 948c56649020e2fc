using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static EvvaTro.App.Pages.DialogForms;

namespace EvvaTro.App.Pages;

/// <summary>Карточка и редактор счёта или акта.</summary>
internal static class FinanceDocumentDialogs
{
    public static async Task<FinanceDocCardResult> ShowCardAsync(XamlRoot xamlRoot, FinanceDocumentKind kind, FinanceDocRow row, IReadOnlyList<Charge> charges)
    {
        var children = new List<UIElement>
        {
            Line("Статус", row.StatusLabel), Line("Плательщик", row.PayerName), Line("Сумма", row.SumLabel), Line("Дата", row.DateLabel),
            Line(kind == FinanceDocumentKind.Invoice ? "Срок оплаты" : "Подписан", row.ExtraLabel),
        };
        children.AddRange(charges.Select(charge => Line("Начисление", charge.Line)));
        var draft = FinanceDocStatusCodes.IsDraft(row.Status);
        var pending = new FinanceDocCardResult(FinanceDocCardAction.Close);
        var dialog = Dialog(xamlRoot, row.Title, draft ? "Изменить" : null, Form([.. children]), "Закрыть");
        if (draft) dialog.SecondaryButtonText = "Выставить";
        else if (kind == FinanceDocumentKind.Act && row.Status == "issued") dialog.SecondaryButtonText = "Подписан";
        if (row.Status != "cancelled")
        {
            var cancel = new HyperlinkButton { Content = kind == FinanceDocumentKind.Invoice ? "Отменить счёт" : "Отменить акт" };
            cancel.Click += (_, _) => { pending = new FinanceDocCardResult(FinanceDocCardAction.Cancel); dialog.Hide(); };
            ((StackPanel)((ScrollViewer)dialog.Content).Content).Children.Add(cancel);
        }
        var result = await AppDialogs.ShowAsync(dialog);
        if (pending.Action != FinanceDocCardAction.Close) return pending;
        return result switch
        {
            ContentDialogResult.Primary => new FinanceDocCardResult(FinanceDocCardAction.Edit),
            ContentDialogResult.Secondary when draft => new FinanceDocCardResult(FinanceDocCardAction.Issue),
            ContentDialogResult.Secondary => new FinanceDocCardResult(FinanceDocCardAction.Sign),
            _ => new FinanceDocCardResult(FinanceDocCardAction.Close),
        };
    }

    /// <summary>The draft's date and charges: only active charges not in another document are offered.</summary>
    public static async Task<FinanceDocumentDraft?> ShowEditorAsync(XamlRoot xamlRoot, FinanceDocumentKind kind, IReadOnlyList<Charge> charges,
        FinanceDocumentDraft? initial, string? existingGuid = null)
    {
        var chosen = new HashSet<string>(initial?.ChargeGuids ?? [], StringComparer.OrdinalIgnoreCase);
        var offered = charges.Where(charge => chosen.Contains(charge.Guid) || charge.Status == "active"
            && (kind == FinanceDocumentKind.Invoice ? charge.InvoiceGuid : charge.ActGuid) is null).ToList();
        var date = DateField("Дата", initial?.Date ?? DateOnly.FromDateTime(DateTime.Today));
        var due = DateField("Оплатить до", initial?.DueDate);
        var boxes = offered.Select(charge => new CheckBox { Content = $"{charge.PayerName} · {charge.Line}", IsChecked = chosen.Contains(charge.Guid), Tag = charge.Guid }).ToList();
        var error = ErrorText();
        var children = new List<UIElement> { date };
        if (kind == FinanceDocumentKind.Invoice) children.Add(due);
        children.Add(new TextBlock { Text = offered.Count == 0 ? "Нет начислений, которые можно включить." : "Начисления одного плательщика:", TextWrapping = TextWrapping.WrapWholeWords });
        children.AddRange(boxes);
        children.Add(error);
        var title = kind == FinanceDocumentKind.Invoice ? (existingGuid is null ? "Новый счёт" : "Счёт") : (existingGuid is null ? "Новый акт" : "Акт");
        var dialog = Dialog(xamlRoot, title, "Сохранить", Form([.. children]));
        FinanceDocumentDraft? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var selected = boxes.Where(box => box.IsChecked == true).Select(box => (string)box.Tag).ToList();
            if (selected.Count == 0) { args.Cancel = true; Show(error, "Выберите начисления."); return; }
            var payers = offered.Where(charge => selected.Contains(charge.Guid)).Select(charge => charge.PayerGuid ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (payers > 1) { args.Cancel = true; Show(error, "Документ собирается из начислений одного плательщика."); return; }
            result = new FinanceDocumentDraft
            {
                Guid = existingGuid ?? initial?.Guid, Date = ToDateOnly(date), DueDate = kind == FinanceDocumentKind.Invoice ? ToDateOnly(due) : null,
                Currency = initial?.Currency ?? "RUB", AgreementGuid = initial?.AgreementGuid, OwnerGuid = initial?.OwnerGuid, ChargeGuids = selected,
            };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }
}
