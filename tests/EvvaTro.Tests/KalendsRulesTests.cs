/*
 * Tests for calendar rules that need no storage: lane layout of overlapping events, moving an
 * event within the visible range, week start and weekend filtering, and turning a drag into a time
 * range. Each event is built by At on one fixed day, so only hours matter.
 */
using Kalends;
using Xunit;

namespace EvvaTro.Tests;

public class KalendsRulesTests
{
    /// <summary>
    /// The day is fixed so overlaps depend only on the given start and end hours.
    /// </summary>
    private static KalendsEvent At(int startHour, int endHour, string title = "") =>
        new() { Title = title, Start = new DateTime(2026, 12, 14, startHour, 0, 0), End = new DateTime(2026, 12, 14, endHour, 0, 0) };

    [Fact]
    public void LayoutSharesLanesOnlyWithinAnOverlapGroup()
    {
        var a = At(9, 11, "a");
        var b = At(10, 12, "b");
        var c = At(10, 11, "c");
        var afterwards = At(12, 13, "d");

        // The events are passed shuffled to show that Layout orders them itself. a (9–11) takes
        // lane 0, b (10–12) lane 1, and c (10–11) overlaps both and takes lane 2. All three share
        // a count of 3.
        var lanes = EventLayoutCalculator.Layout([c, afterwards, b, a]).ToDictionary(l => l.Event.Title);

        Assert.Equal((0, 3), (lanes["a"].Lane, lanes["a"].LaneCount));
        Assert.Equal((1, 3), (lanes["b"].Lane, lanes["b"].LaneCount));
        Assert.Equal((2, 3), (lanes["c"].Lane, lanes["c"].LaneCount));
        // Back to back with b: a group of its own, full width.
        Assert.Equal((0, 1), (lanes["d"].Lane, lanes["d"].LaneCount));
        // An empty list lays out to nothing.
        Assert.Empty(EventLayoutCalculator.Layout([]));
    }

    [Fact]
    public void MoveClampsTheStartToTheVisibleRangeAndKeepsTheDuration()
    {
        var first = new DateTime(2026, 12, 14);
        var end = first.AddDays(7);
        var item = At(9, 11);

        // The range is one week. Moving back 3 days would start before the range, so the start is
        // clamped to its first moment and the two-hour length is kept.
        Assert.Equal((first, first.AddHours(2)), EventLayoutCalculator.Move(item, TimeSpan.FromDays(-3), first, end));
        // Moving 10 days ahead clamps the start to 15 minutes before the range end. The end is
        // still start plus two hours, 105 minutes past the range.
        Assert.Equal((end.AddMinutes(-15), end.AddMinutes(105)), EventLayoutCalculator.Move(item, TimeSpan.FromDays(10), first, end));
        // A move that stays inside the range is applied unchanged.
        Assert.Equal((item.Start.AddMinutes(15), item.End.AddMinutes(15)), EventLayoutCalculator.Move(item, TimeSpan.FromMinutes(15), first, end));
    }

    [Fact]
    public void WeeksStartOnTheChosenDayAndHiddenWeekendsShrinkTheRange()
    {
        var sunday = new DateTime(2026, 12, 13, 18, 30, 0);
        // From a Sunday evening, a Monday-based week starts on the previous Monday. A Sunday-based
        // week starts that same Sunday. Both results are at midnight.
        Assert.Equal(new DateTime(2026, 12, 7), KalendsDate.StartOfWeek(sunday, DayOfWeek.Monday));
        Assert.Equal(new DateTime(2026, 12, 13), KalendsDate.StartOfWeek(sunday, DayOfWeek.Sunday));

        // Seven days from a Monday with weekends hidden leaves five days.
        var workDays = KalendsDate.DaysInRange(new DateTime(2026, 12, 7), 7, showWeekends: false);
        Assert.Equal(5, workDays.Count);
        Assert.DoesNotContain(workDays, d => d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);
        Assert.Equal(7, KalendsDate.DaysInRange(new DateTime(2026, 12, 7), 7, showWeekends: true).Count);
    }

    [Fact]
    public void AZeroLengthSelectionBecomesOneSlotAboveAnUpwardDragUnlessAtMidnight()
    {
        var anchor = new DateTime(2026, 12, 14, 10, 0, 0);
        // 60 px per hour: y = 600 is 10:00, the anchor itself.
        Assert.Equal((anchor.AddMinutes(-15), anchor), TimeSelection.Range(anchor, 610, 600, 60, 15));
        // Here the two y values are 590 and 600, and the result is the slot that starts at the
        // anchor.
        Assert.Equal((anchor, anchor.AddMinutes(15)), TimeSelection.Range(anchor, 590, 600, 60, 15));

        var midnight = anchor.Date;
        // At midnight the slot stays after the anchor even with the order that gives the slot
        // above at 10:00.
        Assert.Equal((midnight, midnight.AddMinutes(15)), TimeSelection.Range(midnight, 10, 0, 60, 15));
    }
}
