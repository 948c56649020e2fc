using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace EvvaTro.App.Pages;

/// <summary>
/// Resolves the monitoring brushes from the active theme's
/// <see cref="Application"/> resource dictionary, preserving the prior
/// hardcoded palette if the keys are unavailable (no implicit theme registered,
/// no UI host):
/// <c>Application.Current?.Resources.TryGetValue(key, out var value) == true</c>,
/// cast to Brush; fall back otherwise.
///
/// This lets the monitoring page pick up theme changes
/// (Light/Dark/High Contrast) without per-call hex literals.
/// </summary>
internal static class MonitoringBrushes
{
    public static Brush Error =>
        Resolve("MonitoringErrorBrush", 209, 52, 56);

    /// <summary>
    /// Alpha 30 of 255 is about 12% opacity: the faint tint over the same RGB as Error.
    /// </summary>
    public static Brush ErrorBackground =>
        Resolve("MonitoringErrorBackgroundBrush", 209, 52, 56, alpha: 30);

    public static Brush Change =>
        Resolve("MonitoringChangeBrush", 247, 99, 12);

    public static Brush ChangeBackground =>
        Resolve("MonitoringChangeBackgroundBrush", 247, 99, 12, alpha: 30);

    public static Brush Info =>
        Resolve("MonitoringInfoBrush", 0, 95, 184);

    public static Brush InfoBackground =>
        Resolve("MonitoringInfoBackgroundBrush", 0, 95, 184, alpha: 30);

    public static Brush Recovered =>
        Resolve("MonitoringRecoveredBrush", 16, 124, 65);

    public static Brush RecoveredBackground =>
        Resolve("MonitoringRecoveredBackgroundBrush", 16, 124, 65, alpha: 30);

    public static Brush Idle =>
        Resolve("MonitoringIdleBrush", 96, 96, 96);

    private static Brush Resolve(string key, byte red, byte green, byte blue, byte alpha = 255)
    {
        // A key that exists but holds something other than a Brush also falls back, as does having
        // no Application.Current.
        if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(key, out object? value) == true &&
            value is Brush brush)
        {
            return brush;
        }
        // Each fallback builds a new brush on every property read, while a theme hit returns the
        // dictionary's shared instance.
        return new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
    }
}
