/*
 * Holds the calendar view's user-visible text as init-only properties, with a shared default
 * instance. Three format helpers fill placeholder templates using the given culture or, when none
 * is passed, the current culture. A template overridden in an initializer must keep the
 * placeholders its helper supplies.
 */
using System;
using System.Globalization;

namespace Kalends;

public sealed class KalendsStrings
{
    /// <summary>
    /// Shared English text; a customised set needs a new instance built with an object initializer.
    /// </summary>
    public static KalendsStrings Default { get; } = new KalendsStrings();

    public string FormatMore(int extra, IFormatProvider culture = null) => string.Format(culture ?? CultureInfo.CurrentCulture, MoreEvents, extra);
    public string FormatDragToDate(string date, IFormatProvider culture = null) => string.Format(culture ?? CultureInfo.CurrentCulture, DragToDateHint, date);
    /// <summary>
    /// Example: "09:00", "10:30" and 90 give "09:00 — 10:30 · 90 min · Esc to cancel".
    /// </summary>
    public string FormatDragResize(string start, string end, double minutes, IFormatProvider culture = null) => string.Format(culture ?? CultureInfo.CurrentCulture, DragResizeHint, start, end, minutes);
    public string AllDay { get; init; } = "All day";
    /// <summary>
    /// The newline splits the label over two lines.
    /// </summary>
    public string AllDayLabel { get; init; } = "ALL\nDAY";
    public string OpenEvent { get; init; } = "Open event";
    public string Selected { get; init; } = "Selected";
    public string DuplicateEvent { get; init; } = "Duplicate";
    public string DeleteEvent { get; init; } = "Delete";
    public string Today { get; init; } = "Today";
    public string MoreEvents { get; init; } = "More {0}";
    public string EmptyTitle { get; init; } = "Free time ahead";
    public string EmptySearchTitle { get; init; } = "Nothing found";
    public string EmptySubtitle { get; init; } = "Change the search or create an event.";
    public string CreateEvent { get; init; } = "+ Create event";
    public string DragCancelled { get; init; } = "Move cancelled";
    public string DragToDate { get; init; } = "Drop the event on a calendar date";
    public string DragToDateHint { get; init; } = "Move to {0} · Esc to cancel";
    public string DragResizeHint { get; init; } = "{0} — {1} · {2} min · Esc to cancel";
    /// <summary>
    /// No helper here fills its three placeholders.
    /// </summary>
    public string EventTooltip { get; init; } = "{0}\n{1}\n{2}\nDrag the event or its top / bottom edge.\nAlt+arrows move · Alt+Shift+Up/Down resizes";
}
