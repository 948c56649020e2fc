/*
 * Tests for agreements, charges, payments, finance documents, receivables and the billing queue.
 * Sums are kept in hundredths of a rouble, as the "20 000,00 ₽" label for 20_000_00 shows.
 * AgreementWithFeeAsync seeds a client's case under one fee agreement and is reused by the search
 * tests. The long test chains charges, a posted payment, partial allocation, an invoice and an
 * act, then reads receivables and the billing queue. The other test checks the refusals of the
 * agreement and payment rules.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Finance;
using Xunit;

namespace EvvaTro.Tests;

public class FinanceTests
{
    /// <summary>
    /// Due dates are built as offsets from this value, so the expectations hold on any day the
    /// tests run.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>A client's case under an agreement with a fixed fee, as the agreement editor saves it.</summary>
    internal static async Task<(AgreementsViewModel Agreements, Agreement Agreement, string ClientGuid)> AgreementWithFeeAsync(TempFolder temp)
    {
        // The fee names the current person as creditor and the client as payer. The agreement
        // marks both provider and client as primary.
        var (@case, client) = await CasesContactsTests.CreateCaseWithClientAsync(await CasesContactsTests.OpenWithAuthorAsync(temp));
        var me = AppSession.Current.CurrentPersonGuid!;
        var fee = FeeComponent.CreateBlank();
        fee.Amount = 100_000_00;
        fee.Parties = [new() { Role = "creditor", PersonGuid = me }, new() { Role = "payer", PersonGuid = client.Guid }];
        var agreements = new AgreementsViewModel();
        await agreements.SaveAsync(new Agreement
        {
            Number = "12/2026",
            Date = Today,
            Parties = [new() { Role = "provider", PersonGuid = me, IsPrimary = true }, new() { Role = "client", PersonGuid = client.Guid, IsPrimary = true }],
            Engagements = [new() { Title = "Взыскание долга", Matters = [new() { CaseGuid = @case.Guid }], FeeComponents = [fee] }],
        }, isNew: true);
        // Items.Single holds because this is the only agreement in the fresh folder.
        return (agreements, agreements.Items.Single(), client.Guid);
    }

    [Fact]
    public async Task ChargesArePaidAllocatedBilledAndReportedAsReceivables()
    {
        using var temp = new TempFolder();
        var (agreements, agreement, clientGuid) = await AgreementWithFeeAsync(temp);
        Assert.Contains("№ 12/2026", agreement.Title);
        Assert.Equal("ООО Ромашка", agreement.ClientName);
        Assert.Single(agreements.AgreementsWithPrice());

        // Each charge is looked up by title through a new PaymentsViewModel, so titles must be
        // unique within the test.
        async Task<Charge> ChargeAsync(string title, long sum, int dueInDays)
        {
            await agreements.CreateChargeAsync(new ChargeCreateRequest { AgreementGuid = agreement.Guid, Title = title, Sum = sum, DueDate = Today.AddDays(dueInDays) });
            return (await new PaymentsViewModel().ChargesAsync()).Single(charge => charge.Title == title);
        }
        // The advance is 45 days overdue, the hearing is due in 10 days, and the claim is 5 days
        // overdue.
        var advance = await ChargeAsync("Аванс", 30_000_00, -45);
        var hearing = await ChargeAsync("Участие в заседании", 20_000_00, 10);
        var claim = await ChargeAsync("Составление иска", 10_000_00, -5);

        var payments = new PaymentsViewModel();
        // Payer is the client and payee is our firm, so the payment is recorded with direction
        // "in".
        await payments.SaveAsync(new PaymentDraft { Number = "77", Date = Today, Sum = 40_000_00, PayerGuid = clientGuid, PayeeGuid = AppSession.Current.CurrentPersonGuid }, isNew: true);
        var payment = payments.Selected!.Payment;
        Assert.Equal("in", payment.Direction);
        // The payment is posted before allocation; the other test shows a draft cannot be
        // allocated.
        await payments.PostAsync(payment.Guid);
        await payments.AllocateAsync(payment.Guid, advance.Guid, 30_000_00);
        await payments.AllocateAsync(payment.Guid, hearing.Guid, 5_000_00);
        // Allocating 30 000 and then 5 000 of 40 000 leaves 5 000. A further 6 000 exceeds that,
        // is refused, and changes nothing.
        var error = await Assert.ThrowsAsync<FinanceWriteException>(() => payments.AllocateAsync(payment.Guid, claim.Guid, 6_000_00));
        Assert.Equal("Сумма больше неразнесённого остатка платежа (5 000,00 ₽).", error.Message);
        payment = payments.Selected!.Payment;
        Assert.Equal((35_000_00L, 5_000_00L, "разнесён частично"), (payment.AllocatedSum, payment.Unallocated, payment.AllocationState));
        Assert.Equal(2, (await payments.AllocationsAsync(payment.Guid)).Count);

        var invoices = new FinanceDocsViewModel(FinanceDocumentKind.Invoice);
        // The invoice covers only the hearing charge. Once issued, that charge cannot go on a
        // second invoice, as the refused draft below shows.
        await invoices.SaveDraftAsync(new FinanceDocumentDraft { ChargeGuids = [hearing.Guid], DueDate = Today.AddDays(10) }, isNew: true);
        await invoices.IssueAsync(invoices.Selected!.Guid);
        Assert.Equal("issued", invoices.Selected!.Status);
        Assert.Equal("20 000,00 ₽", invoices.Selected.SumLabel);
        var acts = new FinanceDocsViewModel(FinanceDocumentKind.Act);
        await acts.SaveDraftAsync(new FinanceDocumentDraft { ChargeGuids = [advance.Guid] }, isNew: true);
        await acts.IssueAsync(acts.Selected!.Guid);
        await acts.SignAsync(acts.Selected!.Guid);
        Assert.Equal("signed", acts.Selected!.Status);
        await Assert.ThrowsAsync<FinanceWriteException>(() => new FinanceDocsViewModel(FinanceDocumentKind.Invoice).SaveDraftAsync(new FinanceDocumentDraft { ChargeGuids = [hearing.Guid] }, isNew: true));

        // Money we paid out is no one's advance, not even its payee's.
        await payments.SaveAsync(new PaymentDraft { Date = Today, Sum = 7_000_00, PayerGuid = AppSession.Current.CurrentPersonGuid, PayeeGuid = clientGuid }, isNew: true);
        // This outgoing 7 000 is posted but, per the comment above, adds nothing to any debtor's
        // advance.
        await payments.PostAsync(payments.Selected!.Payment.Guid);
        var receivables = new ReceivablesViewModel();
        await receivables.LoadAsync();
        var debtor = Assert.Single(receivables.Items);
        // Charges total 60 000 and 35 000 is allocated, leaving 25 000: hearing 15 000 and claim
        // 10 000, hence two charges. Only the claim is overdue, 10 000. The advance is the
        // payment's unallocated 5 000.
        Assert.Equal((25_000_00L, 10_000_00L, 5_000_00L, 2), (debtor.Total, debtor.Overdue, debtor.Advance, debtor.ChargeCount));
        // 10 000 overdue out of 25 000 owed is 40 %.
        Assert.Equal("40 % портфеля", receivables.OverdueShareLabel);
        // The hearing's 15 000, not yet due, fills the first bucket. The claim's 10 000, five days
        // late, fills the second.
        Assert.Equal([15_000_00L, 10_000_00L, 0, 0, 0], receivables.Aging.Select(bucket => bucket.Sum));

        // The hearing, already on an issued invoice, is not in the queue. The advance and the
        // claim form one group: 30 000 + 10 000 = 40 000, of which the advance's 30 000 is paid.
        var queue = new BillingQueueViewModel();
        await queue.LoadAsync();
        var ready = Assert.Single(queue.Items);
        Assert.Equal(new[] { advance.Guid, claim.Guid }.Order(), ready.ChargeGuids.Order());
        Assert.Equal(("40 000,00 ₽", "оплачено 30 000,00 ₽"), (queue.ReadyLabel, ready.PaidLabel));
        // Groups come by their earliest due date, not by the text of its label.
        await agreements.CreateChargeAsync(new ChargeCreateRequest { AgreementGuid = agreement.Guid, Title = "Экспертиза", Sum = 7_000_00, DueDate = new DateOnly(Today.Year + 1, 1, 1), PayerGuid = AppSession.Current.CurrentPersonGuid });
        await queue.LoadAsync();
        // The first group is labelled with its earliest due date, the advance's.
        Assert.Equal([$"до {Today.AddDays(-45):dd.MM.yyyy}", $"до 01.01.{Today.Year + 1}"], queue.Items.Select(row => row.DueLabel));
    }

    [Fact]
    public async Task TheAgreementAndPaymentRulesRefuseWhatTheEditorsRefuse()
    {
        using var temp = new TempFolder();
        var (agreements, agreement, clientGuid) = await AgreementWithFeeAsync(temp);
        // The fee is changed in place on the loaded agreement, then saved again as an existing
        // agreement.
        var fee = agreement.Engagements[0].FeeComponents[0];
        fee.Parties.RemoveAll(party => party.Role == "creditor");
        var noCreditor = await Assert.ThrowsAsync<FinanceWriteException>(() => agreements.SaveAsync(agreement, isNew: false));
        Assert.Equal("«Вознаграждение»: укажите одного получателя денег.", noCreditor.Message);
        // A charge with a zero sum is refused.
        await Assert.ThrowsAsync<FinanceWriteException>(() => agreements.CreateChargeAsync(new ChargeCreateRequest { AgreementGuid = agreement.Guid, Title = "Ноль", Sum = 0 }));

        var payments = new PaymentsViewModel();
        // Neither party is the current person's firm, so saving is refused with that message.
        var neitherOurs = await Assert.ThrowsAsync<FinanceWriteException>(() => payments.SaveAsync(new PaymentDraft { Date = Today, Sum = 100, PayerGuid = clientGuid, PayeeGuid = Guid.NewGuid().ToString() }, isNew: true));
        Assert.Equal("Одна сторона должна быть вашей фирмой", neitherOurs.Message);
        await payments.SaveAsync(new PaymentDraft { Date = Today, Sum = 100, PayerGuid = clientGuid, PayeeGuid = AppSession.Current.CurrentPersonGuid }, isNew: true);
        var draft = payments.Selected!;
        // A saved but unposted payment cannot be allocated. charge may be null, and the empty guid
        // then still expects a refusal.
        Assert.False(payments.CanAllocate);
        var charge = (await payments.ChargesAsync()).FirstOrDefault();
        await Assert.ThrowsAsync<FinanceWriteException>(() => payments.AllocateAsync(draft.Guid, charge?.Guid ?? "", 100));
        // Cancelling sets the status to "cancelled", and the payment is no longer editable.
        await payments.CancelPaymentAsync(draft.Guid);
        Assert.Equal("cancelled", payments.Selected!.Status);
        Assert.False(payments.CanEdit);
    }
}
