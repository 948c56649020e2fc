/*
 * Turns vertical pointer positions in a day column into snapped minutes and a start–end time
 * range.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Kalends;

internal static class TimeSelection
{
    internal static int SnapMinute(double y, double hourHeight, int snapMinutes, bool isAnchor)
    {
        int interval = Math.Clamp(snapMinutes, 1, 1440);
        // For example, 100 px at 60 px per hour is 100 minutes, which snaps to 105. An anchor is
        // capped one interval before midnight.
        return (int)Math.Clamp(KalendsDate.Snap(y / Math.Max(1, hourHeight) * 60, interval), 0, isAnchor ? 1440 - interval : 1440);
    }

    internal static (DateTime Start, DateTime End) Range(DateTime anchor, double originY, double currentY, double hourHeight, int snapMinutes)
    {
        int interval = Math.Clamp(snapMinutes, 1, 1440);
        var current = anchor.Date.AddMinutes(SnapMinute(currentY, hourHeight, interval, false));
        var start = anchor < current ? anchor : current;
        var end = anchor > current ? anchor : current;
        // A zero-length drag becomes one interval long. It extends upward when the pointer moves
        // up, unless the start is already at midnight.
        if (start == end)
        {
            if (currentY < originY && start > anchor.Date) start = start.AddMinutes(-interval);
            else end = end.AddMinutes(interval);
        }
        return (start, end);
    }
}
