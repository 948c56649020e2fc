using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;

namespace EvvaTro.App.Pages;

/// <summary>
/// Host page for the Settings category module. It owns only the child navigation surface; the
/// selected category payload is narrow and resolves to a typed child page.
/// </summary>
public sealed partial class SettingsShellPage : Page
{
    public const string DataCategory = "data";
    public const string AppearanceCategory = "appearance";
    private string _category = string.Empty;

    public SettingsShellPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Shell navigation carries a category identifier, not a category CLR type.
        // Child type resolution remains centralized here to avoid scattered magic strings.
        ShowCategory(e.Parameter as string ?? DataCategory);
    }

    public void ShowCategory(string category)
    {
        // Anything other than the appearance identifier, including null, empty or an unknown tag,
        // falls back to the data category, so the frame always shows one of the two pages.
        string normalized = string.Equals(category, AppearanceCategory, StringComparison.OrdinalIgnoreCase)
            ? AppearanceCategory
            : DataCategory;
        // Skips re-navigating to the page already shown; the null-content check still lets the
        // first call navigate, since _category starts empty and never matches.
        if (normalized == _category && CategoryFrame.Content is not null)
        {
            return;
        }

        _category = normalized;
        // No transition on this navigation: the accordion expansion inside the page already
        // animates smoothly, and a cross-fade here produced a fully blank page (the new tree
        // composes invisibly for a spring time, showing the window's near-empty background) whose
        // subtree compositions then got "recreated" several times more while the springs settled.
        CategoryFrame.Navigate(
            normalized == AppearanceCategory ? typeof(AppearanceSettingsPage) : typeof(SettingsPage));
        // Selection is set here as well as by the control, so a category opened by parameter is
        // highlighted too.
        CategoryNav.SelectedItem = normalized == AppearanceCategory ? AppearanceItem : DataItem;
    }

    private void CategoryNav_ItemInvoked(
        NavigationView sender,
        NavigationViewItemInvokedEventArgs args)
    {
        // Items without a string tag are ignored rather than defaulting to data.
        if (args.InvokedItemContainer is NavigationViewItem { Tag: string category })
        {
            ShowCategory(category);
        }
    }
}
