// Панель расширенного фильтра: строки условий (поле, оператор, значение)
// и сохранённые подборки.

using System;
using System.Threading.Tasks;
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Queries;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Controls;

public sealed partial class FilterBar : UserControl
{
    /// <summary>
    /// Default value of FilterProperty: one empty view model with no fields, shared by every
    /// FilterBar until a real one is bound, so Filter starts out non-null.
    /// </summary>
    private static readonly FilterPanelViewModel Unbound = new("__", Array.Empty<FilterFieldDescriptor>());

    public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
        nameof(Filter),
        typeof(FilterPanelViewModel),
        typeof(FilterBar),
        new PropertyMetadata(Unbound, OnFilterChanged));

    public FilterBar()
    {
        InitializeComponent();
    }

    public FilterPanelViewModel Filter
    {
        get => (FilterPanelViewModel)GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    /// <summary>
    /// Runs on each assignment of Filter. Bindings.Update re-evaluates the compiled x:Bind bindings
    /// so the template reads the newly assigned view model instead of the previous one.
    /// </summary>
    private static void OnFilterChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is FilterBar bar)
        {
            bar.Bindings.Update();
        }
    }

    /// <summary>
    /// Each row's button carries its criterion in Tag. A click from a button without a
    /// FilterCriterionItem tag is ignored.
    /// </summary>
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: FilterCriterionItem item })
        {
            Filter?.Remove(item);
        }
    }

    /// <summary>
    /// Uses the same Tag convention as Remove_Click. The new criterion is placed after the row
    /// whose button was clicked.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: FilterCriterionItem item })
        {
            Filter?.AddAfter(item);
        }
    }

    private void PresetsFlyout_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout flyout)
        {
            return;
        }

        // The menu is rebuilt on every opening so it matches the current Presets. Clearing first
        // stops entries from piling up across openings.
        flyout.Items.Clear();

        // With no view model or no presets, a single disabled item explains that the list is
        // empty, and no delete submenu is added.
        if (Filter is null || Filter.Presets.Count == 0)
        {
            flyout.Items.Add(new MenuFlyoutItem
            {
                Text = "Сохранённых подборок нет",
                IsEnabled = false,
            });
            return;
        }

        // Each preset appears twice: here as an apply entry, and below the separator in the delete
        // submenu. Tag holds the preset object so the click handlers know which one was chosen.
        foreach (var preset in Filter.Presets)
        {
            var item = new MenuFlyoutItem
            {
                Text = preset.Name,
                Tag = preset,
            };
            item.Click += ApplyPreset_Click;
            flyout.Items.Add(item);
        }

        var deleteMenu = new MenuFlyoutSubItem { Text = "Удалить подборку" };
        foreach (var preset in Filter.Presets)
        {
            var item = new MenuFlyoutItem
            {
                Text = preset.Name,
                Tag = preset,
            };
            item.Click += DeletePreset_Click;
            deleteMenu.Items.Add(item);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(deleteMenu);
    }

    private void ApplyPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { Tag: FilterPreset preset })
        {
            Filter?.ApplyPreset(preset);
        }
    }

    /// <summary>
    /// This is an async void event handler, so failures are caught and shown in a tip rather than
    /// left to escape the handler.
    /// </summary>
    private async void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (Filter is null || sender is not MenuFlyoutItem { Tag: FilterPreset preset })
        {
            return;
        }

        try
        {
            await Filter.DeletePresetAsync(preset);
        }
        catch (Exception exception)
        {
            await TipAsync("Не удалось удалить подборку", exception.Message);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Filter is null || XamlRoot is null)
        {
            return;
        }

        var name = new TextBox
        {
            Header = "Название",
            PlaceholderText = "Например, апелляция с долгом",
        };

        var dialog = new ContentDialog
        {
            Title = "Сохранить подборку",
            Content = name,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // A blank or whitespace-only name cancels the primary click, which keeps the dialog open
        // until a name is typed or the user cancels.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                args.Cancel = true;
            }
        };

        // Cancel, or any other result that is not Primary, ends here without saving.
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // The name is passed exactly as typed, without trimming.
            await Filter.SaveCurrentAsync(name.Text);
        }
        catch (Exception exception)
        {
            await TipAsync("Подборка не сохранена", exception.Message);
        }
    }

    /// <summary>
    /// Shows an error tip anchored to this control's XamlRoot.
    /// </summary>
    private Task TipAsync(string title, string message) =>
        AppDialogs.TipAsync(XamlRoot, title, message);
}
