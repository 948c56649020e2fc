/*
 * Shows a theme picker whose ComboBox item Tags hold theme strings. On load it selects the item
 * matching the saved preference, falling back to the "default" item. Later selections save that
 * tag and have the main window reapply the theme.
 */
using System.Linq;
using EvvaTro.App.Services;
using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Pages;

public sealed partial class AppearanceSettingsPage : Page
{
    // Guards the initial ComboBox selection.
    private bool _loading = true;

    public AppearanceSettingsPage()
    {
        InitializeComponent();
        Loaded += Page_Loaded;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        var current = AppUiPreferences.Current.Theme;
        // First throws if no item is tagged "default".
        ThemeBox.SelectedItem = ThemeBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => Equals(item.Tag, current)) ??
            ThemeBox.Items.OfType<ComboBoxItem>().First(item => Equals(item.Tag, "default"));

        // Theme selection is locked while high contrast is active.
        ThemeBox.IsEnabled = !AppTheme.IsHighContrast();
        // Cleared last, so the SelectionChanged raised by setting SelectedItem above does not
        // rewrite the stored preference.
        _loading = false;
    }

    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem { Tag: string theme }) return;

        AppUiPreferences.Current.Theme = theme;
        MainWindow.Instance?.ApplyTheme();
    }
}
