/*
 * Assigns overlapping events to side-by-side lanes and clamps moved events into a visible range.
 * Layout sorts the events and splits them into clusters whose members overlap, directly or through
 * a chain. Each event in a cluster gets a lane index and the cluster's shared lane count. Move
 * shifts an event by a delta while keeping its duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kalends;
public static class EventLayoutCalculator
{
    public static IReadOnlyList<EventLane> Layout(IEnumerable<IKalendsEvent> source)
    {
        var result = new List<EventLane>();
        var group = new List<IKalendsEvent>();
        void Flush()
        {
            var ends = new List<DateTime>();
            var lanes = new List<(IKalendsEvent Event, int Lane)>();
            foreach (var item in group)
            {
                // Reuses the first lane whose last event ends at or before this start. For
                // example, A 9:00–10:00, B 9:30–11:00 and C 10:00–10:30 get lanes 0, 1 and 0, with
                // a lane count of 2.
                var lane = ends.FindIndex(end => end <= item.Start);
                if (lane < 0) { lane = ends.Count; ends.Add(item.End); }
                else ends[lane] = item.End;
                lanes.Add((item, lane));
            }
            result.AddRange(lanes.Select(x => new EventLane(x.Event, x.Lane, ends.Count)));
            group.Clear();
        }
        DateTime groupEnd = DateTime.MinValue;
        // Earlier starts come first, and longer events come first on ties. A start at or after the
        // cluster's latest end closes the cluster and opens a new one.
        foreach (var item in source.OrderBy(e => e.Start).ThenByDescending(e => e.End))
        {
            if (group.Count > 0 && item.Start >= groupEnd) Flush();
            if (group.Count == 0) groupEnd = item.End;
            group.Add(item);
            if (item.End > groupEnd) groupEnd = item.End;
        }
        Flush();
        return result;
    }
    public static (DateTime Start, DateTime End) Move(IKalendsEvent item, TimeSpan delta, DateTime first, DateTime endExclusive)
    {
        var start = item.Start + delta;
        // A start at or past endExclusive is pinned 15 minutes before it. The end keeps the
        // event's duration, so it can still pass endExclusive.
        var clamped = start < first ? first : start >= endExclusive ? endExclusive.AddMinutes(-15) : start;
        return (clamped, clamped + (item.End - item.Start));
    }
}
