/*
 * Filters in-memory lists through condition rows. A field has a value kind, and the kind fixes its
 * allowed operators and their saved codes and labels. Criterion holds one row; Apply chains a lazy
 * Where for each active row with a known field, so an item must meet all of them. Matches reads
 * the item's value through the field's FilterAtom accessor and compares it with the row's input.
 * FilterPreset and FilterPresetRow hold the saved form, with operators stored as wire codes that
 * FromWire turns back into operators.
 */
using System.Globalization;

namespace EvvaTro.Core.Queries;

public enum FilterValueKind { Text, Option, Money, Date, Flag }

public enum FilterOperator
{
    Contains, NotContains, TextEquals, IsEmpty, IsNotEmpty,
    IsOne, IsNot,
    MoneyEquals, AtLeast, AtMost,
    On, Before, After, OlderThanDays,
    IsTrue, IsFalse,
}

/// <summary>Operators per value kind, their codes in saved presets and their labels.</summary>
public static class FilterOperators
{
    /// <summary>
    /// Wire codes are stored in presets and must stay unique within each kind. Labels repeat across
    /// kinds, such as "равно" for text, option and money.
    /// </summary>
    private static readonly Dictionary<FilterOperator, (string Wire, string Label)> Info = new()
    {
        [FilterOperator.Contains] = ("contains", "содержит"),
        [FilterOperator.NotContains] = ("notContains", "не содержит"),
        [FilterOperator.TextEquals] = ("equals", "равно"),
        [FilterOperator.IsEmpty] = ("isEmpty", "не заполнено"),
        [FilterOperator.IsNotEmpty] = ("isNotEmpty", "заполнено"),
        [FilterOperator.IsOne] = ("isOne", "равно"),
        [FilterOperator.IsNot] = ("isNot", "не равно"),
        [FilterOperator.MoneyEquals] = ("eq", "равно"),
        [FilterOperator.AtLeast] = ("gte", "не меньше"),
        [FilterOperator.AtMost] = ("lte", "не больше"),
        [FilterOperator.On] = ("on", "в день"),
        [FilterOperator.Before] = ("before", "раньше"),
        [FilterOperator.After] = ("after", "позже"),
        [FilterOperator.OlderThanDays] = ("olderThanDays", "старше, дней"),
        [FilterOperator.IsTrue] = ("isTrue", "да"),
        [FilterOperator.IsFalse] = ("isFalse", "нет"),
    };

    /// <summary>
    /// The first operator of each list is the default that FromWire falls back to. Any kind other
    /// than text, option, money and date is treated as a flag.
    /// </summary>
    public static IReadOnlyList<FilterOperator> ForKind(FilterValueKind kind) => kind switch
    {
        FilterValueKind.Text => [FilterOperator.Contains, FilterOperator.NotContains, FilterOperator.TextEquals, FilterOperator.IsEmpty, FilterOperator.IsNotEmpty],
        FilterValueKind.Option => [FilterOperator.IsOne, FilterOperator.IsNot],
        FilterValueKind.Money => [FilterOperator.AtLeast, FilterOperator.AtMost, FilterOperator.MoneyEquals],
        FilterValueKind.Date => [FilterOperator.After, FilterOperator.Before, FilterOperator.On, FilterOperator.OlderThanDays],
        _ => [FilterOperator.IsTrue, FilterOperator.IsFalse],
    };

    public static string ToWire(FilterOperator op) => Info[op].Wire;

    /// <summary>The operator of a code for a field kind; an unknown code or one of another kind gives the kind's first.</summary>
    public static FilterOperator FromWire(string code, FilterValueKind kind)
    {
        var allowed = ForKind(kind);
        // Codes match case-sensitively and only among the kind's operators. For example, "gte" for
        // a date field is not a date operator, so the result is After.
        return allowed.FirstOrDefault(op => string.Equals(Info[op].Wire, code, StringComparison.Ordinal), allowed[0]);
    }

    public static string Label(FilterOperator op) => Info[op].Label;
}

public sealed record FilterOption(string Id, string Label);

public sealed record FilterFieldDescriptor(string Key, string Label, FilterValueKind Kind, IReadOnlyList<FilterOperator> Operators, IReadOnlyList<FilterOption> Options)
{
    public static FilterFieldDescriptor Of(string key, string label, FilterValueKind kind, IReadOnlyList<FilterOption>? options = null) =>
        new(key, label, kind, FilterOperators.ForKind(kind), options ?? []);
}

/// <summary>How a field of T is read: one accessor per value kind.</summary>
public sealed class FilterAtom<T>
{
    public Func<T, string?>? Text { get; init; }
    public Func<T, string?>? Option { get; init; }
    public Func<T, decimal?>? Money { get; init; }
    public Func<T, DateOnly?>? Date { get; init; }
    public Func<T, bool>? Flag { get; init; }
}

