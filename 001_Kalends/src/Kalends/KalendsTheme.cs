/*
 * Builds the control's brush resources for the light, dark and high-contrast themes. Each palette
 * color becomes a SolidColorBrush stored under two keys, the plain name and a Kalends-prefixed
 * name, and both keys resolve to the same brush. The high-contrast set takes its colors from the
 * system UI settings instead of fixed values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using UI = Windows.UI.ViewManagement;

namespace Kalends;

internal static class KalendsTheme
{
    public static ResourceDictionary Create() => new()
    {
        ThemeDictionaries =
        {
            ["Light"] = Palette(0xFFF5F6F8, 0xFFFFFFFF, 0xFF777E8C, 0xFFE9ECF1, 0xFFF3F4F7, 0xFF347967, 0xFFFFFFFF, 0xFFF1F8F5, 0xFFFAFBFD, 0xFF252D3A, 0xFFD65860),
            ["Dark"] = Palette(0xFF1D2229, 0xFF242A33, 0xFFA0AAB8, 0xFF39424E, 0xFF2C343F, 0xFF80C8AE, 0xFF102A21, 0xFF263B37, 0xFF21262E, 0xFFEDF1F7, 0xFFFF929A),
            ["HighContrast"] = HighContrast(),
        }
    };
    private static ResourceDictionary Palette(uint shell, uint surface, uint muted, uint line, uint subtle, uint brand, uint onBrand, uint today, uint weekend, uint text, uint now)
    {
        var d = new ResourceDictionary();
        Add(d, "Shell", shell); Add(d, "Surface", surface); Add(d, "Muted", muted); Add(d, "Line", line); Add(d, "SubtleLine", subtle);
        // Selection keeps Brand's RGB and replaces its alpha with 0x40, which is about a quarter
        // opacity.
        Add(d, "Brand", brand); Add(d, "Selection", (brand & 0x00FFFFFF) | 0x40000000); Add(d, "OnBrand", onBrand); Add(d, "Today", today); Add(d, "Weekend", weekend); Add(d, "Text", text); Add(d, "Now", now);
        return d;
    }
    private static ResourceDictionary HighContrast()
    {
        // The system colors are read once, when Create runs, and the brushes keep those values.
        var s = new UI.UISettings();
        var window = s.GetColorValue(UI.UIColorType.Background);
        var text = s.GetColorValue(UI.UIColorType.Foreground);
        var accent = s.GetColorValue(UI.UIColorType.Accent);
        var selected = s.GetColorValue(UI.UIColorType.AccentLight3);
        var d = new ResourceDictionary();
        Set(d, "Shell", window); Set(d, "Surface", window); Set(d, "Muted", text); Set(d, "Line", text); Set(d, "SubtleLine", text);
        Set(d, "Brand", accent); Set(d, "Selection", window); Set(d, "OnBrand", selected); Set(d, "Today", window); Set(d, "Weekend", window); Set(d, "Text", text); Set(d, "Now", accent);
        return d;
    }
    /// <summary>
    /// Splits the packed ARGB value into bytes; each byte cast keeps the low eight bits of the
    /// shifted value.
    /// </summary>
    private static void Add(ResourceDictionary dictionary, string name, uint argb) => Set(dictionary, name, Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    private static void Set(ResourceDictionary dictionary, string name, Windows.UI.Color color)
    {
        dictionary[name + "Brush"] = new SolidColorBrush(color);
        // Stores the same brush object under the prefixed key rather than creating a second brush.
        dictionary["Kalends" + name + "Brush"] = dictionary[name + "Brush"];
    }
}
