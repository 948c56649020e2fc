/*
 * Renders a circular avatar that always shows initials on a colored circle and overlays a
 * downloaded photo once one loads. Changing the name, URL or size redraws the initials and
 * restarts the photo load. While loaded, the control listens to the app session, so an asset base
 * URI that arrives later triggers another load; unloading stops listening. Each load bumps an
 * epoch counter so callbacks from older loads are ignored. In high contrast mode, theme accent
 * brushes replace the color derived from the name.
 */
using System.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Sync;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Windows.UI.ViewManagement;
using Colors = Microsoft.UI.Colors;

namespace EvvaTro.App.Controls;

/// <summary>
/// Circular avatar: downloaded photo when the person has one, otherwise a deterministic colored-circle
/// + initials. Set <see cref="DisplayName"/> (drives color/initials) and <see cref="AvatarUrl"/>
/// (a relative or absolute Soltedex asset URL); the photo needs the session asset base URL
/// (<see cref="AppSession.AssetBaseUri"/>), so it resolves once that's known too.
/// </summary>
public sealed partial class PersonAvatar : UserControl
{
    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(PersonAvatar),
            new PropertyMetadata("", OnVisualChanged));

    public static readonly DependencyProperty AvatarUrlProperty =
        DependencyProperty.Register(nameof(AvatarUrl), typeof(string), typeof(PersonAvatar),
            new PropertyMetadata(null, OnVisualChanged));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(PersonAvatar),
            new PropertyMetadata(28.0, OnSizeChanged));

    /// <summary>
    /// Incremented by every ApplyPhoto call. Image callbacks compare the value they captured
    /// against it, so only the most recent load can show or hide the photo.
    /// </summary>
    private int _photoEpoch;

    public PersonAvatar()
    {
        InitializeComponent();
        // Raw keeps the avatar out of the control and content views of the automation tree.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The fill and text colors come from theme resources or the high contrast setting, so they
        // are rebuilt when the theme changes.
        ActualThemeChanged += (_, _) => ApplyFallback();
        ApplySize();
        ApplyFallback();
    }

    public string DisplayName
    {
        get => (string)GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    public string? AvatarUrl
    {
        get => (string?)GetValue(AvatarUrlProperty);
        set => SetValue(AvatarUrlProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private static void OnVisualChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is PersonAvatar avatar)
        {
            avatar.ApplyFallback();
            avatar.ApplyPhoto();
        }
    }

    private static void OnSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is PersonAvatar avatar)
        {
            avatar.ApplySize();
            avatar.ApplyFallback();
            avatar.ApplyPhoto();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribing only while loaded stops the shared session from keeping a reference to an
        // unloaded control. The immediate ApplyPhoto covers a base URI that was already known
        // before load.
        AppSession.Current.PropertyChanged += Session_PropertyChanged;
        ApplyPhoto();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) =>
        AppSession.Current.PropertyChanged -= Session_PropertyChanged;

    private void Session_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name signals that any property may have changed, so it also forces a
        // reload.
        if (e.PropertyName is nameof(AppSession.AssetBaseUri) or null)
        {
            // Queuing on this control's dispatcher runs ApplyPhoto on its UI thread whatever
            // thread raised the event.
            DispatcherQueue.TryEnqueue(ApplyPhoto);
        }
    }

    private void ApplySize()
    {
        Width = Size;
        Height = Size;
        MinWidth = Size;
        MinHeight = Size;
        // The font scales with the circle. The default size 28 gives 11.76, and any size below
        // about 19 uses the floor of 8.
        InitialsText.FontSize = Math.Max(8, Size * 0.42);
    }

    private void ApplyFallback()
    {
        var name = DisplayName ?? "";
        InitialsText.Text = PersonAvatars.Initials(name);
        // With high contrast on, theme brushes replace the name-derived color. The fixed colors
        // are used only when a resource is missing.
        if (IsHighContrast())
        {
            FillEllipse.Fill = ThemeBrush("AccentFillColorDefaultBrush", Colors.SteelBlue);
            InitialsText.Foreground = ThemeBrush("TextOnAccentFillColorPrimaryBrush", Colors.White);
        }
        else
        {
            var rgb = PersonAvatars.Rgb(name);
            FillEllipse.Fill = new SolidColorBrush(Color.FromArgb(255, rgb.R, rgb.G, rgb.B));
            InitialsText.Foreground = new SolidColorBrush(Colors.White);
        }
    }

    private void ApplyPhoto()
    {
        var epoch = ++_photoEpoch;
        // The previous photo is hidden and cleared first, so it never stays visible during a new
        // load or when no URL resolves.
        PhotoEllipse.Visibility = Visibility.Collapsed;
        PhotoBrush.ImageSource = null;
        var uri = SoltedexAssetUrl.Resolve(AvatarUrl, AppSession.Current.AssetBaseUri);
        // Only the initials remain visible until a later property or session change retries.
        if (uri is null)
            return;
        var image = new BitmapImage
        {
            DecodePixelType = DecodePixelType.Logical,
            DecodePixelWidth = (int)Math.Clamp(Size * 2, 32, 256),
        };
        image.ImageOpened += (_, _) =>
        {
            if (epoch != _photoEpoch) return;
            PhotoEllipse.Visibility = Visibility.Visible;
        };
        image.ImageFailed += (_, _) =>
        {
            if (epoch != _photoEpoch) return;
            // Revert to fallback (photo might have been removed).
            PhotoEllipse.Visibility = Visibility.Collapsed;
        };
        // The handlers are attached before the source is set, so neither event can fire
        // unobserved.
        image.UriSource = uri;
        PhotoBrush.ImageSource = image;
    }

    private static bool IsHighContrast()
    {
        try
        {
            // Any exception while reading the setting is treated as high contrast being off.
            return new AccessibilitySettings().HighContrast;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the application resource only if it exists and is a Brush; otherwise returns a solid
    /// brush of the fallback color.
    /// </summary>
    private static Brush ThemeBrush(string key, Color fallback)
    {
        if (Application.Current.Resources.TryGetValue(key, out var resource) && resource is Brush brush)
        {
            return brush;
        }

        return new SolidColorBrush(fallback);
    }
}
