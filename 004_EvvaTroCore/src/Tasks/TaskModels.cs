using System.Globalization;

namespace EvvaTro.Core.Tasks;

/// <summary>The task's bucket, stored as text in TASK_DATA.gtd_status. Name is the new-task bucket.</summary>
public enum GtdStatus { Name, Next, Waiting, Scheduled, Someday, Done }

public sealed class GtdStatusOption
{
    public GtdStatus Value { get; init; }
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";

    public static IReadOnlyList<GtdStatusOption> Board { get; } =
    [
        new() { Value = GtdStatus.Name, Code = "inbox", Label = "Входящие" },
        new() { Value = GtdStatus.Next, Code = "next", Label = "Следующие" },
        new() { Value = GtdStatus.Waiting, Code = "waiting", Label = "Ожидание" },
        new() { Value = GtdStatus.Scheduled, Code = "scheduled", Label = "Запланировано" },
        new() { Value = GtdStatus.Someday, Code = "someday", Label = "Когда-нибудь" },
        new() { Value = GtdStatus.Done, Code = "done", Label = "Сделано" },
    ];

    public static GtdStatusOption? Find(GtdStatus value) => Board.FirstOrDefault(item => item.Value == value);

    /// <summary>An unknown or empty code is the new-task bucket.</summary>
    public static GtdStatus FromDb(string? code) =>
        Board.FirstOrDefault(item => string.Equals(item.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase))?.Value ?? GtdStatus.Name;
}

/// <summary>Work already done, recorded with a task as a time entry.</summary>
public sealed record TaskFactSheet(DateOnly Day, int StartMin, int DurationMin, string Note);

/// <summary>A task (TASK_DATA) with its executor (the first TASK_PERSON row).</summary>
public sealed class TaskItem
{
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public string Caption { get; set; } = "";
    public string Message { get; set; } = "";
    public string Location { get; set; } = "";
    public DateTime? Start { get; set; }
    public DateTime? Finish { get; set; }
    /// <summary>Minutes from midnight of the due time span; 0 and 0 mean all day.</summary>
    public int? DueStartMin { get; set; }
    public int? DueEndMin { get; set; }
    /// <summary>The case, stored as TASK_DATA.parentGuid.</summary>
    public string? CaseGuid { get; set; }
    public string? CaseTitle { get; set; }
    public GtdStatus GtdStatus { get; set; }
    public string? StoredGtdStatusCode { get; set; }
    /// <summary>Percent; 100 is done.</summary>
    public int TaskComplete { get; set; }
    /// <summary>Planned minutes.</summary>
    public int EstimateExpected { get; set; }
    /// <summary>Hours spent.</summary>
    public double TimeFact { get; set; }
    /// <summary>0: only for me, 1: shared.</summary>
    public int? AccessNum { get; set; }
    public bool AccessAuthoritative { get; set; }
    public string? ExecutorGuid { get; set; }
    public string? ExecutorRowGuid { get; set; }
    public int ParticipantTypeNum { get; set; } = 2;
    public string ExecutorName { get; set; } = "";
    public string? ExecutorAvatarUrl { get; set; }
    public TaskFactSheet? FactSheet { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }

    public string DisplayCaption => string.IsNullOrWhiteSpace(Caption) ? "Задача без названия" : Caption;
    public DateOnly? DueDate => (Finish ?? Start) is { } at ? DateOnly.FromDateTime(at) : null;
    public bool IsAllDay => (DueStartMin ?? 0) == 0 && (DueEndMin ?? 0) == 0;
    public string DueLabel => DueDate is not { } due ? "Без срока"
        : due.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
          + (IsAllDay ? "" : $" {Clock(DueStartMin ?? 0)}–{Clock(DueEndMin ?? DueStartMin ?? 0)}");
    public string CaseTitleOrDash => string.IsNullOrWhiteSpace(CaseTitle) ? "—" : CaseTitle;
    public string BucketLabel => GtdStatusOption.Find(GtdStatus)?.Label ?? StoredGtdStatusCode ?? "";
    public string ExecutorOrDash => string.IsNullOrWhiteSpace(ExecutorName) ? "—" : ExecutorName;
    public bool Personal => AccessNum == 0;
    public bool IsDone => GtdStatus == GtdStatus.Done || TaskComplete >= 100;
    /// <summary>Not done and past due: the day for an all-day task, the end time otherwise.</summary>
    public bool IsOverdue => !IsDone && DueDate is { } due
        && (IsAllDay ? due < DateOnly.FromDateTime(DateTime.Today) : due.ToDateTime(TimeOnly.MinValue).AddMinutes(DueEndMin ?? 0) < DateTime.Now);

    private static string Clock(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";
}

public static class TaskPersonRoles
{
    public static IReadOnlyList<(int Code, string Label)> Assignable { get; } =
        [(2, "Исполнитель"), (3, "Соисполнитель"), (4, "Контролёр"), (5, "Наблюдатель")];

    public static string Label(int typeNum) =>
        Assignable.FirstOrDefault(item => item.Code == typeNum) is { Label: { } label } ? label : "Участник";
}

/// <summary>Choices of the task form.</summary>
public static class TaskEdit
{
    public static void ApplyStatusChoice(TaskItem item, bool chosen, GtdStatus value, string? code)
    {
        if (!chosen) return;
        item.GtdStatus = value;
        item.StoredGtdStatusCode = code ?? GtdStatusOption.Find(value)?.Code;
        // Any status but done reopens a completed task.
        if (value != GtdStatus.Done && item.TaskComplete >= 100) item.TaskComplete = 0;
    }

    public static string? CaseLink(string? original, string? selected, bool chosen) => chosen ? selected : original;
}

/// <summary>Due date and time of a task, kept in Start/Finish and the minute fields together.</summary>
public static class TaskEditor
{
    /// <summary>Moves the due day, keeping the clock; null clears the due date.</summary>
    public static void UpdateDueDate(TaskItem task, DateOnly? due)
    {
        if (due is not { } day)
        {
            task.Start = task.Finish = null;
            return;
        }
        task.Start = day.ToDateTime(TimeOnly.MinValue).AddMinutes(task.DueStartMin ?? 0);
        task.Finish = day.ToDateTime(TimeOnly.MinValue).AddMinutes(task.DueEndMin ?? task.DueStartMin ?? 0);
    }

    /// <summary>Sets the time span of the due day; null and null mean all day.</summary>
    public static void UpdateClock(TaskItem task, TimeOnly? from, TimeOnly? to)
    {
        if (from is { } start && to is { } end && end < start) throw new TaskWriteException("Время окончания раньше начала.");
        task.DueStartMin = from is { } f ? f.Hour * 60 + f.Minute : 0;
        task.DueEndMin = to is { } t ? t.Hour * 60 + t.Minute : from is null ? 0 : task.DueStartMin;
        UpdateDueDate(task, task.DueDate);
    }

    public static TaskFactSheet FactSheet(DateOnly day, TimeOnly from, TimeOnly to, string note)
    {
        if (to <= from) throw new TaskWriteException("Время окончания работы должно быть позже начала.");
        return new TaskFactSheet(day, from.Hour * 60 + from.Minute, (int)(to - from).TotalMinutes, note ?? "");
    }

    public static double HoursFromMinutes(int minutes) => Math.Round(minutes / 60.0, 2);
}

public sealed class TaskWriteException(string message) : Exception(message);