/// <summary>One condition of the filter panel.</summary>
public sealed class Criterion
{
    public string FieldKey { get; init; } = "";
    public FilterValueKind Kind { get; init; }
    public FilterOperator Operator { get; init; }
    public string Text { get; init; } = "";
    public string Option { get; init; } = "";
    public DateOnly Date { get; init; }
    public int Days { get; init; }

    /// <summary>A condition with its value filled in; an empty one filters nothing.</summary>
    public bool IsActive => Kind switch
    {
        FilterValueKind.Text => Operator is FilterOperator.IsEmpty or FilterOperator.IsNotEmpty || !string.IsNullOrWhiteSpace(Text),
        FilterValueKind.Option => !string.IsNullOrWhiteSpace(Option),
        FilterValueKind.Money => ParseMoney(Text) is not null,
        FilterValueKind.Date => Operator != FilterOperator.OlderThanDays || Days > 0,
        _ => true,
    };

    /// <summary>Keeps the items that meet every active condition; lazy.</summary>
    public static IEnumerable<T> Apply<T>(IEnumerable<T> source, IReadOnlyList<Criterion> criteria, IReadOnlyDictionary<string, FilterAtom<T>> atoms)
    {
        // Each active row adds its own Where, so conditions combine with AND, and nothing is
        // evaluated until the result is enumerated.
        foreach (var criterion in criteria)
        {
            // Rows that are empty, or whose key has no accessor in the atoms map, are skipped
            // rather than rejecting everything.
            if (!criterion.IsActive || !atoms.TryGetValue(criterion.FieldKey, out var atom)) continue;
            source = source.Where(item => criterion.Matches(atom, item));
        }
        return source;
    }

    private bool Matches<T>(FilterAtom<T> atom, T item)
    {
        switch (Kind)
        {
            case FilterValueKind.Text:
                // A missing accessor or null value is read as "", so "contains" fails for it and
                // "isEmpty" keeps it.
                var text = atom.Text?.Invoke(item) ?? "";
                return Operator switch
                {
                    FilterOperator.NotContains => !text.Contains(Text.Trim(), StringComparison.CurrentCultureIgnoreCase),
                    FilterOperator.TextEquals => string.Equals(text.Trim(), Text.Trim(), StringComparison.CurrentCultureIgnoreCase),
                    FilterOperator.IsEmpty => string.IsNullOrWhiteSpace(text),
                    FilterOperator.IsNotEmpty => !string.IsNullOrWhiteSpace(text),
                    _ => text.Contains(Text.Trim(), StringComparison.CurrentCultureIgnoreCase),
                };
            case FilterValueKind.Option:
                // A null value never equals the chosen option, so "isNot" keeps items that have no
                // value.
                var same = string.Equals(atom.Option?.Invoke(item), Option, StringComparison.OrdinalIgnoreCase);
                return Operator == FilterOperator.IsNot ? !same : same;
            case FilterValueKind.Money:
                // An item without a value fails every money operator, including "lte".
                if (atom.Money?.Invoke(item) is not { } money || ParseMoney(Text) is not { } limit) return false;
                return Operator switch
                {
                    FilterOperator.AtMost => money <= limit,
                    FilterOperator.MoneyEquals => money == limit,
                    _ => money >= limit,
                };
            case FilterValueKind.Date:
                // An item without a date fails every date operator. Any operator other than On,
                // Before or OlderThanDays acts as After.
                if (atom.Date?.Invoke(item) is not { } date) return false;
                return Operator switch
                {
                    FilterOperator.On => date == Date,
                    FilterOperator.Before => date < Date,
                    FilterOperator.OlderThanDays => date < DateOnly.FromDateTime(DateTime.Today).AddDays(-Days),
                    _ => date > Date,
                };
            default:
                // A missing flag accessor reads as false, so IsFalse keeps the item.
                var flag = atom.Flag?.Invoke(item) ?? false;
                return Operator == FilterOperator.IsFalse ? !flag : flag;
        }
    }

    private static decimal? ParseMoney(string? text)
    {
        // Spaces and no-break spaces are removed and a comma becomes the decimal point, so "1
        // 234,50" parses as 1234.50.
        var clean = (text ?? "").Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        return decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
    }
}

public sealed class FilterPresetRow
{
    public string Field { get; set; } = "";
    /// <summary>
    /// The operator's wire code, read back with FilterOperators.FromWire.
    /// </summary>
    public string Op { get; set; } = "";
    public string? Text { get; set; }
    public string? Option { get; set; }
    /// <summary>"yyyy-MM-dd".</summary>
    public string? Date { get; set; }
    /// <summary>
    /// Only used by OlderThanDays rows.
    /// </summary>
    public int Days { get; set; }
}

/// <summary>A saved set of filter conditions of one section ("cases", "contacts", "tasks").</summary>
public sealed class FilterPreset
{
    public string Guid { get; set; } = "";
    public string Section { get; set; } = "";
    public string Name { get; set; } = "";
    public IReadOnlyList<FilterPresetRow> Rows { get; set; } = [];
}
