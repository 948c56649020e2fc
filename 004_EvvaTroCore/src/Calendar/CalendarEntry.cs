/*
 * Turns case events and tasks into one calendar item type with a start, an end and an all-day
 * flag. FromEvent and FromTask each fill an immutable CalendarEntry and prefix its Id with
 * "event:" or "task:", so ids from the two sources cannot collide. Both keep the source guid and
 * the case guid. A missing date falls back to today.
 */
using EvvaTro.Core.Cases;
using EvvaTro.Core.Tasks;

namespace EvvaTro.Core.Calendar;

public enum CalendarEntryKind { Task, Event }

/// <summary>A task's due date or a case event, as the calendar shows it.</summary>
public sealed class CalendarEntry
{
    public string Id { get; init; } = "";
    public CalendarEntryKind Kind { get; init; }
    public string Title { get; init; } = "";
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public bool IsAllDay { get; init; }
    public bool IsReadOnly { get; init; }
    public string? DetailsLine { get; init; }
    public bool IsHearing { get; init; }
    public bool IsOverdue { get; init; }
    public string? TaskGuid { get; init; }
    public string? EventGuid { get; init; }
    public string? CaseGuid { get; init; }
    public DateOnly Date => DateOnly.FromDateTime(Start);

    /// <summary>A timed event lasts an hour; one at midnight is all day.</summary>
    public static CalendarEntry FromEvent(CaseEvent caseEvent, string? caseNumber)
    {
        // An event without a date is placed at today's midnight; CaseEvent.IsAllDay also reports a
        // missing date as all day, so such an entry spans the whole day.
        var start = caseEvent.EventAt ?? DateTime.Today;
        // Never null: an unknown code gets a label remembered from the workspace, or the code
        // itself.
        var label = EventCodeRef.Find(caseEvent.EventCode).Label;
        // An all-day end is the next midnight; a timed event starting at 14:30 ends at 15:30.
        return new CalendarEntry
        {
            Id = "event:" + caseEvent.Guid,
            Kind = CalendarEntryKind.Event,
            Title = string.IsNullOrWhiteSpace(caseNumber) ? label : $"{label} · {caseNumber}",
            Start = start,
            End = caseEvent.IsAllDay ? start.Date.AddDays(1) : start.AddHours(1),
            IsAllDay = caseEvent.IsAllDay,
            DetailsLine = string.IsNullOrWhiteSpace(caseEvent.DetailsLine) ? null : caseEvent.DetailsLine,
            IsHearing = string.Equals(caseEvent.EventCode, "court_hearing", StringComparison.OrdinalIgnoreCase),
            EventGuid = caseEvent.Guid,
            CaseGuid = caseEvent.CaseGuid,
        };
    }

    /// <summary>A task on its due day and time span; without a span it is all day.</summary>
    public static CalendarEntry FromTask(TaskItem task)
    {
        // Minutes are counted from the due day's midnight.
        var day = (task.DueDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        // All-day tasks start at midnight; otherwise DueStartMin minutes after it, so 600 means
        // 10:00.
        var start = day.AddMinutes(task.IsAllDay ? 0 : task.DueStartMin ?? 0);
        // The end is at least 15 minutes after the start. A start of 600 with no end gives max(0,
        // 615), so 10:15; an end of 660 gives 11:00; an end before the start still gets the 15
        // minutes.
        var end = task.IsAllDay ? day.AddDays(1) : day.AddMinutes(Math.Max(task.DueEndMin ?? 0, (task.DueStartMin ?? 0) + 15));
        return new CalendarEntry
        {
            Id = "task:" + task.Guid,
            Kind = CalendarEntryKind.Task,
            Title = task.DisplayCaption,
            Start = start,
            End = end,
            IsAllDay = task.IsAllDay,
            DetailsLine = task.CaseTitle ?? (string.IsNullOrWhiteSpace(task.ExecutorName) ? null : task.ExecutorName),
            IsOverdue = task.IsOverdue,
            TaskGuid = task.Guid,
            CaseGuid = task.CaseGuid,
        };
    }
}
