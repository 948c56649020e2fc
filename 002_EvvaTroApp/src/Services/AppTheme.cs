using EvvaTro.Core.Workspace;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.Services;

/// <summary>The window theme chosen on the appearance page; high contrast overrides it.</summary>
public static class AppTheme
{
    public static bool IsHighContrast() => new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;

    /// <summary>The saved theme tag as an element theme; "default" follows the system.</summary>
    public static ElementTheme EffectiveElementTheme() =>
        !IsHighContrast() && Enum.TryParse<ElementTheme>(AppUiPreferences.Current.Theme, ignoreCase: true, out var theme) ? theme : ElementTheme.Default;

    public static void Apply(FrameworkElement root) => root.RequestedTheme = EffectiveElementTheme();
}
