using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static EvvaTro.App.Pages.DialogForms;

namespace EvvaTro.App.Pages;

/// <summary>A new charge (Create) or the changed existing one (Existing).</summary>
internal sealed record ChargeDialogResult(ChargeCreateRequest? Create, Charge? Existing);

/// <summary>Форма начисления по соглашению.</summary>
internal static class ChargeDialogs
{
    public static async Task<ChargeDialogResult?> ShowAsync(XamlRoot xamlRoot, Charge? existing, IReadOnlyList<Agreement> agreementsWithPrice,
        IReadOnlyList<Person> people, IReadOnlyList<CaseItem> cases, string? presetAgreementGuid)
    {
        if (existing is null && agreementsWithPrice.Count == 0)
        {
            await AppDialogs.TipAsync(xamlRoot, "Нет условий оплаты", "Начислить можно только по соглашению с условиями оплаты. Сначала заполните их в соглашении.");
            return null;
        }
        var agreementBox = Choice("Соглашение", agreementsWithPrice.Select(item => ((string?)item.Guid, item.Title)), existing?.AgreementGuid ?? presetAgreementGuid);
        agreementBox.IsEnabled = existing is null;
        var feeBox = new ComboBox { Header = "Условие оплаты", MinWidth = 360, DisplayMemberPath = nameof(KeyLabel.Label) };
        void FillFees()
        {
            var agreement = agreementsWithPrice.FirstOrDefault(item => AgreementRules.SameGuid(item.Guid, Key(agreementBox)));
            var fees = agreement?.Engagements.SelectMany(item => item.FeeComponents).Select(fee => new KeyLabel(fee.Guid, $"{fee.Title} · {fee.AmountLabel}")).ToList() ?? [];
            feeBox.ItemsSource = fees;
            feeBox.SelectedItem = fees.FirstOrDefault(item => AgreementRules.SameGuid(item.Key, existing?.FeeComponentGuid)) ?? fees.FirstOrDefault();
        }
        agreementBox.SelectionChanged += (_, _) => FillFees();
        FillFees();
        feeBox.IsEnabled = existing is null;
        var title = Field("За что", existing?.Title);
        var sum = Field("Сумма", existing is null ? "" : FinanceMoney.FormatField(existing.Sum));
        var due = DateField("Оплатить до", existing?.DueDate);
        var periodStart = DateField("Период с", existing?.PeriodStart);
        var periodEnd = DateField("Период по", existing?.PeriodEnd);
        var payer = Choice("Плательщик", people.Select(item => ((string?)item.Guid, item.DisplayName)).Prepend((null, "Как в условиях оплаты")), existing?.PayerGuid);
        var caseBox = Choice("Дело", cases.Select(item => ((string?)item.Guid, item.DisplayTitle)).Prepend((null, "(без дела)")), existing?.CaseGuid);
        var active = new ToggleSwitch { Header = "Действует", IsOn = existing?.Status != "cancelled", IsEnabled = existing is not null };
        var error = ErrorText();
        var dialog = Dialog(xamlRoot, existing is null ? "Новое начисление" : "Начисление", existing is null ? "Начислить" : "Сохранить",
            Form(agreementBox, feeBox, title, sum, due, periodStart, periodEnd, payer, caseBox, active, error));
        ChargeDialogResult? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            error.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(title.Text)) { args.Cancel = true; Show(error, "Укажите, за что начисление."); return; }
            if (!FinanceMoney.TryParseKopecks(sum.Text, out var kopecks, out var problem) || kopecks <= 0)
            {
                args.Cancel = true;
                Show(error, problem ?? "Сумма начисления должна быть больше нуля.");
                return;
            }
            if (existing is null)
            {
                if (Key(agreementBox) is not { } agreementGuid) { args.Cancel = true; Show(error, "Выберите соглашение."); return; }
                result = new ChargeDialogResult(new ChargeCreateRequest
                {
                    AgreementGuid = agreementGuid, FeeComponentGuid = Key(feeBox), Title = title.Text.Trim(), Sum = kopecks,
                    DueDate = ToDateOnly(due), PeriodStart = ToDateOnly(periodStart), PeriodEnd = ToDateOnly(periodEnd), PayerGuid = Key(payer), CaseGuid = Key(caseBox),
                }, null);
            }
            else
            {
                existing.Title = title.Text.Trim();
                existing.Sum = kopecks;
                existing.DueDate = ToDateOnly(due);
                existing.PeriodStart = ToDateOnly(periodStart);
                existing.PeriodEnd = ToDateOnly(periodEnd);
                existing.PayerGuid = Key(payer) ?? existing.PayerGuid;
                existing.CaseGuid = Key(caseBox);
                existing.Status = active.IsOn ? "active" : "cancelled";
                result = new ChargeDialogResult(null, existing);
            }
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }
}
