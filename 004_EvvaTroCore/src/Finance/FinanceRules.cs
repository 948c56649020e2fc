/*
 * Keeps the finance module's pure rules: turning kopeck amounts and basis-point shares to and from
 * Russian-formatted text, the code lists with their Russian labels, document status checks, and
 * the rules for picking agreement parties and checking payments. Nothing here touches storage; the
 * only state is read-only static tables and a cached culture. PaymentRules uses
 * AgreementRules.SameGuid for every side comparison, so trimmed, case-insensitive guid equality
 * holds across the payer, payee and firm checks. InferDirection tests the payee before the payer,
 * so a payment between two of our own firms counts as incoming.
 */
using System.Globalization;

namespace EvvaTro.Core.Finance;

/// <summary>Money in kopecks and shares in basis points (100 % = 10000), as text.</summary>
public static class FinanceMoney
{
    /// <summary>
    /// ru-RU formatting puts a comma before the kopecks and groups the thousands; FormatField swaps
    /// a U+00A0 group separator for a plain space, a character TryParseKopecks strips again when
    /// reading.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>"1 234,56 ₽".</summary>
    public static string Format(long kopecks) => FormatField(kopecks) + " ₽";

    /// <summary>"1 234,56" for editing; empty for null.</summary>
    public static string FormatField(long? kopecks) => kopecks is { } value ? (value / 100m).ToString("#,0.00", Ru).Replace('\u00A0', ' ') : "";

    /// <summary>Basis points as a percent number: 5000 gives "50".</summary>
    public static string FormatPercent(int? bps) => bps is { } value ? (value / 100m).ToString("0.##", Ru) : "";

    /// <summary>Reads "1 234,56", "1234.56" or "1 234" into kopecks; false with a reason otherwise.</summary>
    public static bool TryParseKopecks(string? text, out long kopecks, out string? problem)
    {
        // Both outputs are reset first, so a false return always leaves kopecks at 0.
        kopecks = 0;
        problem = null;
        // Spaces, non-breaking spaces and the ruble sign are removed and the comma becomes a dot,
        // so "1 234,56 ₽" and "1234.56" both reach the parser as "1234.56"; text with a dot for
        // thousands, such as "1.234,56", becomes "1.234.56" and is refused below.
        var clean = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace("₽", "").Replace(',', '.').Trim();
        // Null, blank or symbol-only text such as "₽" stops here with its own message.
        if (clean.Length == 0)
        {
            problem = "Укажите сумму.";
            return false;
        }
        // Parsing is invariant with a dot and no thousands style, because the separators are
        // already gone. A leading sign is allowed so that "-5" reaches the negative check and gets
        // that message. Rounding to two places must not change the value, so "1,005" is refused.
        if (!decimal.TryParse(clean, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            || decimal.Round(value, 2) != value)
        {
            problem = "Сумма — число с копейками через запятую, например 1 234,56.";
            return false;
        }
        if (value < 0)
        {
            problem = "Сумма не может быть отрицательной.";
            return false;
        }
        // With at most two decimals the product is whole: 1234.56 becomes 123456 kopecks. A value
        // beyond the range of long makes the cast throw OverflowException rather than return
        // false.
        kopecks = (long)(value * 100);
        return true;
    }

    /// <summary>Reads a percent ("50", "12,5") into basis points.</summary>
    public static bool TryParseBps(string? text, out int bps, out string? problem)
    {
        // Outputs are reset, so a refused value leaves bps at 0.
        bps = 0;
        problem = null;
        // The percent sign and spaces are removed and a comma becomes a dot, so "12,5 %" becomes
        // "12.5". Empty text fails the parse below and gets the same range message, not a separate
        // one.
        var clean = (text ?? "").Replace("%", "").Replace(" ", "").Replace(',', '.').Trim();
        // No sign is allowed, so "-5" fails in the parse itself. The value must lie in 0..100 and
        // value × 100 must be whole: "12,5" gives 1250, while "12,345" gives 1234.5 and is
        // refused.
        if (!decimal.TryParse(clean, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) || value < 0 || value > 100
            || decimal.Round(value * 100) != value * 100)
        {
            problem = "Доля — процент от 0 до 100, например 50 или 12,5.";
            return false;
        }
        // 100 becomes 10000 and 50 becomes 5000, the reverse of FormatPercent.
        bps = (int)(value * 100);
        return true;
    }
}

/// <summary>A list of codes with their Russian labels.</summary>
public abstract class CodeList
{
    /// <summary>
    /// Codes match ignoring case. An unknown or null code makes FirstOrDefault return the default
    /// tuple, whose Label is null, so the code itself is shown ("archive" stays "archive"), and a
    /// null code gives "".
    /// </summary>
    protected static string LabelOf(IReadOnlyList<(string Code, string Label)> items, string? code) =>
        items.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)).Label ?? code ?? "";
}

