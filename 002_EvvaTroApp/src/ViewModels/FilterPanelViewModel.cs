/*
 * Keeps the panel's rows and its open state tied together: opening with no rows adds a blank row,
 * closing clears all rows, and losing the last row closes the panel. Each row reports edits
 * through RaiseChanged, which refreshes the counters and raises CriteriaChanged. Collection
 * changes do the same after re-marking the first row. Presets are listed, saved and deleted per
 * section through LocalFilterPresetService.Current, and ApplyPreset replaces the rows while
 * suppressing the close that its Clear would otherwise cause.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Queries;
using Microsoft.UI.Xaml;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// Состояние выдвижной панели конструктора критериев: режимы Редактор/Представление,
/// множество {Критерий} и его доставка в страницу через Criteria.
/// </summary>
public sealed partial class FilterPanelViewModel : ObservableObject
{
    /// <summary>
    /// This is true only while ApplyPreset rebuilds the rows, so the empty moment after Clear does
    /// not close the panel.
    /// </summary>
    private bool _suppressEmptyClose;

    public FilterPanelViewModel(string section, IReadOnlyList<FilterFieldDescriptor> fields)
    {
        Section = section;
        Fields = fields;
        Criteria.CollectionChanged += Criteria_CollectionChanged;
    }

    public string Section { get; }
    public IReadOnlyList<FilterFieldDescriptor> Fields { get; }
    public ObservableCollection<FilterCriterionItem> Criteria { get; } = [];
    public ObservableCollection<FilterPreset> Presets { get; } = [];

    /// <summary>Срабатывает при каждом изменении набора критериев или их значений.</summary>
    public event EventHandler? CriteriaChanged;

    [ObservableProperty]
    public partial bool IsPresented { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>
    /// Recomputed on every read by building a Criterion for each row.
    /// </summary>
    public int ActiveCount => Criteria.Count(item => item.ToCriterion().IsActive);
    public bool CanSave => ActiveCount > 0;
    /// <summary>
    /// For example, two active rows give "Фильтр · 2".
    /// </summary>
    public string FilterButtonText => ActiveCount == 0 ? "Фильтр" : $"Фильтр · {ActiveCount}";
    public Visibility PanelVisibility => IsPresented ? Visibility.Visible : Visibility.Collapsed;
    public Visibility BadgeVisibility => ActiveCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A fresh list on each read, and it also includes inactive rows.
    /// </summary>
    public IReadOnlyList<Criterion> Snapshot => [.. Criteria.Select(item => item.ToCriterion())];

    public async Task LoadPresetsAsync(CancellationToken cancellationToken = default)
    {
        var presets = await LocalFilterPresetService.Current.ListAsync(Section, cancellationToken);
        // The list is replaced only after the fetch returns. If the fetch throws, the old presets
        // stay.
        Presets.Clear();
        foreach (var preset in presets)
        {
            Presets.Add(preset);
        }
    }

    public void Toggle() => IsPresented = !IsPresented;

    public void AddAfter(FilterCriterionItem item)
    {
        var index = Criteria.IndexOf(item);
        // An item that is not in the list appends at the end; an item at index 2 inserts the blank
        // row at 3.
        InsertBlank(index < 0 ? Criteria.Count : index + 1);
    }

    public void Remove(FilterCriterionItem item)
    {
        Criteria.Remove(item);
        if (Criteria.Count == 0)
        {
            // Последняя строка убрана: панель закрывается кнопкой «Фильтр», не пустым конструктором.
            IsPresented = false;
        }
    }

    public void ApplyPreset(FilterPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        _suppressEmptyClose = true;
        Criteria.Clear();
        foreach (var row in preset.Rows)
        {
            // Rows whose field key no longer exists are dropped, so FromRow's fallback to the
            // first field is not reached from here.
            if (Fields.All(field => !string.Equals(field.Key, row.Field, StringComparison.Ordinal)))
            {
                continue;
            }

            Criteria.Add(FilterCriterionItem.FromRow(Fields, row, RaiseChanged));
        }
        _suppressEmptyClose = false;
        // The panel is open only if at least one row survived. Otherwise closing runs
        // OnIsPresentedChanged.
        IsPresented = Criteria.Count > 0;
        RaiseChanged();
    }

    public async Task SaveCurrentAsync(string name)
    {
        // Only active rows are stored; for example, three rows with one blank save two.
        var rows = Criteria
            .Where(item => item.ToCriterion().IsActive)
            .Select(item => item.ToRow())
            .ToList();
        await LocalFilterPresetService.Current.SaveAsync(new FilterPreset { Section = Section, Name = name, Rows = rows });
        // Reloading brings Presets in line with what the service now holds.
        await LoadPresetsAsync();
    }

    public async Task DeletePresetAsync(FilterPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        await LocalFilterPresetService.Current.DeleteAsync(preset.Guid);
        await LoadPresetsAsync();
    }

    partial void OnIsPresentedChanged(bool value)
    {
        if (value)
        {
            if (Criteria.Count == 0)
            {
                // The insert goes through the collection handler, which marks the first row and
                // raises the change.
                InsertBlank(0);
            }
            NotifyChrome();
            return;
        }
        if (Criteria.Count > 0)
        {
            // Поддерживает правило, что строки есть только «в живой панели».
            Criteria.Clear();
        }
        RaiseChanged();
        NotifyChrome();
    }

    private void InsertBlank(int index)
    {
        // With no fields, no blank row is added and an opened panel stays empty.
        if (Fields.Count == 0)
        {
            return;
        }
        Criteria.Insert(index, new FilterCriterionItem(Fields, Fields[0], RaiseChanged));
    }

    private void Criteria_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Последняя строка ушла — панель закрывается; сброс в ApplyPreset это подавляет.
        if (!_suppressEmptyClose && Criteria.Count == 0 && IsPresented)
        {
            IsPresented = false;
            // The return skips the refresh here because setting IsPresented to false already runs
            // OnIsPresentedChanged, which raises the change.
            return;
        }
        RefreshFirstRows();
        RaiseChanged();
    }

    private void RefreshFirstRows()
    {
        for (var i = 0; i < Criteria.Count; i++)
        {
            Criteria[i].SetFirst(i == 0);
        }
    }

    private void RaiseChanged()
    {
        NotifyChrome();
        // This method is the callback given to every row, so an edit in any row reaches the page
        // through this event.
        CriteriaChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifyChrome()
    {
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(FilterButtonText));
        OnPropertyChanged(nameof(PanelVisibility));
        OnPropertyChanged(nameof(BadgeVisibility));
    }
}
