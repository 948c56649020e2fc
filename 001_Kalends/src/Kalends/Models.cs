/*
 * Plain data types for calendars, events, colors, event arguments, lane results and layout
 * settings. KalendsEvent is the mutable event type. KalendsMetrics holds the defaults for gutter
 * width, snap step, agenda length and time format.
 */
using System;

namespace Kalends;
public sealed class KalendsCalendar : IKalendsCalendar
{
    /// <summary>
    /// Each instance gets a fresh hyphenated GUID unless an Id is set at initialization.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "Calendar";
    public KalendsColor Color { get; set; } = KalendsColor.FromRgb(52, 121, 103);
    public bool IsVisible { get; set; } = true;
}
public readonly record struct KalendsColor(byte R, byte G, byte B, byte A = 255)
{
    public static KalendsColor FromRgb(byte r, byte g, byte b) => new(r, g, b);
    /// <summary>
    /// Packs alpha into the top byte. For example, (52, 121, 103) with the default alpha of 255
    /// gives 0xFF347967.
    /// </summary>
    public uint ToArgb() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;
}
public sealed class KalendsEvent : IKalendsEvent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Title { get; set; } = "New event";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDay { get; set; }
    public KalendsColor Color { get; set; } = KalendsColor.FromRgb(52, 121, 103);
    public bool IsReadOnly { get; set; }
    public string? Subtitle { get; set; }
    /// <summary>
    /// Copies every property, including Id, so the copy keeps the original's identity.
    /// </summary>
    public KalendsEvent Copy() => new() { Id = Id, Title = Title, Start = Start, End = End, IsAllDay = IsAllDay, Color = Color, IsReadOnly = IsReadOnly, Subtitle = Subtitle };
}

public readonly record struct KalendsEventDraft(DateTime Start, DateTime End, bool IsAllDay);
public sealed class KalendsEventRequestEventArgs(IKalendsEvent item) : EventArgs { public IKalendsEvent Event { get; } = item; }
public sealed class KalendsSelectionChangedEventArgs(IKalendsEvent item) : EventArgs { public IKalendsEvent Event { get; } = item; }
public sealed class KalendsTimeChangedEventArgs(IKalendsEvent item, DateTime start, DateTime end) : EventArgs { public IKalendsEvent Event { get; } = item; public DateTime Start { get; } = start; public DateTime End { get; } = end; }
public sealed class KalendsNavigateEventArgs(DateTime date, KalendsMode mode) : EventArgs { public DateTime Date { get; } = date; public KalendsMode Mode { get; } = mode; }
/// <summary>
/// Lane is the column index within an overlap cluster, and LaneCount is that cluster's number of
/// lanes, as set by EventLayoutCalculator.Layout.
/// </summary>
public readonly record struct EventLane(IKalendsEvent Event, int Lane, int LaneCount);
public sealed class KalendsMetrics
{
    public double TimeGutterWidth { get; init; } = 58;
    public int SnapMinutes { get; init; } = 15;
    public int AgendaDays { get; init; } = 30;
    public string TimeFormat { get; init; } = "HH:mm";
    /// <summary>
    /// A single shared instance; its properties are init-only, so it cannot be changed after
    /// creation.
    /// </summary>
    public static KalendsMetrics Default { get; } = new();
}