/// <summary>
/// Every list below has the same shape: All keeps the codes in the order of Items, and Label goes
/// through LabelOf.
/// </summary>
public sealed class AgreementDocumentTypes : CodeList
{
    /// <summary>
    /// "agreement" comes first, so AgreementRules.CreateBlank picks it through All[0]. It is also
    /// the value LocalFinanceService reads for a null documentType.
    /// </summary>
    private static readonly (string, string)[] Items = [("agreement", "Соглашение об оказании юридической помощи"), ("contract", "Договор"), ("supplement", "Дополнительное соглашение"), ("offer", "Оферта")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class AgreementPartyRoles : CodeList
{
    /// <summary>
    /// "client" and "provider" are the roles AgreementRules.Client and Provider look for, compared
    /// ignoring case.
    /// </summary>
    private static readonly (string, string)[] Items = [("client", "Доверитель"), ("provider", "Исполнитель"), ("guarantor", "Поручитель"), ("other", "Иная сторона")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class EngagementStatusCodes : CodeList
{
    /// <summary>
    /// LocalFinanceService reads a null engagement status as "active".
    /// </summary>
    private static readonly (string, string)[] Items = [("active", "Действует"), ("suspended", "Приостановлено"), ("completed", "Выполнено"), ("terminated", "Расторгнуто")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class NewMatterPolicies : CodeList
{
    /// <summary>
    /// A null newMatterPolicy loads as "manual".
    /// </summary>
    private static readonly (string, string)[] Items = [("manual", "Дела добавляются вручную"), ("auto", "Новые дела клиента входят сами")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class MatterRelationTypes : CodeList
{
    /// <summary>
    /// A null relationType loads as "covered".
    /// </summary>
    private static readonly (string, string)[] Items = [("covered", "Ведётся по поручению"), ("related", "Связано"), ("excluded", "Не входит")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class FeeTypes : CodeList
{
    /// <summary>
    /// LocalFinanceService keeps the recurrence period only for "recurring", the unit name only for
    /// "unit" and the success condition only for "success". Its validation also requires an amount
    /// for "recurring" and a condition for "success".
    /// </summary>
    private static readonly (string, string)[] Items = [("fixed", "Фиксированная сумма"), ("recurring", "Абонентская плата"), ("hourly", "Почасовая оплата"), ("unit", "За единицу работы"), ("success", "Гонорар успеха")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class RecurrencePeriods : CodeList
{
    /// <summary>
    /// A recurring fee saved without a period is stored with "month".
    /// </summary>
    private static readonly (string, string)[] Items = [("month", "Ежемесячно"), ("quarter", "Ежеквартально"), ("year", "Ежегодно")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class ProrationModes : CodeList
{
    /// <summary>
    /// A null proration loads as "none".
    /// </summary>
    private static readonly (string, string)[] Items = [("none", "Без пересчёта"), ("daily", "Пропорционально дням")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class FundingModes : CodeList
{
    /// <summary>
    /// A "pro_bono" fee must have no parties at all, and a null fundingMode loads as "client".
    /// </summary>
    private static readonly (string, string)[] Items = [("client", "Платит клиент"), ("third_party", "Платит третье лицо"), ("pro_bono", "Pro bono — без оплаты")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class FeeModifierKinds : CodeList
{
    private static readonly (string, string)[] Items = [("discount", "Скидка"), ("surcharge", "Надбавка"), ("cap", "Предел суммы")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

/// <summary>
/// Whatever their kind and value type, modifier values must be above zero when an agreement is
/// saved.
/// </summary>
public sealed class FeeModifierValueTypes : CodeList
{
    private static readonly (string, string)[] Items = [("percent", "Процент"), ("amount", "Сумма")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

public sealed class PaymentMethodCodes : CodeList
{
    /// <summary>
    /// A payment's method is stored as given, with no check against this list.
    /// </summary>
    private static readonly (string, string)[] Items = [("account", "Безналичный перевод"), ("cash", "Наличные"), ("card", "Банковская карта"), ("offset", "Зачёт")];
    public static IReadOnlyList<string> All { get; } = Items.Select(item => item.Item1).ToList();
    public static string Label(string code) => LabelOf(Items, code);
}

/// <summary>
/// IsDraft ignores case and treats a blank status as a draft. Label matches only the exact
/// lowercase codes and shows any other value, null included, as a draft.
/// </summary>
public static class FinanceDocStatusCodes
{
    public static bool IsDraft(string? status) => string.IsNullOrWhiteSpace(status) || string.Equals(status, "draft", StringComparison.OrdinalIgnoreCase);

    public static string Label(string? status) => status switch
    {
        "issued" => "Выставлен",
        "signed" => "Подписан",
        "cancelled" => "Отменён",
        _ => "Черновик",
    };
}

public static class AgreementRules
{
    /// <summary>Guids compared without regard to case; false when either is blank.</summary>
    public static bool SameGuid(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank agreement has an empty guid, which SaveAsync replaces with a new one. It also gets
    /// the first document type and RUB, which passes the three-letter currency check. Today's date
    /// is used as both date and start, and the party and engagement lists are empty.
    /// </summary>
    public static Agreement CreateBlank(DateOnly today) => new()
    {
        Guid = "", Number = "", Date = today, Start = today, DocumentType = AgreementDocumentTypes.All[0], Currency = "RUB",
        Parties = [], Engagements = [],
    };

    public static AgreementParty? Provider(IEnumerable<AgreementParty> parties) => Pick(parties, "provider");

    public static AgreementParty? Client(IEnumerable<AgreementParty> parties) => Pick(parties, "client");

    /// <summary>
    /// Roles match ignoring case. OrderByDescending on IsPrimary puts primary parties first and,
    /// being stable, keeps the input order among equals. With no primary party the first one listed
    /// wins, and with no party of that role the result is null.
    /// </summary>
    private static AgreementParty? Pick(IEnumerable<AgreementParty> parties, string role) =>
        parties.Where(party => string.Equals(party.Role, role, StringComparison.OrdinalIgnoreCase)).OrderByDescending(party => party.IsPrimary).FirstOrDefault();
}

/// <summary>
/// In OurFirmGuids, blank guids are dropped and guids that differ only in case count once, so a
/// null actor or a new payment with no stored owner adds nothing.
/// </summary>
public static class PaymentRules
{
    /// <summary>The firms on our side: those listed, the actor, and the owner of the payment being edited.</summary>
    public static IReadOnlyList<string> OurFirmGuids(string? actorGuid, IReadOnlyList<string> ourFirms, Payment? existing) =>
        ourFirms.Append(actorGuid).Append(existing?.OwnerGuid).Where(guid => !string.IsNullOrWhiteSpace(guid)).Select(guid => guid!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>"in" when we receive, "out" when we pay, null when neither side is ours.</summary>
    public static string? InferDirection(string? payerGuid, string? payeeGuid, IReadOnlyList<string> ours) =>
        ours.Any(guid => AgreementRules.SameGuid(guid, payeeGuid)) ? "in"
        : ours.Any(guid => AgreementRules.SameGuid(guid, payerGuid)) ? "out"
        : null;

    /// <summary>Why the payment cannot be saved, or null.</summary>
    public static string? SaveProblem(DateOnly? date, long sum, long allocatedSum, string? direction, string? payerGuid, string? payeeGuid)
    {
        // The checks run in this order and the first failure is returned, so a zero sum with no
        // date reports the missing date.
        if (date is null) return "Укажите дату платежа.";
        if (sum <= 0) return "Сумма платежа должна быть больше нуля.";
        // A payment cannot shrink below what is already allocated: a sum of 5000 with 7000
        // allocated is refused, and the message shows the allocated sum formatted.
        if (sum < allocatedSum) return $"Сумма меньше уже разнесённой ({FinanceMoney.Format(allocatedSum)}).";
        if (string.IsNullOrWhiteSpace(payerGuid) || string.IsNullOrWhiteSpace(payeeGuid)) return "Укажите плательщика и получателя.";
        // SameGuid ignores case and surrounding spaces, so " ABC" and "abc" count as the same
        // side.
        if (AgreementRules.SameGuid(payerGuid, payeeGuid)) return "Плательщик и получатель совпадают.";
        // InferDirection gives null when neither side is among our firms; this is the last check.
        if (direction is null) return "Одна сторона должна быть вашей фирмой.";
        return null;
    }
}
