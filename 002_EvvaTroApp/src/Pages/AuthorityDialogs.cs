using EvvaTro.App.Services;
using EvvaTro.Core.Authorities;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static EvvaTro.App.Pages.DialogForms;

namespace EvvaTro.App.Pages;

/// <summary>Карточка, редактор и отзыв доверенности или ордера.</summary>
internal static class AuthorityDialogs
{
    public static async Task<AuthorityDoc?> ShowEditorAsync(XamlRoot xamlRoot, AuthorityDoc? existing, IReadOnlyList<Person> people, IReadOnlyList<CaseItem> cases)
    {
        var kind = Choice("Вид", [("poa", "Доверенность"), ("order", "Ордер")], existing?.Kind ?? "poa");
        var number = Field("Номер", existing?.Number);
        var issue = DateField("Выдана", existing?.IssueDate ?? DateOnly.FromDateTime(DateTime.Today));
        var expiry = DateField("Действует до", existing?.ExpiryDate);
        var choices = people.Select(item => ((string?)item.Guid, item.DisplayName)).ToList();
        var principal = Choice("Доверитель", choices, existing?.PrincipalGuid);
        var representative = Choice("Представитель", choices.Where(item => people.First(person => person.Guid == item.Item1).Type == PersonType.Natural),
            existing?.RepresentativeGuid ?? AppSession.Current.CurrentPersonGuid);
        var caseBox = Choice("Дело", cases.Select(item => ((string?)item.Guid, item.DisplayTitle)).Prepend((null, "(без дела)")), existing?.CaseGuids.FirstOrDefault());
        var powers = Field("Полномочия, по одному в строке", string.Join("\n", existing?.Powers ?? []), multiline: true);
        var error = ErrorText();
        var dialog = Dialog(xamlRoot, existing is null ? "Новая доверенность" : "Доверенность", "Сохранить",
            Form(kind, number, issue, expiry, principal, representative, caseBox, powers, error));
        AuthorityDoc? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(number.Text)) { args.Cancel = true; Show(error, "Укажите номер документа."); return; }
            if (Key(principal) is null || Key(representative) is null) { args.Cancel = true; Show(error, "Укажите доверителя и представителя."); return; }
            result = new AuthorityDoc
            {
                Guid = existing?.Guid ?? "", Kind = Key(kind) ?? "poa", Number = number.Text.Trim(), IssueDate = ToDateOnly(issue), ExpiryDate = ToDateOnly(expiry),
                Status = existing?.Status ?? "active", PrincipalGuid = Key(principal), RepresentativeGuid = Key(representative),
                CaseGuids = Key(caseBox) is { } caseGuid ? [caseGuid] : [],
                Powers = (powers.Text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    public static async Task<bool> ConfirmRevokeAsync(XamlRoot xamlRoot, AuthorityDoc document) =>
        await AppDialogs.ShowAsync(new ContentDialog
        {
            Title = "Отозвать документ?", Content = $"{document.KindLabel} № {document.Number} будет отмечен отозванным и останется в списке.",
            PrimaryButtonText = "Отозвать", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close, XamlRoot = xamlRoot,
        }) == ContentDialogResult.Primary;

    public static async Task ShowCardAsync(XamlRoot xamlRoot, AuthorityDoc document, DateOnly today)
    {
        var status = AuthorityRules.Evaluate(document.Status, document.ExpiryDate, today);
        var days = document.ExpiryDate is { } expiry && status is "active" or "expiring" ? $" (осталось дней: {expiry.DayNumber - today.DayNumber})" : "";
        var children = new List<UIElement>
        {
            Line("Статус", document.StatusLabel + days), Line("Доверитель", document.PrincipalName), Line("Представитель", document.RepresentativeName),
            Line("Выдана", document.IssueLabel), Line("Действует до", document.ExpiryLabel),
        };
        children.AddRange(document.Powers.Select(power => Line("Полномочие", power)));
        await AppDialogs.ShowAsync(Dialog(xamlRoot, $"{document.KindLabel} № {document.Number}", null, Form([.. children]), "Закрыть"));
    }
}
