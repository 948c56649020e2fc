using System.Globalization;

namespace EvvaTro.Core.Time;

public enum TimeEntrySource { Manual, Task }

public sealed class ActivityKind
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";

    public static IReadOnlyList<ActivityKind> Catalog { get; } =
    [
        new() { Code = "consultation", Label = "Консультация" },
        new() { Code = "documents", Label = "Подготовка документов" },
        new() { Code = "court", Label = "Участие в заседании" },
        new() { Code = "research", Label = "Изучение материалов" },
        new() { Code = "negotiation", Label = "Переговоры" },
        new() { Code = "correspondence", Label = "Переписка" },
        new() { Code = "travel", Label = "Дорога" },
        new() { Code = "other", Label = "Другое" },
    ];

    public static string LabelOf(string? code) =>
        Catalog.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))?.Label ?? (string.IsNullOrWhiteSpace(code) ? "Работа" : code);
}

/// <summary>A time entry (TIME_ENTRY).</summary>
public sealed class TimeEntry
{
    public string Guid { get; set; } = System.Guid.NewGuid().ToString();
    public DateOnly EntryDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>Minutes from midnight; null when no start time was given.</summary>
    public int? StartMin { get; set; }
    public int DurationMin { get; set; }
    public bool Billable { get; set; } = true;
    public string? ActivityCode { get; set; }
    public string Description { get; set; } = "";
    public TimeEntrySource Source { get; set; }
    public string? AuthorGuid { get; set; }
    public string? EmployerGuid { get; set; }
    public string? ClientGuid { get; set; }
    public string? ClientName { get; set; }
    public string? CaseGuid { get; set; }
    public string? CaseTitle { get; set; }
    public string? TaskGuid { get; set; }
    public bool DenySync { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }

    public string ActivityLabel => ActivityKind.LabelOf(ActivityCode);
    public string DisplayDescription => string.IsNullOrWhiteSpace(Description) ? ActivityLabel : Description;
    public string CaseTitleOrDash => string.IsNullOrWhiteSpace(CaseTitle) ? "—" : CaseTitle;
    public string DateLabel => EntryDate.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
        + (StartMin is { } start ? $" {start / 60:00}:{start % 60:00}" : "");
    public string DurationLabel => FormatMinutes(DurationMin);
    public string BillableLabel => Billable ? "К оплате" : "Не оплачивается";

    /// <summary>"2 ч 15 мин", "45 мин", "3 ч".</summary>
    public static string FormatMinutes(int minutes)
    {
        var hours = minutes / 60;
        var rest = minutes % 60;
        return hours == 0 ? $"{rest} мин" : rest == 0 ? $"{hours} ч" : $"{hours} ч {rest} мин";
    }
}

public sealed class TimeWriteException(string message) : Exception(message);
