/*
 * Builds the whole calendar UI in code. Refresh clears leftover drag, selection and hint state,
 * picks a theme dictionary, then replaces Host.Content with a tree built for Mode. Each builder
 * reads the filtered items and sets _days, _dateSurface and _dateAt, which the pointer and
 * keyboard handlers then use to map positions to dates and to bound moves. Tiles start drags, and
 * empty time slots start selections. When a gesture ends, the view raises TimeChanged,
 * EditRequested or a related event for the host and calls Refresh again, so the lasting result
 * only appears after a full rebuild.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;

namespace Kalends;

/// <summary>
/// The calendar: Day and Week time grids, a Month grid, a Year overview and an Agenda list. The
/// host sets the properties and calls <see cref="Refresh"/>; the view reports opens, duplicates,
/// deletes, moves and navigation through its events and never changes the items itself.
/// </summary>
public sealed partial class KalendsView : UserControl
{
    /// <summary>
    /// Pixels per hour in the time grids, so a full day is 24 × 48 = 1152 px. Every conversion
    /// between minutes and vertical position goes through this value.
    /// </summary>
    private const double HourHeight = 48;
    /// <summary>
    /// Height in pixels of the band at a tile's top and bottom where a press resizes the item
    /// instead of moving it.
    /// </summary>
    private const double EdgeSize = 6;
    /// <summary>
    /// Theme dictionaries keyed by "Light", "Dark" and "HighContrast". _themeKey picks one of them,
    /// and B looks brushes up in it.
    /// </summary>
    private readonly ResourceDictionary _theme = KalendsTheme.Create();
    /// <summary>
    /// Set only by TimeGrid. Refresh reads its offset before rebuilding so the scroll position can
    /// be kept.
    /// </summary>
    private ScrollViewer? _timeScroll;
    /// <summary>
    /// The element whose coordinates drag origins and _dateAt points are measured in. It is null in
    /// Year and Agenda, and that null stops a tile press from starting a drag.
    /// </summary>
    private FrameworkElement? _dateSurface;
    /// <summary>
    /// Maps a point on _dateSurface to the day under it, or null. Each grid builder replaces it;
    /// the default always returns null.
    /// </summary>
    private Func<Point, DateTime?> _dateAt = _ => null;
    /// <summary>
    /// The days shown by the time grid or agenda, used as the bounds for moves. It is empty for
    /// Month and Year, and Tile_KeyDown then falls back to near the DateTime limits.
    /// </summary>
    private IReadOnlyList<DateTime> _days = [];
    /// <summary>
    /// The drag in progress, if any. Refresh and Escape drop it.
    /// </summary>
    private DragState? _drag;
    /// <summary>
    /// The time-range selection being drawn with the pointer in a day column.
    /// </summary>
    private SelectionState? _selecting;
    /// <summary>
    /// The last single click, kept so that a second click on the same Id within 500 ms counts as a
    /// double click.
    /// </summary>
    private (IKalendsEvent Event, DateTime At)? _lastClick;
    /// <summary>
    /// A finished selection box and its Create button left on a column. The next press in any
    /// column removes them.
    /// </summary>
    private (Canvas Column, UIElement[] Parts)? _selectionShown;
    /// <summary>
    /// Key into _theme. It must be set before any call to B, which is why Refresh assigns it before
    /// building content.
    /// </summary>
    private string _themeKey = "Light";

    /// <summary>
    /// Merges the theme so its brushes resolve inside this control, then builds once on load,
    /// scrolled to morning. A theme change rebuilds while keeping the current scroll position.
    /// </summary>
    public KalendsView()
    {
        InitializeComponent();
        Resources.MergedDictionaries.Add(_theme);
        Loaded += (_, _) => Refresh(true);
        ActualThemeChanged += (_, _) => Refresh(false);
        KeyDown += View_KeyDown;
    }

    /// <summary>
    /// None of these registrations has a change callback, so new values only show after the host
    /// calls Refresh.
    /// </summary>
    public static readonly DependencyProperty CultureProperty = DependencyProperty.Register(nameof(Culture), typeof(CultureInfo), typeof(KalendsView), new PropertyMetadata(CultureInfo.CurrentCulture));
    public static readonly DependencyProperty FirstDayOfWeekProperty = DependencyProperty.Register(nameof(FirstDayOfWeek), typeof(DayOfWeek), typeof(KalendsView), new PropertyMetadata(DayOfWeek.Monday));
    public static readonly DependencyProperty StringsProperty = DependencyProperty.Register(nameof(Strings), typeof(KalendsStrings), typeof(KalendsView), new PropertyMetadata(KalendsStrings.Default));
    public static readonly DependencyProperty MetricsProperty = DependencyProperty.Register(nameof(Metrics), typeof(KalendsMetrics), typeof(KalendsView), new PropertyMetadata(KalendsMetrics.Default));
    public static readonly DependencyProperty DateProperty = DependencyProperty.Register(nameof(Date), typeof(DateTime), typeof(KalendsView), new PropertyMetadata(DateTime.Today));
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(nameof(Mode), typeof(KalendsMode), typeof(KalendsView), new PropertyMetadata(KalendsMode.Week));
    /// <summary>
    /// Defaults to an empty array; Visible also treats null as empty.
    /// </summary>
    public static readonly DependencyProperty EventsProperty = DependencyProperty.Register(nameof(Events), typeof(IEnumerable<IKalendsEvent>), typeof(KalendsView), new PropertyMetadata(Array.Empty<IKalendsEvent>()));
    public static readonly DependencyProperty ShowWeekendsProperty = DependencyProperty.Register(nameof(ShowWeekends), typeof(bool), typeof(KalendsView), new PropertyMetadata(true));
    public static readonly DependencyProperty FilterTextProperty = DependencyProperty.Register(nameof(FilterText), typeof(string), typeof(KalendsView), new PropertyMetadata(""));

    public CultureInfo Culture { get => (CultureInfo)GetValue(CultureProperty); set => SetValue(CultureProperty, value); }
    public DayOfWeek FirstDayOfWeek { get => (DayOfWeek)GetValue(FirstDayOfWeekProperty); set => SetValue(FirstDayOfWeekProperty, value); }
    public KalendsStrings Strings { get => (KalendsStrings)GetValue(StringsProperty); set => SetValue(StringsProperty, value); }
    public KalendsMetrics Metrics { get => (KalendsMetrics)GetValue(MetricsProperty); set => SetValue(MetricsProperty, value); }
    public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }
    public KalendsMode Mode { get => (KalendsMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public IEnumerable<IKalendsEvent> Events { get => (IEnumerable<IKalendsEvent>)GetValue(EventsProperty); set => SetValue(EventsProperty, value); }
    public bool ShowWeekends { get => (bool)GetValue(ShowWeekendsProperty); set => SetValue(ShowWeekendsProperty, value); }
    /// <summary>Shows only items whose title or subtitle contains this text.</summary>
    public string FilterText { get => (string)GetValue(FilterTextProperty); set => SetValue(FilterTextProperty, value); }
    /// <summary>
    /// Compared by Id elsewhere, so the selection survives the host swapping in new instances of
    /// the same items.
    /// </summary>
    public IKalendsEvent? SelectedEvent { get; private set; }

    public event EventHandler<KalendsEventRequestEventArgs>? EditRequested;
    public event EventHandler<KalendsEventRequestEventArgs>? DuplicateRequested;
    /// <summary>The tile menu offers deletion only while someone listens.</summary>
    public event EventHandler<KalendsEventRequestEventArgs>? DeleteRequested;
    public event EventHandler<KalendsSelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<KalendsTimeChangedEventArgs>? TimeChanged;
    public event EventHandler<KalendsNavigateEventArgs>? NavigateRequested;

    /// <summary>Rebuilds the current mode from the properties; resetScroll scrolls the time grid to the working morning.</summary>
    public void Refresh(bool resetScroll)
    {
        // The offset is read before _timeScroll is cleared; otherwise the old position would be
        // lost.
        var offset = _timeScroll?.VerticalOffset;
        _drag = null;
        _selecting = null;
        _timeScroll = null;
        HideHint();
        _selectionShown = null;
        // High contrast wins over the app theme. For example, a dark theme with high contrast on
        // picks "HighContrast".
        _themeKey = new AccessibilitySettings().HighContrast ? "HighContrast" : ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        Root.Background = B("Shell");
        HintBox.Background = B("Text");
        HintText.Foreground = B("Surface");
        // Any mode not listed, Week included, shows the seven days starting at FirstDayOfWeek,
        // minus weekends when ShowWeekends is false.
        Host.Content = Mode switch
        {
            KalendsMode.Day => TimeGrid([Date.Date]),
            KalendsMode.Month => MonthGrid(),
            KalendsMode.Year => YearGrid(),
            KalendsMode.Agenda => Agenda(),
            _ => TimeGrid(KalendsDate.DaysInRange(KalendsDate.StartOfWeek(Date, FirstDayOfWeek), 7, ShowWeekends)),
        };
        // Only TimeGrid sets _timeScroll, so Month, Year and Agenda skip the scroll step.
        if (_timeScroll is { } scroll)
        {
            // 7 × 48 = 336 px puts 07:00 at the top. Otherwise the earlier offset is restored. The
            // jump waits for Loaded because the new ScrollViewer cannot scroll before it is in the
            // tree.
            var target = resetScroll || offset is null ? 7 * HourHeight : offset.Value;
            scroll.Loaded += (_, _) => scroll.ChangeView(null, target, null, true);
        }
    }

    // ---------------------------------------------------------------- data

    private List<IKalendsEvent> Visible()
    {
        // The filter is trimmed, so whitespace alone matches everything, and matching ignores case
        // under the current culture.
        var filter = FilterText?.Trim() ?? "";
        return (Events ?? []).Where(item => filter.Length == 0
            || item.Title.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || (item.Subtitle?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToList();
    }

    /// <summary>
    /// Items touching [day, day+1). An all-day item whose End is not after Start is treated as
    /// lasting one day from Start. For example, Start = End = 5 March 00:00 still shows on 5 March.
    /// All-day items sort first, then everything by start.
    /// </summary>
    private static IEnumerable<IKalendsEvent> On(IEnumerable<IKalendsEvent> items, DateTime day) =>
        items.Where(item => KalendsDate.Intersects(item.Start, item.IsAllDay && item.End <= item.Start ? item.Start.AddDays(1) : item.End, day, day.AddDays(1)))
            .OrderByDescending(item => item.IsAllDay).ThenBy(item => item.Start);

    /// <summary>
    /// Formats a clock time with the host's Metrics.TimeFormat and Culture, for example the hour
    /// labels and drag hints.
    /// </summary>
    private string Time(DateTime value) => value.ToString(Metrics.TimeFormat, Culture);

    /// <summary>
    /// Text for an item's time span, used in tile subtitles, tooltips and agenda rows.
    /// </summary>
    private string Range(IKalendsEvent item) => item.IsAllDay ? Strings.AllDay : $"{Time(item.Start)} – {Time(item.End)}";

    /// <summary>
    /// For example, B("Text") in the "Dark" dictionary looks up "KalendsTextBrush". The cast throws
    /// if the key or the theme entry is missing.
    /// </summary>
    private Brush B(string name) => (Brush)((ResourceDictionary)_theme.ThemeDictionaries[_themeKey])["Kalends" + name + "Brush"];

    private static SolidColorBrush Fill(KalendsColor color)
    {
        // Unpacks the packed value one byte at a time, in the order alpha, red, green, blue from
        // the high byte down, as FromArgb expects.
        var argb = color.ToArgb();
        return new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
    }

    /// <summary>
    /// A text label with theme-coloured foreground that trims with an ellipsis instead of wrapping,
    /// unless the caller turns on wrapping.
    /// </summary>
    private TextBlock Label(string text, string brush = "Text", double size = 12, bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = B(brush), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// A flat date link used for headers, month numbers and year days. Clicking asks the host to go
    /// to that day in the given mode, and the view itself does not change Date.
    /// </summary>
    private Button DayButton(DateTime day, string text, KalendsMode mode, bool strong = false)
    {
        // Exact comparison, so callers must pass a day at midnight for today to be highlighted.
        var today = day == DateTime.Today;
        var button = new Button
        {
            Content = text, Padding = new Thickness(6, 2, 6, 2), MinWidth = 0, MinHeight = 0, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, FontWeight = strong || today ? FontWeights.SemiBold : FontWeights.Normal,
            Background = today ? B("Brand") : new SolidColorBrush(Colors.Transparent), Foreground = today ? B("OnBrand") : B("Text"),
        };
        if (today) ToolTipService.SetToolTip(button, Strings.Today);
        button.Click += (_, _) => NavigateRequested?.Invoke(this, new KalendsNavigateEventArgs(day, mode));
        return button;
    }

    // ---------------------------------------------------------------- tiles

    private EventTile Tile(IKalendsEvent item, bool compact)
    {
        // Selected tiles get a 2 px border and an automation status; the others get no border.
        var selected = SelectedEvent?.Id == item.Id;
        var text = new StackPanel { Spacing = 0 };
        text.Children.Add(new TextBlock { Text = item.Title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), TextTrimming = TextTrimming.CharacterEllipsis });
        // Compact tiles show the title only. Full tiles add the range and subtitle joined by " ·
        // ", leaving out a blank subtitle.
        if (!compact)
            text.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { Range(item), item.Subtitle }.Where(part => !string.IsNullOrWhiteSpace(part))), FontSize = 11, Foreground = new SolidColorBrush(Colors.White), TextTrimming = TextTrimming.CharacterEllipsis });
        var tile = new EventTile
        {
            Content = text, Background = Fill(item.Color), Padding = new Thickness(6, 2, 6, 2), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top,
            BorderBrush = B("Text"), BorderThickness = new Thickness(selected ? 2 : 0), MinHeight = 0, MinWidth = 0,
        };
        // The title, range and subtitle (blank when null) become format arguments 0, 1 and 2 of
        // the host's tooltip string.
        ToolTipService.SetToolTip(tile, string.Format(Culture, Strings.EventTooltip, item.Title, Range(item), item.Subtitle ?? ""));
        AutomationProperties.SetName(tile, item.Title);
        AutomationProperties.SetItemStatus(tile, selected ? Strings.Selected : "");
        tile.ContextFlyout = Menu(item);
        tile.Click += (_, _) => EditRequested?.Invoke(this, new KalendsEventRequestEventArgs(item));
        tile.KeyDown += (_, e) => Tile_KeyDown(item, e);
        // Pointer handling for drags is bound to this tile and item, so each handler knows which
        // tile it moves.
        tile.Press = e => Tile_Press(tile, item, e);
        tile.Move = e => Tile_Move(tile, item, e);
        tile.Release = e => Tile_Release(item, e);
        return tile;
    }

    /// <summary>
    /// The menu is built once per tile during a build. A DeleteRequested handler added later only
    /// shows up in the menu after the next Refresh.
    /// </summary>
    private MenuFlyout Menu(IKalendsEvent item)
    {
        var menu = new MenuFlyout();
        void Add(string text, Action<KalendsEventRequestEventArgs> raise)
        {
            var entry = new MenuFlyoutItem { Text = text };
            entry.Click += (_, _) => raise(new KalendsEventRequestEventArgs(item));
            menu.Items.Add(entry);
        }
        Add(Strings.OpenEvent, args => EditRequested?.Invoke(this, args));
        Add(Strings.DuplicateEvent, args => DuplicateRequested?.Invoke(this, args));
        if (DeleteRequested is not null && !item.IsReadOnly) Add(Strings.DeleteEvent, args => DeleteRequested?.Invoke(this, args));
        return menu;
    }

    /// <summary>
    /// Reselecting the same Id does nothing, so there is no duplicate event and no rebuild.
    /// Otherwise the rebuild redraws every tile with the new selection border.
    /// </summary>
    private void Select(IKalendsEvent item)
    {
        if (SelectedEvent?.Id == item.Id) return;
        SelectedEvent = item;
        SelectionChanged?.Invoke(this, new KalendsSelectionChangedEventArgs(item));
        Refresh(false);
    }

    /// <summary>
    /// Holds one drag: the pointer position at press in _dateSurface coordinates, and the proposed
    /// Start and End, which only reach the host on release.
    /// </summary>
    private sealed class DragState
    {
        public required IKalendsEvent Event;
        public required FrameworkElement Tile;
        public required Point Origin;
        /// <summary>"move", "top" and "bottom" in the time grid; "date" for whole-day moves.</summary>
        public required string Kind;
        /// <summary>
        /// Starts as the item's own times, so a drag that is released without moving changes
        /// nothing.
        /// </summary>
        public DateTime Start, End;
        /// <summary>
        /// Set once the pointer passes the 4 px threshold on an editable item. Release uses it to
        /// tell a drag from a click.
        /// </summary>
        public bool Moved;
    }

    /// <summary>
    /// For a 70 px tile, y ≤ 6 gives "top", y ≥ 64 gives "bottom", and anything between gives
    /// "move".
    /// </summary>
    private string EdgeOf(EventTile tile, PointerRoutedEventArgs e)
    {
        var y = e.GetCurrentPoint(tile).Position.Y;
        return y <= EdgeSize ? "top" : y >= tile.ActualHeight - EdgeSize ? "bottom" : "move";
    }

    private void Tile_Press(EventTile tile, IKalendsEvent item, PointerRoutedEventArgs e)
    {
        // Focus is set before the surface check, so tiles in views without a drag surface still
        // take keyboard focus.
        tile.Focus(FocusState.Pointer);
        if (_dateSurface is null) return;
        // Only timed items in Day or Week can be resized or moved by time. All-day items, and
        // every tile in Month, are dragged between dates.
        var timed = Mode is KalendsMode.Day or KalendsMode.Week && !item.IsAllDay;
        _drag = new DragState
        {
            Event = item, Tile = tile, Origin = e.GetCurrentPoint(_dateSurface).Position, Kind = timed ? EdgeOf(tile, e) : "date",
            Start = item.Start, End = item.End,
        };
        // Capture keeps move and release events coming to this tile after the pointer leaves it.
        tile.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void Tile_Move(EventTile tile, IKalendsEvent item, PointerRoutedEventArgs e)
    {
        // When no drag belongs to this tile, moving the pointer only sets the cursor to show
        // whether the spot resizes or moves. Read-only and all-day items keep the default cursor.
        if (_drag is not { } drag || !ReferenceEquals(drag.Tile, tile))
        {
            if (!item.IsReadOnly && Mode is KalendsMode.Day or KalendsMode.Week && !item.IsAllDay)
                tile.SetCursor(EdgeOf(tile, e) == "move" ? InputSystemCursorShape.SizeAll : InputSystemCursorShape.SizeNorthSouth);
            return;
        }
        var point = e.GetCurrentPoint(_dateSurface).Position;
        // Less than 4 px of combined horizontal and vertical travel is still treated as a click.
        // For example, 2 px right and 1 px down does nothing.
        if (!drag.Moved && Math.Abs(point.X - drag.Origin.X) + Math.Abs(point.Y - drag.Origin.Y) < 4) return;
        // Read-only items never set Moved, so releasing them still goes through the click and
        // selection path.
        if (item.IsReadOnly) return;
        drag.Moved = true;
        if (drag.Kind == "date")
        {
            // Whole-day moves shift Start by the day difference between the cell under the pointer
            // and the cell under the origin, and keep the duration. Off-grid points leave Start
            // unchanged.
            var target = _dateAt(point);
            var from = _dateAt(drag.Origin) ?? item.Start.Date;
            drag.Start = target is { } day ? item.Start + (day - from) : item.Start;
            drag.End = drag.Start + (item.End - item.Start);
            // Only the visual is shifted while dragging; the layout position stays until Refresh
            // rebuilds it.
            tile.RenderTransform = new TranslateTransform { X = point.X - drag.Origin.X, Y = point.Y - drag.Origin.Y };
            ShowHint(target is { } date ? Strings.FormatDragToDate(date.ToString("D", Culture), Culture) : Strings.DragToDate);
            return;
        }
        // Vertical travel becomes minutes. For example, 24 px is 24 / 48 × 60 = 30 minutes before
        // snapping. The clamp below keeps the step within 1 to 1440 even when SnapMinutes is out
        // of range.
        var minutes = KalendsDate.Snap((point.Y - drag.Origin.Y) / HourHeight * 60, Metrics.SnapMinutes);
        var snap = Math.Clamp(Metrics.SnapMinutes, 1, 1440);
        if (drag.Kind == "top")
        {
            // The start can come no closer than one snap step before the end. With a 15-minute
            // snap and an end of 10:00, the latest start is 09:45.
            drag.Start = item.Start.AddMinutes(minutes) is var start && start < item.End.AddMinutes(-snap) ? start : item.End.AddMinutes(-snap);
            drag.End = item.End;
        }
        else if (drag.Kind == "bottom")
        {
            drag.Start = item.Start;
            // Likewise, the end stays at least one snap step after the start, so resizing never
            // makes an empty or negative range.
            drag.End = item.End.AddMinutes(minutes) is var end && end > item.Start.AddMinutes(snap) ? end : item.Start.AddMinutes(snap);
        }
        else
        {
            // A body move combines the column change in whole days with the vertical minutes. The
            // visible range runs from the first shown day to midnight after the last.
            var days = (_dateAt(point) ?? item.Start.Date) - (_dateAt(drag.Origin) ?? item.Start.Date);
            (drag.Start, drag.End) = EventLayoutCalculator.Move(item, days + TimeSpan.FromMinutes(minutes), _days[0], _days[^1].AddDays(1));
        }
        // Top and body moves shift the tile down by the change in start time. Bottom resizes keep
        // the top fixed and only change the height.
        tile.RenderTransform = new TranslateTransform
        {
            X = drag.Kind == "move" ? point.X - drag.Origin.X : 0,
            Y = drag.Kind == "bottom" ? 0 : (drag.Start.TimeOfDay - item.Start.TimeOfDay).TotalMinutes / 60 * HourHeight,
        };
        // Resizes change the height directly, with a minimum of 12 px, so the tile shows its new
        // length during the drag.
        if (drag.Kind != "move") tile.Height = Math.Max(12, (drag.End - drag.Start).TotalMinutes / 60 * HourHeight - 2);
        ShowHint(Strings.FormatDragResize(Time(drag.Start), Time(drag.End), (drag.End - drag.Start).TotalMinutes, Culture));
    }

    private void Tile_Release(IKalendsEvent item, PointerRoutedEventArgs e)
    {
        if (_drag is not { } drag) return;
        // Capture is released and the hint hidden before anything else, so an event handler that
        // throws cannot leave the pointer captured.
        drag.Tile.ReleasePointerCapture(e.Pointer);
        _drag = null;
        HideHint();
        if (drag.Moved)
        {
            // The host is told only when the times really changed. Refresh always runs to clear
            // the drag transform and the resized height.
            if (drag.Start != item.Start || drag.End != item.End) TimeChanged?.Invoke(this, new KalendsTimeChangedEventArgs(item, drag.Start, drag.End));
            Refresh(false);
            return;
        }
        // Two clicks on one item within the system's double-click time open it.
        var now = DateTime.Now;
        // For example, clicks at t and t + 300 ms on the same Id open the item. A click at t + 600
        // ms starts a new pair instead.
        if (_lastClick is { } last && last.Event.Id == item.Id && now - last.At < TimeSpan.FromMilliseconds(500))
        {
            // Cleared so that a third quick click starts a new pair instead of opening the item
            // again.
            _lastClick = null;
            EditRequested?.Invoke(this, new KalendsEventRequestEventArgs(item));
            return;
        }
        _lastClick = (item, now);
        // A single click selects the item and rebuilds, which replaces this tile.
        Select(item);
    }

    /// <summary>Alt+Up/Down moves by the snap, Alt+Left/Right by a day, Alt+Shift+Up/Down resizes.</summary>
    private void Tile_KeyDown(IKalendsEvent item, KeyRoutedEventArgs e)
    {
        // Reads live key state because the modifiers are not part of the key event.
        // VirtualKey.Menu is the Alt key.
        bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
        if (item.IsReadOnly || !Down(VirtualKey.Menu)) return;
        var snap = Math.Clamp(Metrics.SnapMinutes, 1, 1440);
        var step = e.Key switch
        {
            VirtualKey.Up => TimeSpan.FromMinutes(-snap), VirtualKey.Down => TimeSpan.FromMinutes(snap),
            VirtualKey.Left => TimeSpan.FromDays(-1), VirtualKey.Right => TimeSpan.FromDays(1), _ => TimeSpan.Zero,
        };
        if (step == TimeSpan.Zero) return;
        e.Handled = true;
        // Shift resizes by moving only the end, and the step is skipped if the new end would not
        // be after the start.
        if (Down(VirtualKey.Shift) && e.Key is VirtualKey.Up or VirtualKey.Down)
        {
            var end = item.End + step;
            if (end > item.Start) TimeChanged?.Invoke(this, new KalendsTimeChangedEventArgs(item, item.Start, end));
            return;
        }
        // Month and Year leave _days empty, so the bounds fall back to one day inside the DateTime
        // range. The adjustment keeps the bounds within DateTime's limits.
        var first = _days.Count > 0 ? _days[0] : DateTime.MinValue.AddDays(1);
        // The proposed times go to the host only through TimeChanged; the tile itself is unchanged
        // until the host updates Events and calls Refresh.
        var (start, moved) = EventLayoutCalculator.Move(item, step, first, _days.Count > 0 ? _days[^1].AddDays(1) : DateTime.MaxValue.AddDays(-1));
        TimeChanged?.Invoke(this, new KalendsTimeChangedEventArgs(item, start, moved));
    }

    private void View_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is only handled while a drag or a selection is active, so otherwise it keeps
        // routing.
        if (e.Key != VirtualKey.Escape || (_drag is null && _selecting is null)) return;
        e.Handled = true;
        _drag = null;
        _selecting = null;
        // The rebuild throws away drag transforms and any half-drawn selection box before the
        // notice is shown.
        Refresh(false);
        ShowHint(Strings.DragCancelled);
        // Fire-and-forget; any failure of the delayed task goes unobserved.
        _ = HideHintLaterAsync(Strings.DragCancelled);
    }

    private void ShowHint(string text)
    {
        HintText.Text = text;
        HintBox.Visibility = Visibility.Visible;
    }

    private void HideHint() => HintBox.Visibility = Visibility.Collapsed;

    private async Task HideHintLaterAsync(string text)
    {
        await Task.Delay(1500);
        // The text check keeps a newer hint, shown during the 1.5 s wait, from being hidden by
        // this older timer.
        if (HintText.Text == text) HideHint();
    }

    // ---------------------------------------------------------------- day and week

    private sealed class SelectionState
    {
        /// <summary>
        /// The snapped time under the press. Selecting up or down extends the range from this
        /// point.
        /// </summary>
        public required DateTime Anchor;
        public required double OriginY;
        public required Canvas Column;
        public required Border Box;
        public DateTime Start, End;
    }

    /// <summary>
    /// Three rows: day headers, a band of all-day chips, and a scrolling 24-hour grid. The first
    /// two rows size to their content, and the grid takes the rest.
    /// </summary>
    private FrameworkElement TimeGrid(IReadOnlyList<DateTime> days)
    {
        _days = days;
        var items = Visible();
        var gutter = Metrics.TimeGutterWidth;
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid Columns()
        {
            var grid = new Grid();
            // One star column per day, so headers, chips and time columns line up when all three
            // share the same gutter.
            foreach (var _ in days) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }
        // Puts a fixed-width gutter, Metrics.TimeGutterWidth, before the day columns so every band
        // has the same left edge.
        Grid Band(UIElement gutterContent, Grid columns)
        {
            var band = new Grid();
            band.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gutter) });
            band.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            band.Children.Add(gutterContent);
            Grid.SetColumn(columns, 1);
            band.Children.Add(columns);
            return band;
        }

        var headers = Columns();
        var allDay = Columns();
        for (var i = 0; i < days.Count; i++)
        {
            var day = days[i];
            // A single day gets the long heading, for example "Tuesday, 5 March"; several days get
            // the short form, for example "Tue 5".
            var header = DayButton(day, day.ToString(days.Count == 1 ? "dddd, d MMMM" : "ddd d", Culture), KalendsMode.Day);
            header.Margin = new Thickness(4);
            Grid.SetColumn(header, i);
            headers.Children.Add(header);
            var chips = new StackPanel { Spacing = 2, Padding = new Thickness(2), MinHeight = 24, Background = B(day == DateTime.Today ? "Today" : "Surface"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 1, 1) };
            ToolTipService.SetToolTip(chips, Strings.AllDay);
            foreach (var item in On(items, day).Where(item => item.IsAllDay)) chips.Children.Add(Tile(item, compact: true));
            Grid.SetColumn(chips, i);
            allDay.Children.Add(chips);
        }
        var headerBand = Band(new Border(), headers);
        var allDayLabel = Label(Strings.AllDayLabel, "Muted", 10);
        allDayLabel.TextWrapping = TextWrapping.Wrap;
        allDayLabel.Margin = new Thickness(4, 2, 4, 2);
        var allDayBand = Band(allDayLabel, allDay);
        Grid.SetRow(allDayBand, 1);

        var hours = new Canvas { Height = 24 * HourHeight };
        // Labels for 01:00 to 23:00 sit 8 px above their line so each one is roughly centred on
        // it. Midnight gets no label.
        for (var hour = 1; hour < 24; hour++)
        {
            var label = Label(Time(DateTime.Today.AddHours(hour)), "Muted", 11);
            Canvas.SetLeft(label, 6);
            Canvas.SetTop(label, hour * HourHeight - 8);
            hours.Children.Add(label);
        }
        var columns = Columns();
        columns.Height = 24 * HourHeight;
        for (var i = 0; i < days.Count; i++)
        {
            var column = DayColumn(days[i], On(items, days[i]).Where(item => !item.IsAllDay).ToList());
            Grid.SetColumn(column, i);
            columns.Children.Add(column);
        }
        // Drag points and _dateAt both use the columns grid's coordinates, which the hour gutter
        // does not include.
        _dateSurface = columns;
        // Each column takes an equal share. With 700 px and seven days, X = 250 gives index 2.
        // Points past the right edge clamp to the last day, and negative X gives null.
        _dateAt = point => point.X < 0 || columns.ActualWidth <= 0 ? null
            : days[Math.Clamp((int)(point.X / (columns.ActualWidth / days.Count)), 0, days.Count - 1)];
        _timeScroll = new ScrollViewer { Content = Band(hours, columns), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(_timeScroll, 2);
        layout.Children.Add(headerBand);
        layout.Children.Add(allDayBand);
        layout.Children.Add(_timeScroll);
        return layout;
    }

    private Canvas DayColumn(DateTime day, List<IKalendsEvent> timed)
    {
        // Weekend shading follows Saturday and Sunday regardless of FirstDayOfWeek. Today's
        // shading takes precedence over it.
        var weekend = day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        var column = new Canvas { Background = B(day == DateTime.Today ? "Today" : weekend ? "Weekend" : "Surface") };
        var lines = new List<Rectangle>();
        // 47 lines, one every 30 minutes. Even indices mark full hours with the stronger "Line"
        // brush.
        for (var half = 1; half < 48; half++)
        {
            var line = new Rectangle { Height = 1, Fill = B(half % 2 == 0 ? "Line" : "SubtleLine"), IsHitTestVisible = false };
            Canvas.SetTop(line, half * HourHeight / 2);
            lines.Add(line);
            column.Children.Add(line);
        }
        var border = new Rectangle { Width = 1, Height = 24 * HourHeight, Fill = B("Line"), IsHitTestVisible = false };
        column.Children.Add(border);
        // The now marker sits at minutes since midnight. For example, 14:30 is 870 / 60 × 48 = 696
        // px.
        if (day == DateTime.Today)
        {
            var now = new Rectangle { Height = 2, Fill = B("Now"), IsHitTestVisible = false };
            Canvas.SetTop(now, (DateTime.Now - day).TotalMinutes / 60 * HourHeight);
            lines.Add(now);
            column.Children.Add(now);
        }
        var tiles = new List<(EventTile Tile, EventLane Lane)>();
        // Lanes decide the horizontal share. The top and height come from the part of the item
        // that falls within this day.
        foreach (var lane in EventLayoutCalculator.Layout(timed))
        {
            // Items crossing midnight are clipped to the day, so an item from 22:00 to 02:00 shows
            // as 22:00–24:00 here and 00:00–02:00 in the next column.
            var start = lane.Event.Start < day ? day : lane.Event.Start;
            var end = lane.Event.End > day.AddDays(1) ? day.AddDays(1) : lane.Event.End;
            var tile = Tile(lane.Event, compact: (end - start).TotalMinutes < 45);
            // 2 px less than the span leaves a gap between stacked tiles, with a minimum of 18 px.
            // For example, 90 minutes gives 70 px.
            tile.Height = Math.Max(18, (end - start).TotalMinutes / 60 * HourHeight - 2);
            Canvas.SetTop(tile, (start - day).TotalMinutes / 60 * HourHeight + 1);
            tiles.Add((tile, lane));
            column.Children.Add(tile);
        }
        // Canvas children do not stretch, so widths and lefts are recomputed whenever the column
        // is resized. For example, width 206 and two lanes give lane 1 a width of 98 px and a left
        // of 102 px.
        column.SizeChanged += (_, e) =>
        {
            var width = e.NewSize.Width;
            foreach (var line in lines) line.Width = width;
            Canvas.SetLeft(border, width - 1);
            foreach (var (tile, lane) in tiles)
            {
                tile.Width = Math.Max(8, (width - 6) / lane.LaneCount - 2);
                Canvas.SetLeft(tile, 2 + lane.Lane * (width - 6) / lane.LaneCount);
            }
        };
        column.PointerPressed += (_, e) => Column_PointerPressed(column, day, e);
        column.PointerMoved += (_, e) => Column_PointerMoved(column, e);
        column.PointerReleased += (_, e) => Column_PointerReleased(column, e);
        return column;
    }

    private void Column_PointerPressed(Canvas column, DateTime day, PointerRoutedEventArgs e)
    {
        // Only the left button starts a selection, which leaves the right button free for menus.
        if (!e.GetCurrentPoint(column).Properties.IsLeftButtonPressed) return;
        // Removing the previous leftover box and Create button first means at most one is shown at
        // a time, even if it was in another column.
        if (_selectionShown is { } shown)
            foreach (var part in shown.Parts) shown.Column.Children.Remove(part);
        _selectionShown = null;
        var y = e.GetCurrentPoint(column).Position.Y;
        // The anchor is snapped from the press position and counted from this column's midnight.
        var anchor = day.AddMinutes(TimeSelection.SnapMinute(y, HourHeight, Metrics.SnapMinutes, true));
        var box = new Border { Background = B("Selection"), BorderBrush = B("Brand"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Width = Math.Max(8, column.ActualWidth - 6), IsHitTestVisible = false };
        Canvas.SetLeft(box, 2);
        column.Children.Add(box);
        _selecting = new SelectionState { Anchor = anchor, OriginY = y, Column = column, Box = box };
        // Called once right away so the box has a size and position before the first move.
        UpdateSelection(y);
        column.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void Column_PointerMoved(Canvas column, PointerRoutedEventArgs e)
    {
        if (_selecting is { } selecting && ReferenceEquals(selecting.Column, column)) UpdateSelection(e.GetCurrentPoint(column).Position.Y);
    }

    private void UpdateSelection(double y)
    {
        if (_selecting is not { } selecting) return;
        (selecting.Start, selecting.End) = TimeSelection.Range(selecting.Anchor, selecting.OriginY, y, HourHeight, Metrics.SnapMinutes);
        Canvas.SetTop(selecting.Box, (selecting.Start - selecting.Anchor.Date).TotalMinutes / 60 * HourHeight);
        selecting.Box.Height = (selecting.End - selecting.Start).TotalMinutes / 60 * HourHeight;
    }

    /// <summary>A finished selection offers "+ Create", which asks the host to open a new item for that time.</summary>
    private void Column_PointerReleased(Canvas column, PointerRoutedEventArgs e)
    {
        // Only the column that started the selection ends it.
        if (_selecting is not { } selecting || !ReferenceEquals(selecting.Column, column)) return;
        column.ReleasePointerCapture(e.Pointer);
        _selecting = null;
        // The draft is always timed, never all-day.
        var draft = new KalendsEventDraft(selecting.Start, selecting.End, false);
        var create = new Button { Content = Strings.CreateEvent, Background = B("Brand"), Foreground = B("OnBrand"), FontSize = 12, Padding = new Thickness(8, 2, 8, 2) };
        // Clicking Create removes the box and button, then hands the host an untitled new item
        // with the selected times to open.
        create.Click += (_, _) =>
        {
            column.Children.Remove(create);
            column.Children.Remove(selecting.Box);
            EditRequested?.Invoke(this, new KalendsEventRequestEventArgs(new KalendsEvent { Title = "", Start = draft.Start, End = draft.End, IsAllDay = draft.IsAllDay }));
        };
        Canvas.SetLeft(create, 4);
        Canvas.SetTop(create, Canvas.GetTop(selecting.Box) + selecting.Box.Height + 2);
        column.Children.Add(create);
        // Recorded so the next press can remove these parts; any Refresh also throws them away.
        _selectionShown = (column, [selecting.Box, create]);
        // Focus moves to Create so the keyboard can confirm the new selection straight away.
        create.Focus(FocusState.Programmatic);
    }

    // ---------------------------------------------------------------- month

    private FrameworkElement MonthGrid()
    {
        // Month has no visible-day bounds, so keyboard moves fall back to near the DateTime
        // limits.
        _days = [];
        var items = Visible();
        var weekDays = KalendsDate.VisibleWeekDays(FirstDayOfWeek, ShowWeekends);
        var first = KalendsDate.MonthGridStart(Date, FirstDayOfWeek);
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Six week rows after the header row, enough for any month; 42 cells in all.
        for (var row = 0; row < 6; row++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (var col = 0; col < weekDays.Count; col++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var name = Label(Culture.DateTimeFormat.GetAbbreviatedDayName(weekDays[col]), "Muted", 12, bold: true);
            name.Margin = new Thickness(8, 4, 8, 4);
            Grid.SetColumn(name, col);
            grid.Children.Add(name);
        }
        var cells = new List<(DateTime Day, int Row, int Column)>();
        for (var i = 0; i < 42; i++)
        {
            var day = first.AddDays(i);
            // Days of hidden weekdays get no cell, so their items do not show in this grid.
            var col = weekDays.ToList().IndexOf(day.DayOfWeek);
            if (col < 0) continue;
            // Row = 1 + i / 7. For example, i = 8 lands in the second week row, because row 0
            // holds the day names.
            cells.Add((day, 1 + i / 7, col));
        }
        foreach (var (day, row, col) in cells)
        {
            var weekend = day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
            var cell = new StackPanel { Spacing = 2, Padding = new Thickness(2) };
            var number = DayButton(day, day.Day.ToString(Culture), KalendsMode.Day);
            // Days from the neighbouring months are muted, except today, which keeps its brand
            // colours.
            if (day.Month != Date.Month && day != DateTime.Today) number.Foreground = B("Muted");
            cell.Children.Add(number);
            var onDay = On(items, day).ToList();
            foreach (var item in onDay.Take(3))
            {
                var tile = Tile(item, compact: true);
                // Month tiles are compact, so timed items put the start time before the title in
                // the first text line instead, for example "09:00 Standup".
                if (!item.IsAllDay && tile.Content is StackPanel { Children: [TextBlock title, ..] }) title.Text = $"{Time(item.Start)} {item.Title}";
                cell.Children.Add(tile);
            }
            // Only three items fit in a cell. The rest become a "more" link that opens that day,
            // for example "+2" for five items.
            if (onDay.Count > 3)
            {
                var more = new HyperlinkButton { Content = Strings.FormatMore(onDay.Count - 3, Culture), Padding = new Thickness(4, 0, 4, 0), Foreground = B("Brand") };
                more.Click += (_, _) => NavigateRequested?.Invoke(this, new KalendsNavigateEventArgs(day, KalendsMode.Day));
                cell.Children.Add(more);
            }
            var frame = new Border
            {
                Child = cell, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 1, 0),
                Background = B(day == DateTime.Today ? "Today" : weekend ? "Weekend" : "Surface"),
            };
            Grid.SetRow(frame, row);
            Grid.SetColumn(frame, col);
            grid.Children.Add(frame);
        }
        _dateSurface = grid;
        _dateAt = point =>
        {
            // Returns null before layout has run, when the width is still zero.
            if (grid.RowDefinitions.Count < 7 || grid.ActualWidth <= 0) return null;
            var top = grid.RowDefinitions[0].ActualHeight;
            // The row is counted below the header row. The six week rows share the remaining
            // height equally.
            var row = (int)((point.Y - top) / ((grid.ActualHeight - top) / 6));
            var col = (int)(point.X / (grid.ActualWidth / weekDays.Count));
            var match = cells.FirstOrDefault(cell => cell.Row == row + 1 && cell.Column == col);
            // A lookup that finds no cell returns the default tuple, whose Day is default; this
            // covers hidden weekday columns and positions below the last row.
            return point.Y < top || match.Day == default ? null : match.Day;
        };
        return grid;
    }

    // ---------------------------------------------------------------- year

    private FrameworkElement YearGrid()
    {
        _days = [];
        // Year has no drag surface, so tile presses there only take focus.
        _dateSurface = null;
        // Marks every date an item touches. An item from 3 March 10:00 to 5 March 02:00 spans 2
        // days 16 h from midnight, which rounds up to 3 days: 3, 4 and 5 March. A zero-length item
        // still marks its start date.
        var busy = Visible().SelectMany(item => Enumerable.Range(0, Math.Max(1, (int)Math.Ceiling((item.End - item.Start.Date).TotalDays)))
            .Select(offset => item.Start.Date.AddDays(offset))).ToHashSet();
        var weekDays = KalendsDate.VisibleWeekDays(FirstDayOfWeek, ShowWeekends);
        var months = new Grid { Padding = new Thickness(8), ColumnSpacing = 16, RowSpacing = 16 };
        // Months laid out four across and three down, filled row by row.
        for (var i = 0; i < 4; i++) months.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) months.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var month = 1; month <= 12; month++)
        {
            var firstOfMonth = new DateTime(Date.Year, month, 1);
            var panel = new StackPanel { Spacing = 2, Padding = new Thickness(8), Background = B("Surface"), CornerRadius = new CornerRadius(6) };
            var title = DayButton(firstOfMonth, Culture.TextInfo.ToTitleCase(Culture.DateTimeFormat.GetMonthName(month)), KalendsMode.Month, strong: true);
            panel.Children.Add(title);
            var days = new Grid();
            foreach (var _ in weekDays) days.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            days.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var col = 0; col < weekDays.Count; col++)
            {
                var name = Label(Culture.DateTimeFormat.GetShortestDayName(weekDays[col]), "Muted", 10);
                Grid.SetColumn(name, col);
                days.Children.Add(name);
            }
            // Each mini-month uses the same six-week walk as MonthGrid but keeps only days of that
            // month.
            var start = KalendsDate.MonthGridStart(firstOfMonth, FirstDayOfWeek);
            for (var i = 0; i < 42; i++)
            {
                var day = start.AddDays(i);
                var col = weekDays.ToList().IndexOf(day.DayOfWeek);
                if (day.Month != month || col < 0) continue;
                while (days.RowDefinitions.Count <= 1 + i / 7) days.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Busy days are bold and brand-coloured, except today, which keeps today's
                // colours.
                var button = DayButton(day, day.Day.ToString(Culture), KalendsMode.Day, strong: busy.Contains(day));
                button.FontSize = 11;
                if (busy.Contains(day) && day != DateTime.Today) button.Foreground = B("Brand");
                Grid.SetRow(button, 1 + i / 7);
                Grid.SetColumn(button, col);
                days.Children.Add(button);
            }
            panel.Children.Add(days);
            // For example, month 6 lands in row (6 - 1) / 4 = 1 and column (6 - 1) % 4 = 1.
            Grid.SetRow(panel, (month - 1) / 4);
            Grid.SetColumn(panel, (month - 1) % 4);
            months.Children.Add(panel);
        }
        return new ScrollViewer { Content = months };
    }

    // ---------------------------------------------------------------- agenda

    private FrameworkElement Agenda()
    {
        _dateSurface = null;
        var first = Date.Date;
        // Lists Metrics.AgendaDays days from Date, at least one, always including weekends
        // regardless of ShowWeekends.
        _days = KalendsDate.DaysInRange(first, Math.Max(1, Metrics.AgendaDays), true);
        var items = Visible();
        var list = new StackPanel { Spacing = 4, Padding = new Thickness(12) };
        foreach (var day in _days)
        {
            var onDay = On(items, day).ToList();
            // Days with no visible items get no heading.
            if (onDay.Count == 0) continue;
            var heading = day.ToString("dddd, d MMMM", Culture);
            var header = DayButton(day, day == DateTime.Today ? $"{Strings.Today} · {heading}" : heading, KalendsMode.Day, strong: true);
            header.Margin = new Thickness(0, 8, 0, 0);
            list.Children.Add(header);
            foreach (var item in onDay)
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new Rectangle { Fill = Fill(item.Color), RadiusX = 2, RadiusY = 2 });
                var when = Label(Range(item), "Muted");
                Grid.SetColumn(when, 1);
                row.Children.Add(when);
                var text = new StackPanel();
                text.Children.Add(Label(item.Title, bold: true));
                if (!string.IsNullOrWhiteSpace(item.Subtitle)) text.Children.Add(Label(item.Subtitle, "Muted"));
                Grid.SetColumn(text, 2);
                row.Children.Add(text);
                // Agenda rows are plain buttons rather than tiles, so they cannot be dragged. A
                // click opens the item, and the context menu matches the tiles' menu.
                var button = new Button
                {
                    Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = B("Surface"), BorderBrush = B("SubtleLine"), Padding = new Thickness(8, 6, 8, 6), ContextFlyout = Menu(item),
                };
                ToolTipService.SetToolTip(button, string.Format(Culture, Strings.EventTooltip, item.Title, Range(item), item.Subtitle ?? ""));
                AutomationProperties.SetName(button, item.Title);
                button.Click += (_, _) => EditRequested?.Invoke(this, new KalendsEventRequestEventArgs(item));
                list.Children.Add(button);
            }
        }
        // An empty list, whether there are no items or nothing matches the filter, shows the empty
        // state instead of a blank scroll area.
        if (list.Children.Count > 0) return new ScrollViewer { Content = list };
        var empty = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The title depends on whether a filter is active. An empty list with a filter shows the
        // search title.
        empty.Children.Add(Label(string.IsNullOrWhiteSpace(FilterText) ? Strings.EmptyTitle : Strings.EmptySearchTitle, size: 18, bold: true));
        empty.Children.Add(Label(Strings.EmptySubtitle, "Muted", 13));
        var create = new Button { Content = Strings.CreateEvent, Background = B("Brand"), Foreground = B("OnBrand"), HorizontalAlignment = HorizontalAlignment.Center };
        // Offers a new untitled item from 09:00 to 10:00 on the first agenda day.
        create.Click += (_, _) => EditRequested?.Invoke(this, new KalendsEventRequestEventArgs(new KalendsEvent { Title = "", Start = first.AddHours(9), End = first.AddHours(10) }));
        empty.Children.Add(create);
        return empty;
    }
}
