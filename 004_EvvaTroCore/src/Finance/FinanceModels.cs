/*
 * Data shapes for the finance area: agreements with parties, engagements, fee components and
 * modifiers; charges; payments with their allocations to charges; invoices and acts; and the
 * receivables and billing-queue summaries. The classes hold values that other code sets and derive
 * Russian display labels from them. Money is held in long fields and formatted through
 * FinanceMoney.Format, and dates through Labels.Date. Statuses and roles are plain string codes,
 * and the switches here map unknown codes to a default label.
 */
using System.Globalization;
using EvvaTro.Core.Contacts;

namespace EvvaTro.Core.Finance;

public sealed class FinanceWriteException(string message) : Exception(message);

internal static class Labels
{
    /// <summary>
    /// Shared date format for finance labels: day.month.year with invariant digits, or a dash when
    /// there is no date.
    /// </summary>
    public static string Date(DateOnly? date) => date?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "—";
}

/// <summary>An agreement (FINANCE_AGREEMENT) with its parties and engagements.</summary>
public sealed class Agreement
{
    public string Guid { get; set; } = "";
    public string Number { get; set; } = "";
    public DateOnly? Date { get; set; }
    public DateOnly? Start { get; set; }
    public DateOnly? Finish { get; set; }
    /// <summary>
    /// Code passed to AgreementDocumentTypes.Label for Title and DocumentTypeLabel.
    /// </summary>
    public string DocumentType { get; set; } = "agreement";
    public string Currency { get; set; } = "RUB";
    public string? Description { get; set; }
    public string? ParentGuid { get; set; }
    public string? ParentTitle { get; set; }
    public long? CreatedAt { get; set; }
    public bool DenySync { get; set; }
    public long Usn { get; set; } = -1;
    public IReadOnlyList<AgreementParty> Parties { get; set; } = [];
    public IReadOnlyList<Engagement> Engagements { get; set; } = [];
    /// <summary>Names of the parties' people, filled by the service.</summary>
    public string? ClientAvatarUrl { get; set; }
    /// <summary>Titles of the engagements' cases, filled by the service.</summary>
    public string MattersLine { get; set; } = "";

    /// <summary>
    /// Built from the type label, then " № " and the number when one is set, then " от " and the
    /// date when set; with neither, it is the type label alone.
    /// </summary>
    public string Title => (string.IsNullOrWhiteSpace(Number) ? AgreementDocumentTypes.Label(DocumentType) : $"{AgreementDocumentTypes.Label(DocumentType)} № {Number}")
        + (Date is { } date ? " от " + Labels.Date(date) : "");
    /// <summary>Derived: active while any engagement is, closed when all are over, draft without engagements.</summary>
    public string Status => Engagements.Count == 0 ? "draft"
        : Engagements.Any(item => item.Status is "active" or "suspended") ? "active" : "closed";
    /// <summary>
    /// Any status other than active or closed, that is draft, shows "Без поручений".
    /// </summary>
    public string StatusLabel => Status switch { "active" => "Действует", "closed" => "Завершено", _ => "Без поручений" };
    /// <summary>
    /// The expiry note depends only on Finish being before today, so it can follow any status,
    /// draft included. A Finish of today does not count as expired.
    /// </summary>
    public string StatusLine => StatusLabel + (Finish is { } finish && finish < DateOnly.FromDateTime(DateTime.Today) ? " · срок истёк" : "");
    public string DocumentTypeLabel => AgreementDocumentTypes.Label(DocumentType);
    /// <summary>
    /// Names each open side: only Start gives "с …", only Finish gives "по …", both give a range,
    /// and neither gives "бессрочно".
    /// </summary>
    public string PeriodLabel => (Start, Finish) switch
    {
        (null, null) => "бессрочно",
        ({ } from, null) => "с " + Labels.Date(from),
        (null, { } to) => "по " + Labels.Date(to),
        ({ } from, { } to) => Labels.Date(from) + " — " + Labels.Date(to),
    };
    public string DateLabel => Labels.Date(Date);
    /// <summary>
    /// Zero engagements reads as "нет" instead of 0.
    /// </summary>
    public string EngagementCountLabel => Engagements.Count == 0 ? "нет" : Engagements.Count.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// AgreementRules picks the client and provider from Parties; a dash stands in when none is
    /// found or the name is missing.
    /// </summary>
    public string ClientName => AgreementRules.Client(Parties)?.PersonName ?? "—";
    public string ProviderName => AgreementRules.Provider(Parties)?.PersonName ?? "—";
}

