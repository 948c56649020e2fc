/*
 * Calendar date helpers for finding week starts, snapping minutes, testing overlaps, and building
 * the day lists a view shows.
 */
using System;
using System.Collections.Generic;

namespace Kalends;
public static class KalendsDate
{
    public static DateTime StartOfWeek(DateTime date, DayOfWeek firstDayOfWeek)
    {
        // Counts the days back to the week start. A Wednesday with Monday first gives (3 - 1 + 7)
        // % 7 = 2, and the +7 keeps the result non-negative.
        int offset = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return date.Date.AddDays(-offset);
    }
    public static DateTime MonthGridStart(DateTime date, DayOfWeek firstDayOfWeek) => StartOfWeek(new(date.Year, date.Month, 1), firstDayOfWeek);
    /// <summary>
    /// Rounds to the nearest multiple, with halves going away from zero. With a step of 15, 22.5
    /// gives 1.5, which rounds to 2, so the result is 30.
    /// </summary>
    public static double Snap(double minutes, int snapMinutes = 15) => Math.Round(minutes / snapMinutes, MidpointRounding.AwayFromZero) * snapMinutes;
    /// <summary>
    /// The ranges are half-open, so an event ending exactly at rangeStart does not intersect.
    /// </summary>
    public static bool Intersects(DateTime start, DateTime end, DateTime rangeStart, DateTime rangeEnd) => start < rangeEnd && end > rangeStart;
    public static bool Intersects(IKalendsEvent item, DateTime rangeStart, DateTime rangeEnd) => Intersects(item.Start, item.End, rangeStart, rangeEnd);
    public static IReadOnlyList<DateTime> DaysInRange(DateTime first, int count, bool showWeekends)
    {
        var days = new List<DateTime>(count);
        for (int i = 0; i < count; i++)
        {
            var day = first.AddDays(i);
            // Weekend days are skipped when hidden, so the list can be shorter than count.
            if (showWeekends || (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)) days.Add(day);
        }
        return days;
    }
    public static IReadOnlyList<DayOfWeek> VisibleWeekDays(DayOfWeek firstDayOfWeek, bool showWeekends)
    {
        var days = new List<DayOfWeek>(7);
        for (int i = 0; i < 7; i++)
        {
            var day = (DayOfWeek)(((int)firstDayOfWeek + i) % 7);
            if (showWeekends || (day != DayOfWeek.Saturday && day != DayOfWeek.Sunday)) days.Add(day);
        }
        return days;
    }
}
