/*
 * Static helpers that run the three finance entry flows from a page: creating a charge, recording
 * a payment, and drafting an invoice from chosen charges. Each flow first checks that the session
 * has a current person. It then loads lists from the local finance, person and case services and
 * shows an editor dialog. The dialog's result is saved with that person's guid and the current
 * workspace file path. Each flow returns true only when it saved something, and false when the
 * profile check stopped it or the dialog was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Finance;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.Pages;

/// <summary>Общие финансовые действия.</summary>
internal static class FinanceQuickActions
{
    public static async Task<bool> ChargeAsync(XamlRoot xamlRoot, string? presetAgreementGuid)
    {
        if (!await EnsureActorAsync(xamlRoot, "начисление"))
            return false;

        var finance = LocalFinanceService.Current;
        // Only agreements whose engagements hold at least one fee component across all of them are
        // offered, so an agreement whose engagements have no fee components is left out.
        var withPrice = (await finance.ListAsync()).Where(item =>
            item.Engagements.SelectMany(engagement => engagement.FeeComponents).Any()).ToList();
        if (withPrice.Count == 0)
        {
            await AgreementDialogs.TipAsync(xamlRoot, "Начислить пока не по чему",
                "Ни у одного соглашения нет условий цены. Сначала откройте соглашение и добавьте финансовое условие.");
            return false;
        }

        var people = await LocalPersonService.Current.ListAsync();
        var cases = await LocalCaseService.Current.ListAsync();
        var result = await ChargeDialogs.ShowAsync(xamlRoot, null, withPrice, people, cases, presetAgreementGuid);
        // A null dialog result and a result with no Create payload both count as cancelled.
        if (result?.Create == null)
            return false;
        // The actor is read again after the dialog closes, so saving throws if the session no
        // longer has a current person.
        await finance.CreateChargeAsync(result.Create, RequireActor(), EvvaTro.Core.Workspace.LocalWorkspace.Current.FilePath);
        return true;
    }

    public static async Task<bool> PaymentAsync(XamlRoot xamlRoot, string? presetPayerGuid)
    {
        if (!await EnsureActorAsync(xamlRoot, "платёж"))
            return false;

        var finance = LocalFinanceService.Current;
        var people = await LocalPersonService.Current.ListAsync();
        var charges = await finance.ListChargesAsync();
        var ours = await finance.ListOurFirmGuidsAsync();
        var draft = await PaymentDialogs.ShowEditorAsync(xamlRoot, null, people, charges, ours, RequireActor(),
            presetPayerGuid);
        if (draft == null)
            return false;
        await finance.SavePaymentAsync(draft, RequireActor(), EvvaTro.Core.Workspace.LocalWorkspace.Current.FilePath);
        return true;
    }

    public static async Task<bool> CollectInvoiceAsync(XamlRoot xamlRoot, string agreementGuid, IReadOnlyList<string> chargeGuids)
    {
        if (!await EnsureActorAsync(xamlRoot, "счёт"))
            return false;
        var finance = LocalFinanceService.Current;
        var charges = await finance.ListChargesAsync();
        // The editor opens pre-filled with the given agreement and a copy of the selected charge
        // guids.
        var draft = await FinanceDocumentDialogs.ShowEditorAsync(xamlRoot, FinanceDocumentKind.Invoice, charges,
            new FinanceDocumentDraft
            {
                AgreementGuid = agreementGuid,
                ChargeGuids = chargeGuids.ToList()
            });
        if (draft == null)
            return false;
        await finance.SaveInvoiceDraftAsync(draft, RequireActor(), EvvaTro.Core.Workspace.LocalWorkspace.Current.FilePath);
        return true;
    }

    private static async Task<bool> EnsureActorAsync(XamlRoot xamlRoot, string action)
    {
        if (AppSession.Current.HasActor)
            return true;
        // The action word is placed into the message, naming what cannot be saved.
        await AgreementDialogs.TipAsync(xamlRoot, "Нужен профиль", $"Сначала выберите в настройках карточку «Я в этой базе». Без неё {action} нельзя сохранить.");
        return false;
    }

    /// <summary>
    /// Throws FinanceWriteException when there is no current person, instead of returning null to
    /// the save calls.
    /// </summary>
    private static string RequireActor() =>
        AppSession.Current.CurrentPersonGuid
        ?? throw new FinanceWriteException("Сначала выберите «Я в этой базе» в настройках.");
}
