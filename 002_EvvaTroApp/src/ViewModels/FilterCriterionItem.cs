/*
 * Holds one criterion row: the field, the operator and a value for every value kind at once, and
 * the selected field's kind decides which editor is visible. Setters that change the query call
 * the owner's `changed` callback after any property notification. Field and operator changes also
 * re-raise every dependent list, code and visibility property through NotifyEditors. ToCriterion
 * turns the row into the query model, while ToRow and FromRow convert it to and from a stored
 * preset row, with the date written as yyyy-MM-dd. FilterOperatorOption wraps an operator as a
 * list item that compares by value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Queries;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// Строка конструктора критериев. Все поля хранятся для каждой строки; видимыми делает строку
/// только выбранное поле — смена поля не стирает введённые значения.
/// </summary>
public sealed class FilterCriterionItem : ObservableObject
{
    /// <summary>
    /// Supplied by the owner and called after each value change. It is not called for SetFirst,
    /// which changes no query value.
    /// </summary>
    private readonly Action _changed;
    private FilterFieldDescriptor _field;
    private FilterOperator _operator;
    private string _text = "";
    private string _option = "";
    /// <summary>
    /// The date starts at the current moment. If it is later set to null, ToCriterion falls back to
    /// today's date.
    /// </summary>
    private DateTimeOffset? _date = DateTimeOffset.Now;
    /// <summary>
    /// The day count starts at 30. FromRow uses the same value when a stored row has zero or
    /// negative days.
    /// </summary>
    private double _days = 30;

    public FilterCriterionItem(
        IReadOnlyList<FilterFieldDescriptor> fields,
        FilterFieldDescriptor field,
        Action changed)
    {
        Fields = fields;
        _field = field;
        // The field must list at least one operator; with an empty list, indexing 0 throws.
        _operator = field.Operators[0];
        _option = field.Options.FirstOrDefault()?.Id ?? "";
        _changed = changed;
    }

    /// <summary>Стабильный ключ строки для ItemsRepeater.</summary>
    public string Id { get; } = Guid.NewGuid().ToString();

    public IReadOnlyList<FilterFieldDescriptor> Fields { get; }
    /// <summary>
    /// A new wrapper is built on every read. Because FilterOperatorOption compares by Value, the
    /// selected item still matches after the list is rebuilt.
    /// </summary>
    public IReadOnlyList<FilterOperatorOption> Operators => [.. Field.Operators.Select(FilterOperatorOption.Of)];
    public IReadOnlyList<FilterOption> Options => Field.Options;

    public string FieldKey
    {
        get => Field.Key;
        set
        {
            // A key that no descriptor has is ignored, so the current field stays.
            var descriptor = Fields.FirstOrDefault(item => string.Equals(item.Key, value, StringComparison.Ordinal));
            if (descriptor is not null)
            {
                Field = descriptor;
            }
        }
    }

    public FilterFieldDescriptor Field
    {
        get => _field;
        set
        {
            // Null or the same descriptor returns early, with no notifications and no callback.
            if (EqualityComparer<FilterFieldDescriptor>.Default.Equals(_field, value) || value is null)
            {
                return;
            }
            _field = value;
            // Смена поля поправляет только несовместимые с ним оператор и вариант.
            if (!Field.Operators.Contains(_operator))
            {
                _operator = Field.Operators[0];
            }
            // The option is only corrected for Option fields. For other kinds the old option id is
            // kept, so switching back to the earlier field restores it if that field still has it.
            if (Field.Kind == FilterValueKind.Option && Field.Options.All(item => !string.Equals(item.Id, _option, StringComparison.Ordinal)))
            {
                _option = Field.Options.FirstOrDefault()?.Id ?? "";
            }
            NotifyEditors();
            _changed();
        }
    }

    /// <summary>Код оператора для привязки списка операторов.</summary>
    public string OperatorCode
    {
        get => FilterOperators.ToWire(_operator);
        set
        {
            // The wire code is parsed against the current field's kind. If it yields the current
            // operator, nothing is raised.
            var next = FilterOperators.FromWire(value, Field.Kind);
            if (_operator == next)
            {
                return;
            }
            _operator = next;
            NotifyEditors();
            _changed();
        }
    }

    /// <summary>Явный код варианта: выбор пункта в списке обязан менять поиск.</summary>
    public string OptionId
    {
        get => _option;
        set
        {
            // Null is stored as "", so null and empty do not count as a change.
            var next = value ?? "";
            if (string.Equals(_option, next, StringComparison.Ordinal))
            {
                return;
            }
            _option = next;
            OnPropertyChanged(nameof(OptionId));
            _changed();
        }
    }

    public string Text
    {
        get => _text;
        set { if (SetProperty(ref _text, value ?? "")) _changed(); }
    }

    public DateTimeOffset? Date
    {
        get => _date;
        set { if (SetProperty(ref _date, value)) _changed(); }
    }

    public double Days
    {
        get => _days;
        set { if (SetProperty(ref _days, value)) _changed(); }
    }

    public bool IsFirst { get; private set; }

    public Visibility FirstRowVisibility => Visible(IsFirst);
    public Visibility TextVisibility => Visible(Field.Kind == FilterValueKind.Text);
    public Visibility OptionVisibility => Visible(Field.Kind == FilterValueKind.Option);
    public Visibility MoneyVisibility => Visible(Field.Kind == FilterValueKind.Money);
    /// <summary>
    /// On a Date field, OlderThanDays swaps the date picker for the day-count editor. This is why
    /// operator changes also raise the visibility properties.
    /// </summary>
    public Visibility DateVisibility => Visible(Field.Kind == FilterValueKind.Date && _operator != FilterOperator.OlderThanDays);
    public Visibility DaysVisibility => Visible(Field.Kind == FilterValueKind.Date && _operator == FilterOperator.OlderThanDays);
    public Visibility FlagHintVisibility => Visible(Field.Kind == FilterValueKind.Flag);

    public Criterion ToCriterion() => new Criterion
    {
        FieldKey = Field.Key,
        Kind = Field.Kind,
        Operator = _operator,
        Text = Text,
        Option = _option,
        Date = _date is { } date ? DateOnly.FromDateTime(date.LocalDateTime) : DateOnly.FromDateTime(DateTime.Today),
        Days = (int)Math.Round(Days),
    };

    /// <summary>Восстановление строки пресета; неизвестный ключ заменяется первым полем.</summary>
    public static FilterCriterionItem FromRow(
        IReadOnlyList<FilterFieldDescriptor> fields,
        FilterPresetRow row,
        Action changed)
    {
        // An unknown key falls back to the first field, and an empty field list throws here.
        var field = fields.FirstOrDefault(item => string.Equals(item.Key, row.Field, StringComparison.Ordinal)) ?? fields[0];
        // The initializer writes the backing fields directly, so restoring a row raises no
        // notifications and never calls `changed`.
        var item = new FilterCriterionItem(fields, field, changed)
        {
            _operator = FilterOperators.FromWire(row.Op, field.Kind),
            _text = row.Text ?? "",
            _option = row.Option ?? field.Options.FirstOrDefault()?.Id ?? "",
            _days = row.Days > 0 ? row.Days : 30,
        };
        // If the stored date is null or does not parse, the row keeps the current-moment default.
        if (DateOnly.TryParse(row.Date, out var date))
        {
            item._date = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue));
        }
        return item;
    }

    public FilterPresetRow ToRow() => new FilterPresetRow
    {
        Field = Field.Key,
        Op = FilterOperators.ToWire(_operator),
        Text = Text,
        Option = _option,
        Date = ToCriterion().Date.ToString("yyyy-MM-dd"),
        Days = (int)Math.Round(Days),
    };

    /// <summary>
    /// The owner calls this after the collection changes so that only index 0 is marked. It
    /// notifies both IsFirst and FirstRowVisibility.
    /// </summary>
    public void SetFirst(bool value)
    {
        if (IsFirst == value)
        {
            return;
        }
        IsFirst = value;
        OnPropertyChanged(nameof(IsFirst));
        OnPropertyChanged(nameof(FirstRowVisibility));
    }

    /// <summary>
    /// A field or operator change can alter the operator list, the options, the selected codes and
    /// every editor's visibility, so all of them are re-raised together.
    /// </summary>
    private void NotifyEditors()
    {
        OnPropertyChanged(nameof(Field));
        OnPropertyChanged(nameof(FieldKey));
        OnPropertyChanged(nameof(OperatorCode));
        OnPropertyChanged(nameof(Operators));
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(OptionId));
        OnPropertyChanged(nameof(TextVisibility));
        OnPropertyChanged(nameof(OptionVisibility));
        OnPropertyChanged(nameof(MoneyVisibility));
        OnPropertyChanged(nameof(DateVisibility));
        OnPropertyChanged(nameof(DaysVisibility));
        OnPropertyChanged(nameof(FlagHintVisibility));
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// The list item behind the operator choice. Equality and the hash both use only Value.
/// </summary>
public sealed class FilterOperatorOption : IEquatable<FilterOperatorOption>
{
    private FilterOperatorOption(FilterOperator value) => Value = value;

    public FilterOperator Value { get; }
    public string Code => FilterOperators.ToWire(Value);
    public string Label => FilterOperators.Label(Value);

    public static FilterOperatorOption Of(FilterOperator value) => new FilterOperatorOption(value);
    public bool Equals(FilterOperatorOption? other) => other is not null && Value == other.Value;
    public override bool Equals(object? obj) => Equals(obj as FilterOperatorOption);
    public override int GetHashCode() => Value.GetHashCode();
}
