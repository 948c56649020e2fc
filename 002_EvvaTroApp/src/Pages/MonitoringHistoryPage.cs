/*
 * Turns monitoring records into display rows for the monitoring history page: timeline events,
 * monitoring requests, monitored cases and per-host errors. Each row type has a static From
 * factory that precomputes captions, brushes, visibilities and command flags, so bindings can use
 * the values as they are. Each row also exposes a Signature that joins its displayed values with
 * the U+001F separator, so two rows can be compared as one string. Relative times depend on the
 * now value passed in, so the same record gives a different row, and a different signature, as
 * time passes.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using EvvaTro.Core.Monitoring;

namespace EvvaTro.App.Pages;

public sealed class MonitoringTimelineItem : IMonitoringRow
{
    /// <summary>
    /// Set only inside From; a row built directly with an object initializer keeps an empty
    /// signature.
    /// </summary>
    public string Signature { get; private set; } = "";
    public string Time { get; set; } = "";
    public string Date { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string Court { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Details { get; set; } = "";
    public string Tag { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public Brush AccentBrush { get; set; } = MonitoringBrushes.Info;
    public Brush TagBackgroundBrush { get; set; } = MonitoringBrushes.InfoBackground;
    public Brush TagForegroundBrush { get; set; } = MonitoringBrushes.Info;
    /// <summary>
    /// Computed on every read, so it follows Details even if Details is reassigned after From.
    /// </summary>
    public Visibility DetailsVisibility =>
        string.IsNullOrWhiteSpace(Details) ? Visibility.Collapsed : Visibility.Visible;

    public static MonitoringTimelineItem From(LocalMonitoringEvent item)
    {
        // Converted to local time before formatting; the row shows only hour, minute, day and
        // month, with no year.
        var occurred = item.OccurredAt.ToLocalTime();
        // Any kind other than Error, Changed and Recovered gets the neutral info styling and the
        // first-snapshot tag. The tag foreground reuses the accent brush.
        var (accent, background, tag) = item.Kind switch
        {
            MonitoringEventKind.Error => (MonitoringBrushes.Error, MonitoringBrushes.ErrorBackground, "Ошибка"),
            MonitoringEventKind.Changed => (MonitoringBrushes.Change, MonitoringBrushes.ChangeBackground, "Изменение"),
            MonitoringEventKind.Recovered => (
                MonitoringBrushes.Recovered,
                MonitoringBrushes.RecoveredBackground,
                "Восстановлено"
            ),
            _ => (MonitoringBrushes.Info, MonitoringBrushes.InfoBackground, "Первый снимок"),
        };

        var row = new MonitoringTimelineItem
        {
            Time = occurred.ToString("HH:mm"),
            Date = occurred.ToString("dd.MM"),
            CaseNumber = item.CaseNumber,
            Court = item.CourtName,
            Title = item.Title,
            Description = item.Description,
            Details = item.Details ?? "",
            Tag = tag,
            SourceUrl = item.SourceUrl,
            AccentBrush = accent,
            TagBackgroundBrush = background,
            TagForegroundBrush = accent,
        };
        // item.Id is included so two events with identical text still get different signatures.
        // Brushes are left out because the tag text already determines them.
        row.Signature = string.Join(
            '\u001F',
            item.Id,
            row.Time,
            row.Date,
            row.CaseNumber,
            row.Court,
            row.Title,
            row.Description,
            row.Details,
            row.Tag,
            row.SourceUrl
        );
        return row;
    }
}

public sealed class MonitoringRequestViewItem : IMonitoringRow
{
    public string Signature { get; private set; } = "";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Host { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Status { get; set; } = "";
    public string IntervalText { get; set; } = "";
    public string NextCheckText { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public Brush StatusBrush { get; set; } = MonitoringBrushes.Idle;
    public bool CanRun { get; set; }
    public bool CanEdit { get; set; }
    public bool CanOpen { get; set; }

    public static MonitoringRequestViewItem From(
        LocalMonitoringRequest request,
        DateTimeOffset now,
        bool paused
    )
    {
        // Precedence here is error, then running, then idle. The Status text below checks running
        // first, so a running request that still has a LastError gets the error brush but shows
        // "Проверяется…".
        var state = request.LastError != null ? "error"
            : request.IsRunning ? "running"
            : "idle";
        var brush = state switch
        {
            "error" => MonitoringBrushes.Error,
            "running" => MonitoringBrushes.Info,
            _ => MonitoringBrushes.Idle,
        };

        var kind = request.Kind switch
        {
            MonitoringRequestKind.DirectUrl => "По ссылке",
            MonitoringRequestKind.Uid => "По УИД",
            _ => "По параметрам",
        };
        // The case number from the last snapshot is placed in front of the subtitle unless it is
        // blank or equals the placeholder "Не указан" (case-insensitive). Example: "12-34 · По
        // ссылке · host".
        var caseNumber = request.LastSnapshot?.CaseNumber;
        var subtitleParts = new List<string> { kind, request.Host };
        if (!string.IsNullOrWhiteSpace(caseNumber)
            && !caseNumber.Equals("Не указан", StringComparison.OrdinalIgnoreCase))
        {
            subtitleParts.Insert(0, caseNumber);
        }

        var status = request.IsRunning
            ? "Проверяется…"
            : request.LastError != null
            ? request.LastError
            : request.LastCheckedAt.HasValue
            ? "Проверено " + FormatRequestTime(request.LastCheckedAt.Value, now)
            : "Ожидает первой проверки";
        var nextCheck = request.NextCheckAt.HasValue
            ? FormatNextCheck(request.NextCheckAt.Value, now)
            : "не запланирована";

        // Title falls back to Host when blank. CanRun needs an active, idle request and monitoring
        // not paused. CanOpen needs a direct-URL request with a non-blank FilterDirectCaseUrl.
        var row = new MonitoringRequestViewItem
        {
            Id = request.Id.ToString(),
            Title = string.IsNullOrWhiteSpace(request.Title) ? request.Host : request.Title,
            Host = request.Host,
            Subtitle = string.Join(" · ", subtitleParts),
            Status = status,
            IntervalText = LocalMonitoringSchedule.LabelFor(request.IntervalMinutes),
            NextCheckText = nextCheck,
            SourceUrl = request.Url,
            StatusBrush = brush,
            CanRun = request.IsActive && !request.IsRunning && !paused,
            CanEdit = !request.IsRunning,
            CanOpen = request.Kind == MonitoringRequestKind.DirectUrl
                && !string.IsNullOrWhiteSpace(request.FilterDirectCaseUrl),
        };
        // state is added because StatusBrush is not a string, and the three flags are added so a
        // change in available commands also changes the signature.
        row.Signature = string.Join('\u001F',
            row.Id, row.Title, row.Host, row.Subtitle, row.Status,
            row.IntervalText, row.NextCheckText, row.SourceUrl, state,
            row.CanRun, row.CanEdit, row.CanOpen
        );
        return row;
    }

    /// <summary>
    /// Duration() makes the difference absolute, so a timestamp slightly in the future is treated
    /// like one in the past. Example: 89 seconds gives 1.48 minutes, which rounds to "1 мин назад".
    /// After 60 minutes it shows the local day, month and time.
    /// </summary>
    private static string FormatRequestTime(DateTimeOffset value, DateTimeOffset now)
    {
        var delta = (now - value).Duration();
        if (delta.TotalMinutes < 1) return "только что";
        if (delta.TotalMinutes < 60) return $"{Math.Max(1, (int)Math.Round(delta.TotalMinutes))} мин назад";
        return value.ToLocalTime().ToString("dd.MM HH:mm");
    }

    /// <summary>
    /// Not made absolute: a due or overdue check shows "сейчас". Math.Round uses banker's rounding,
    /// so 150 minutes (2.5 h) shows "через 2 ч", 90 minutes shows "через 2 ч", and 59.7 minutes
    /// shows "через 60 мин".
    /// </summary>
    private static string FormatNextCheck(DateTimeOffset value, DateTimeOffset now)
    {
        var delta = value - now;
        if (delta <= TimeSpan.Zero) return "сейчас";
        if (delta < TimeSpan.FromHours(1)) return $"через {Math.Max(1, (int)Math.Round(delta.TotalMinutes))} мин";
        if (delta < TimeSpan.FromDays(1)) return $"через {Math.Max(1, (int)Math.Round(delta.TotalHours))} ч";
        return value.ToLocalTime().ToString("dd.MM HH:mm");
    }
}

/// <summary>
/// Row for one monitored case. The linked request may be null, and then the case can be viewed and
/// opened but not run or edited.
/// </summary>
public sealed class MonitoringCaseViewItem : IMonitoringRow
{
    public string Signature { get; private set; } = "";
    public string Id { get; set; } = "";
    public string MonitoringCaseId { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string Title { get; set; } = "";
    public string CourtName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Judge { get; set; } = "";
    public string Hearing { get; set; } = "";
    public string Participants { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string UpdatedText { get; set; } = "";
    public string CrmActionText { get; set; } = "Завести дело";
    public string CrmLinkCaption { get; set; } = "";
    public Brush StatusBrush { get; set; } = MonitoringBrushes.Idle;
    public Visibility JudgeVisibility { get; set; } = Visibility.Collapsed;
    public Visibility HearingVisibility { get; set; } = Visibility.Collapsed;
    public Visibility ParticipantsVisibility { get; set; } = Visibility.Collapsed;
    public Visibility CrmLinkVisibility { get; set; } = Visibility.Collapsed;
    public bool CanRun { get; set; }
    public bool CanEdit { get; set; }
    public bool CanOpen { get; set; }

    public static MonitoringCaseViewItem From(
        LocalMonitoringCase monitoringCase,
        LocalMonitoringRequest? request,
        DateTimeOffset now,
        bool paused
    )
    {
        var status = string.IsNullOrWhiteSpace(monitoringCase.Status) ? "Статус не указан" : monitoringCase.Status;
        // Id holds the request id (empty without a request) and MonitoringCaseId holds the case's
        // own id. The case number falls back to CaseUin when CaseNum is blank.
        var row = new MonitoringCaseViewItem
        {
            Id = request?.Id.ToString() ?? "",
            MonitoringCaseId = monitoringCase.Id.ToString(),
            CaseNumber = string.IsNullOrWhiteSpace(monitoringCase.CaseNum) ? monitoringCase.CaseUin : monitoringCase.CaseNum,
            Title = monitoringCase.Title,
            CourtName = monitoringCase.CourtName,
            Status = status,
            Judge = monitoringCase.Judge,
            Hearing = monitoringCase.NextHearing,
            Participants = monitoringCase.Participants,
            SourceUrl = monitoringCase.SourceUrl,
            UpdatedText = monitoringCase.UpdatedAt is { } updated ? "Обновлено " + RelativePast(updated, now) : "",
            CrmActionText = monitoringCase.CaseGuid.HasValue ? "Открыть дело" : "Завести дело",
            CrmLinkCaption = monitoringCase.CaseGuid.HasValue ? "Связано с делом CRM" : "",
            StatusBrush = request?.LastError != null ? MonitoringBrushes.Error
                : monitoringCase.HasChanges ? MonitoringBrushes.Change
                : MonitoringBrushes.Idle,
            JudgeVisibility = Show(monitoringCase.Judge),
            HearingVisibility = Show(monitoringCase.NextHearing),
            ParticipantsVisibility = Show(monitoringCase.Participants),
            CrmLinkVisibility = monitoringCase.CaseGuid.HasValue ? Visibility.Visible : Visibility.Collapsed,
            CanRun = request is { IsActive: true, IsRunning: false } && !paused,
            CanEdit = request is { IsRunning: false },
            CanOpen = !string.IsNullOrWhiteSpace(monitoringCase.SourceUrl),
        };
        // The error flag and HasChanges stand in for StatusBrush, which cannot be joined as text.
        row.Signature = string.Join('\u001F',
            row.Id, row.MonitoringCaseId, row.CaseNumber, row.Title, row.CourtName, row.Status,
            row.Judge, row.Hearing, row.Participants, row.SourceUrl, row.UpdatedText,
            row.CrmActionText, row.CrmLinkCaption, request?.LastError != null, monitoringCase.HasChanges,
            row.CanRun, row.CanEdit, row.CanOpen
        );
        return row;
    }

    private static Visibility Show(string value) =>
        string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Same rules as FormatRequestTime on the request row: under a minute is "только что", under an
    /// hour is rounded minutes, otherwise the local date and time.
    /// </summary>
    private static string RelativePast(DateTimeOffset value, DateTimeOffset now)
    {
        var delta = (now - value).Duration();
        if (delta.TotalMinutes < 1) return "только что";
        if (delta.TotalMinutes < 60) return $"{Math.Max(1, (int)Math.Round(delta.TotalMinutes))} мин назад";
        return value.ToLocalTime().ToString("dd.MM HH:mm");
    }
}

/// <summary>
/// Row for a host and its error message. The signature is rebuilt on each read, so it always
/// matches the current Host and Message.
/// </summary>
public sealed class MonitoringErrorViewItem : IMonitoringRow
{
    public string Host { get; set; } = "";
    public string Message { get; set; } = "";
    public string Signature => Host + "\u001F" + Message;
}