public sealed class AgreementParty
{
    public string? Guid { get; set; }
    /// <summary>
    /// Role code, shown through AgreementPartyRoles.Label in Line.
    /// </summary>
    public string Role { get; set; } = "client";
    public string? PersonGuid { get; set; }
    public string? PersonName { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsSignatory { get; set; }
    public string? SignatoryBasis { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// A signatory gets " (подписант)" after the role label and the name; a missing name shows as a
    /// dash.
    /// </summary>
    public string Line => $"{AgreementPartyRoles.Label(Role)}: {PersonName ?? "—"}" + (IsSignatory ? " (подписант)" : "");
}

public sealed class Engagement
{
    public string? Guid { get; set; }
    public string Title { get; set; } = "";
    public string Subject { get; set; } = "";
    public string? ScopeIncluded { get; set; }
    public string? ScopeExcluded { get; set; }
    /// <summary>
    /// Agreement.Status treats "active" and "suspended" as ongoing; any other value counts as over.
    /// </summary>
    public string Status { get; set; } = "active";
    public string NewMatterPolicy { get; set; } = "manual";
    public DateOnly? Start { get; set; }
    public DateOnly? Finish { get; set; }
    public IReadOnlyList<EngagementMatter> Matters { get; set; } = [];
    public IReadOnlyList<FeeComponent> FeeComponents { get; set; } = [];
    /// <summary>The fee list is the full set: components missing from it are removed.</summary>
    public bool ReplaceFeeComponents { get; set; }
    /// <summary>
    /// A blank title shows "Поручение без названия".
    /// </summary>
    public string TitleLine => string.IsNullOrWhiteSpace(Title) ? "Поручение без названия" : Title;
    public string StatusLabel => EngagementStatusCodes.Label(Status);
}

public sealed class EngagementMatter
{
    public string? Guid { get; set; }
    public string? CaseGuid { get; set; }
    public string? CaseTitle { get; set; }
    public string Relation { get; set; } = "covered";
    public string? Note { get; set; }
    /// <summary>
    /// A null CaseTitle shows "дело не найдено", followed by the relation label.
    /// </summary>
    public string Line => (CaseTitle ?? "дело не найдено") + " · " + MatterRelationTypes.Label(Relation);
}

public sealed class FeeComponent
{
    public string? Guid { get; set; }
    /// <summary>
    /// Selects the AmountLabel branch: hourly and unit read RateDefault, while recurring and every
    /// other type read Amount.
    /// </summary>
    public string Type { get; set; } = "fixed";
    public string Title { get; set; } = "";
    public string? CalculationBasis { get; set; }
    public long? Amount { get; set; }
    public long? RateDefault { get; set; }
    public string Currency { get; set; } = "RUB";
    public string FundingMode { get; set; } = "client";
    public string? RecurrencePeriod { get; set; }
    public string Proration { get; set; } = "none";
    public int? DueDays { get; set; }
    public string? UnitName { get; set; }
    public string? SuccessCondition { get; set; }
    public int SortOrder { get; set; }
    public bool Active { get; set; } = true;
    public List<FeeComponentParty> Parties { get; set; } = [];
    public IReadOnlyList<FeeModifier> Modifiers { get; set; } = [];

    /// <summary>The party who receives the money.</summary>
    public FeeComponentParty? Creditor => Parties.FirstOrDefault(party => party.Role == "creditor");
    public string TypeLabel => FeeTypes.Label(Type);
    /// <summary>
    /// An hourly component with a rate shows the formatted rate plus " в час". A recurring one
    /// without RecurrencePeriod uses the "month" label, lowercased. For other types, a missing
    /// Amount shows "без оплаты" when FundingMode is pro_bono, else "сумма не указана".
    /// </summary>
    public string AmountLabel => Type switch
    {
        "hourly" => RateDefault is { } rate ? FinanceMoney.Format(rate) + " в час" : "ставка не указана",
        "unit" => RateDefault is { } price ? FinanceMoney.Format(price) + " за " + (UnitName ?? "единицу") : "цена не указана",
        "recurring" => Amount is { } monthly ? FinanceMoney.Format(monthly) + " · " + RecurrencePeriods.Label(RecurrencePeriod ?? "month").ToLowerInvariant() : "сумма не указана",
        _ => Amount is { } amount ? FinanceMoney.Format(amount) : FundingMode == "pro_bono" ? "без оплаты" : "сумма не указана",
    };

    /// <summary>
    /// Gives the component a guid at once, so it has an identity before it is saved. Other fields
    /// keep their defaults: fixed, client-funded, active.
    /// </summary>
    public static FeeComponent CreateBlank() => new() { Guid = System.Guid.NewGuid().ToString(), Title = "Вознаграждение" };
}

public sealed class FeeComponentParty
{
    public string? Guid { get; set; }
    /// <summary>"creditor" or "payer".</summary>
    public string Role { get; set; } = "payer";
    public string? PersonGuid { get; set; }
    public string? PersonName { get; set; }
    public int? ShareBps { get; set; }
    /// <summary>"sole" or "split".</summary>
    public string Responsibility { get; set; } = "sole";
}

public sealed class FeeModifier
{
    public string? Guid { get; set; }
    public string Kind { get; set; } = "discount";
    /// <summary>"percent" (value in basis points) or "amount" (kopecks).</summary>
    public string ValueType { get; set; } = "percent";
    public long Value { get; set; }
    public string? Description { get; set; }
}

/// <summary>A charge (FINANCE_CHARGE): money a payer owes under an agreement.</summary>
public sealed class Charge
{
    public string Guid { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "manual";
    public long Sum { get; set; }
    public string Currency { get; set; } = "RUB";
    public long? VatRate { get; set; }
    public long? VatSum { get; set; }
    /// <summary>"active" (can be paid and billed) or "cancelled".</summary>
    public string Status { get; set; } = "active";
    /// <summary>Payment state: "open", "partial" or "paid".</summary>
    public string State { get; set; } = "open";
    public DateOnly? DueDate { get; set; }
    public DateOnly? PeriodStart { get; set; }
    public DateOnly? PeriodEnd { get; set; }
    public string? AgreementGuid { get; set; }
    public string? AgreementTitle { get; set; }
    public string? EngagementGuid { get; set; }
    public string? FeeComponentGuid { get; set; }
    public string? CaseGuid { get; set; }
    public string? CaseStageGuid { get; set; }
    public string? OwnerGuid { get; set; }
    public string? PayerGuid { get; set; }
    public string? PayerName { get; set; }
    public string? PayerAvatarUrl { get; set; }
    /// <summary>
    /// PaidSum and Remaining are set from outside; no getter here derives one from the other or
    /// from Sum.
    /// </summary>
    public long PaidSum { get; set; }
    /// <summary>What is still owed (outstanding).</summary>
    public long Remaining { get; set; }
    /// <summary>
    /// Overdue only for an active charge with money still owed and a due date strictly before
    /// today; a charge due today is not overdue.
    /// </summary>
    public bool IsOverdue => Status == "active" && Remaining > 0 && DueDate is { } due && due < DateOnly.FromDateTime(DateTime.Today);
    public string? InvoiceGuid { get; set; }
    public string? ActGuid { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }

    public string SumLabel => FinanceMoney.Format(Sum);
    /// <summary>
    /// With Sum 1000 and Remaining 400, the line ends with " · осталось " and the formatted 400.
    /// Remaining 0 with a positive Sum appends " · оплачено", and Remaining equal to Sum appends
    /// nothing. The due date and the cancelled mark follow.
    /// </summary>
    public string Line => $"{Title} · {FinanceMoney.Format(Sum)}" + (Remaining > 0 && Remaining != Sum ? $" · осталось {FinanceMoney.Format(Remaining)}" : Remaining == 0 && Sum > 0 ? " · оплачено" : "")
        + (DueDate is { } due2 ? " · до " + Labels.Date(due2) : "") + (Status == "cancelled" ? " · отменено" : "");
}

/// <summary>
/// Input for a new charge; unlike Charge, it carries no status, payment state or VatSum.
/// </summary>
public sealed class ChargeCreateRequest
{
    public string AgreementGuid { get; set; } = "";
    public string? EngagementGuid { get; set; }
    public string? FeeComponentGuid { get; set; }
    public string Title { get; set; } = "";
    public string? Kind { get; set; }
    public long Sum { get; set; }
    public string Currency { get; set; } = "RUB";
    public long? VatRate { get; set; }
    public DateOnly? DueDate { get; set; }
    public DateOnly? PeriodStart { get; set; }
    public DateOnly? PeriodEnd { get; set; }
    public string? CaseGuid { get; set; }
    public string? CaseStageGuid { get; set; }
    public string? PayerGuid { get; set; }
    public string? OwnerGuid { get; set; }
}

/// <summary>A payment (FINANCE_PAYMENT). The customer pays, the contractor receives; owner is our side.</summary>
public sealed class Payment
{
    /// <summary>
    /// Internal, so only this assembly sets the payee; other code reads it through Payee().
    /// </summary>
    internal Person? PayeePerson { get; set; }

    public string Guid { get; set; } = "";
    public string? Number { get; set; }
    public DateOnly? Date { get; set; }
    public long Sum { get; set; }
    /// <summary>"in" or "out".</summary>
    public string? Direction { get; set; }
    public string? Method { get; set; }
    public string Currency { get; set; } = "RUB";
    public string? Details { get; set; }
    public string? Description { get; set; }
    public string? OwnerGuid { get; set; }
    public string? ContractorGuid { get; set; }
    public string? CustomerGuid { get; set; }
    public string? CreditedPartyGuid { get; set; }
    /// <summary>"draft", "posted" or "cancelled".</summary>
    public string Status { get; set; } = "draft";
    public long AllocatedSum { get; set; }
    public long Unallocated { get; set; }
    public Person? Payer { get; set; }

    public Person? Payee() => PayeePerson;
    public string PayerName => Payer?.DisplayName ?? "—";
    /// <summary>
    /// Direction "out" reads as an expense and names the payee. Any other value, null included,
    /// reads as income and names the payer. An incoming payment numbered 7 gives "Приход № 7 · "
    /// plus the payer's display name.
    /// </summary>
    public string Title => (Direction == "out" ? "Расход" : "Приход") + (string.IsNullOrWhiteSpace(Number) ? "" : " № " + Number)
        + (Direction == "out" ? (PayeePerson is null ? "" : " · " + PayeePerson.DisplayName) : (Payer is null ? "" : " · " + Payer.DisplayName));
    /// <summary>
    /// Drafts and posted payments are editable; only cancelled ones are not.
    /// </summary>
    public bool IsEditable => Status != "cancelled";
    /// <summary>Payer and payee stay once money is allocated.</summary>
    public bool SidesLocked => AllocatedSum > 0;
    public string SumLabel => FinanceMoney.Format(Sum);
    public string AllocatedLabel => FinanceMoney.Format(AllocatedSum);
    public string UnallocatedLabel => FinanceMoney.Format(Unallocated);
    public string StatusLabel => Status switch { "posted" => "Проведён", "cancelled" => "Отменён", _ => "Черновик" };
    /// <summary>
    /// A cancelled payment reads as not allocated whatever its sums. Otherwise, nothing allocated,
    /// nothing unallocated and anything in between give the three states.
    /// </summary>
    public string AllocationState => Status == "cancelled" ? "не разнесён" : AllocatedSum == 0 ? "не разнесён" : Unallocated == 0 ? "разнесён полностью" : "разнесён частично";
    public string DateLabel => Date is { } date ? Labels.Date(date) : "дата не задана";
    /// <summary>
    /// A blank method shows a dash instead of a label lookup.
    /// </summary>
    public string MethodLabel => string.IsNullOrWhiteSpace(Method) ? "—" : PaymentMethodCodes.Label(Method);
}

public sealed class PaymentDraft
{
    public string? Guid { get; init; }
    public string Number { get; init; } = "";
    public DateOnly? Date { get; init; }
    public long Sum { get; init; }
    public string Method { get; init; } = "account";
    public string? PayerGuid { get; init; }
    public string? PayeeGuid { get; init; }
    public string? CreditedPartyGuid { get; init; }
    public string? Details { get; init; }
    public string? Description { get; init; }
}

/// <summary>Money of a payment allocated to a charge (FINANCE_ALLOCATION).</summary>
public sealed class Allocation
{
    public string Guid { get; set; } = "";
    public string PaymentGuid { get; set; } = "";
    public string? ChargeGuid { get; set; }
    public string? ChargeTitle { get; set; }
    public long Sum { get; set; }
    public string? Note { get; set; }
    public string SumLabel => FinanceMoney.Format(Sum);
}

public enum FinanceDocumentKind { Invoice, Act }

/// <summary>An invoice (FINANCE_INVOICE): charges of one payer, billed together.</summary>
public sealed class Invoice
{
    public string Guid { get; set; } = "";
    public string? Number { get; set; }
    public string? AgreementGuid { get; set; }
    public string? AgreementNumber { get; set; }
    public string? OwnerGuid { get; set; }
    public DateOnly? Date { get; set; }
    public DateOnly? DueDate { get; set; }
    public string? Currency { get; set; }
    /// <summary>"draft", "issued" or "cancelled".</summary>
    public string Status { get; set; } = "draft";
    public long Sum { get; set; }
    public long PaidSum { get; set; }
    public Person? Payer { get; set; }
    /// <summary>
    /// Overdue only once issued, not fully paid, and with a due date strictly before today; drafts
    /// and cancelled invoices never are.
    /// </summary>
    public bool IsOverdue => Status == "issued" && PaidSum < Sum && DueDate is { } due && due < DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Without a number, a draft reads "Черновик счёта" and any other status plain "Счёт"; the date
    /// is appended when set.
    /// </summary>
    public string Title => (string.IsNullOrWhiteSpace(Number) ? (Status == "draft" ? "Черновик счёта" : "Счёт") : "Счёт № " + Number) + (Date is { } date ? " от " + Labels.Date(date) : "");
    public string PayerName => Payer?.DisplayName ?? "—";
    public string SumLabel => FinanceMoney.Format(Sum);
    public string StatusLabel => FinanceDocStatusCodes.Label(Status);
    public string DateLabel => Labels.Date(Date);
    public string DueLabel => DueDate is { } due2 ? "до " + Labels.Date(due2) : "—";
}

/// <summary>An act of work done (FINANCE_ACT).</summary>
public sealed class Act
{
    public string Guid { get; set; } = "";
    public string? Number { get; set; }
    public string? AgreementGuid { get; set; }
    public string? AgreementNumber { get; set; }
    public string? OwnerGuid { get; set; }
    public DateOnly? Date { get; set; }
    public string? Currency { get; set; }
    /// <summary>"draft", "issued", "signed" or "cancelled".</summary>
    public string Status { get; set; } = "draft";
    public long Sum { get; set; }
    public DateOnly? SignedAt { get; set; }
    public Person? Payer { get; set; }
    /// <summary>
    /// Same rule as Invoice.Title, with act wording.
    /// </summary>
    public string Title => (string.IsNullOrWhiteSpace(Number) ? (Status == "draft" ? "Черновик акта" : "Акт") : "Акт № " + Number) + (Date is { } date ? " от " + Labels.Date(date) : "");
    public string PayerName => Payer?.DisplayName ?? "—";
    public string SumLabel => FinanceMoney.Format(Sum);
    public string StatusLabel => FinanceDocStatusCodes.Label(Status);
    public string DateLabel => Labels.Date(Date);
    public string SignedLabel => SignedAt is { } signed ? Labels.Date(signed) : "—";
}

public sealed class FinanceDocumentDraft
{
    public string? Guid { get; init; }
    public DateOnly? Date { get; init; }
    public DateOnly? DueDate { get; init; }
    public string? Currency { get; init; }
    public string? AgreementGuid { get; init; }
    public string? OwnerGuid { get; init; }
    /// <summary>
    /// Guids of the charges the drafted document is made from; empty by default.
    /// </summary>
    public IReadOnlyList<string> ChargeGuids { get; init; } = [];
}

/// <summary>What one client owes.</summary>
public sealed class ReceivableRow
{
    public string Id { get; init; } = "";
    public string? ClientGuid { get; init; }
    public string ClientName { get; init; } = "";
    public string? ClientAvatarUrl { get; init; }
    public long Total { get; init; }
    public long Overdue { get; init; }
    public long Advance { get; init; }
    public int ChargeCount { get; init; }
    /// <summary>
    /// The count with a shortened noun, for example "3 начисл.".
    /// </summary>
    public string ChargesLabel => $"{ChargeCount} начисл.";
    public string OverdueLabel => Overdue > 0 ? "просрочено " + FinanceMoney.Format(Overdue) : "без просрочки";
    /// <summary>
    /// Empty when there is no advance, so nothing is shown.
    /// </summary>
    public string AdvanceLabel => Advance > 0 ? "аванс " + FinanceMoney.Format(Advance) : "";
    public string TotalLabel => FinanceMoney.Format(Total);
}

public sealed class AgingBucketRow
{
    public string Name { get; init; } = "";
    public long Sum { get; init; }
    public string SumLabel => FinanceMoney.Format(Sum);
}

public sealed class ReceivablesSnapshot
{
    public IReadOnlyList<ReceivableRow> Rows { get; init; } = [];
    public IReadOnlyList<AgingBucketRow> Aging { get; init; } = [];
    public long Total { get; init; }
    public long Overdue { get; init; }
    public int UnpaidChargeCount { get; init; }
    public string TotalLabel => FinanceMoney.Format(Total);
    public string OverdueLabel => FinanceMoney.Format(Overdue);
    /// <summary>
    /// The part not yet overdue: Total minus Overdue.
    /// </summary>
    public string CurrentLabel => FinanceMoney.Format(Total - Overdue);
    /// <summary>
    /// Computed in decimal and rounded with Math.Round's default to-even rule; a Total of 0 gives 0
    /// instead of dividing by zero. Overdue 1 of Total 8 is 12.5, which rounds to 12, and 3 of 8 is
    /// 37.5, which rounds to 38.
    /// </summary>
    public int OverdueSharePercent => Total == 0 ? 0 : (int)Math.Round(Overdue * 100m / Total);
}

/// <summary>One future invoice: ready charges of one agreement and payer.</summary>
public sealed class BillingQueueRow
{
    public string Id { get; init; } = "";
    public string? AgreementGuid { get; init; }
    public string? PayerGuid { get; init; }
    public IReadOnlyList<string> ChargeGuids { get; init; } = [];
    public string Title { get; init; } = "";
    public string PayerName { get; init; } = "";
    public string? PayerAvatarUrl { get; init; }
    /// <summary>
    /// Derived from ChargeGuids, so the count and the guid list cannot disagree.
    /// </summary>
    public int ChargeCount => ChargeGuids.Count;
    public long Sum { get; init; }
    public long Paid { get; init; }
    public string PeriodLabel { get; init; } = "";
    public string DateLabel { get; init; } = "";
    public string DueLabel { get; init; } = "";
    public string SumLabel => FinanceMoney.Format(Sum);
    /// <summary>
    /// Any positive paid sum is shown; zero reads "не оплачено".
    /// </summary>
    public string PaidLabel => Paid > 0 ? "оплачено " + FinanceMoney.Format(Paid) : "не оплачено";
}

public sealed record BillingQueueTotals(string SumLabel, int Groups, int Charges)
{
    /// <summary>
    /// Sums the row amounts and formats them once, counts rows as groups, and sums the charge
    /// counts. An empty list gives the formatted zero and two zero counts.
    /// </summary>
    public static BillingQueueTotals Of(IReadOnlyList<BillingQueueRow> rows) =>
        new(FinanceMoney.Format(rows.Sum(row => row.Sum)), rows.Count, rows.Sum(row => row.ChargeCount));
}
