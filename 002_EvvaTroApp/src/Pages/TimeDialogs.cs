/*
 * Builds and shows a modal form for creating or editing a time entry, and returns the edited entry
 * only when the user confirms. ShowAsync assembles the controls from small factory helpers,
 * seeding each from the existing entry or from defaults, and places them in a scrollable panel
 * inside a ContentDialog. The primary-button handler reads the controls back into a new entry or a
 * copy of the existing one and checks the duration. If the check fails, it keeps the dialog open
 * and shows the message inline. The caller's entry object is never modified, because edits go to
 * the copy.
 */
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Time;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Pages;

internal static class TimeDialogs
{
    public static async Task<TimeEntry?> ShowAsync(
        XamlRoot xamlRoot,
        TimeEntry? existing,
        IReadOnlyList<CaseItem> cases)
    {
        // With no existing entry the date defaults to today.
        var date = DateField("День", existing?.EntryDate ?? DateOnly.FromDateTime(DateTime.Today));
        var start = new TimePicker { Header = "Начало", ClockIdentifier = "24HourClock", MinuteIncrement = 5 };
        // When StartMin is null the picker stays empty, and reading it back yields a null StartMin
        // again.
        if (existing?.StartMin is { } start0) start.SelectedTime = TimeSpan.FromMinutes(start0);
        // Integer division splits the stored minutes, so 135 becomes 2 hours here and 15 minutes
        // below. A new entry defaults to 60, which shows as 1 hour 0 minutes.
        var hours = new NumberBox
        {
            Header = "Часы",
            Minimum = 0,
            Maximum = 23,
            SmallChange = 1,
            LargeChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Value = (existing?.DurationMin ?? 60) / 60,
            MinWidth = 160,
        };
        var minutes = new NumberBox
        {
            Header = "Минуты",
            Minimum = 0,
            Maximum = 59,
            SmallChange = 5,
            LargeChange = 15,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Value = (existing?.DurationMin ?? 60) % 60,
            MinWidth = 160,
        };
        var duration = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        duration.Children.Add(hours);
        duration.Children.Add(minutes);
        var description = new TextBox
        {
            Header = "Что делали",
            Text = existing?.Description ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
        };
        var activityBox = ActivityBox(existing?.ActivityCode);
        var caseBox = CaseBox(cases, existing?.CaseGuid);
        var billable = new ToggleSwitch
        {
            Header = "Оплачиваемое",
            OnContent = "Да",
            OffContent = "Нет",
            IsOn = existing?.Billable ?? true,
        };
        var error = ErrorText();
        var content = Form(date, start, duration, description, activityBox, caseBox, billable, error);
        var dialog = new ContentDialog
        {
            Title = existing == null ? "Новая запись" : "Изменить запись",
            Content = content,
            PrimaryButtonText = existing == null ? "Внести" : "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // The handler sets this only after validation passes. It is returned only when the dialog
        // closes through the primary button.
        TimeEntry? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                error.Visibility = Visibility.Collapsed;
                // Edits go to a copy so the caller's entry is untouched if the user cancels.
                var entry = existing == null ? new TimeEntry() : Clone(existing);
                // A cleared date picker falls back to today rather than failing.
                entry.EntryDate = ToDateOnly(date) ?? DateOnly.FromDateTime(DateTime.Today);
                entry.StartMin = start.SelectedTime is { } t ? (int?)t.TotalMinutes : null;
                entry.DurationMin = ToMinutes(hours.Value, minutes.Value);
                entry.Description = description.Text ?? "";
                entry.ActivityCode = (activityBox.SelectedItem as ActivityChoice)?.Code;
                entry.CaseGuid = (caseBox.SelectedItem as CaseChoice)?.Guid;
                entry.Billable = billable.IsOn;
                // Edited entries keep their original source, and new ones are marked manual.
                entry.Source = existing?.Source ?? TimeEntrySource.Manual;
                // Both boxes at zero give 0 minutes, which is rejected here.
                if (entry.DurationMin <= 0)
                    throw new TimeWriteException("Укажите длительность больше нуля.");
                result = entry;
            }
            catch (Exception exception) when (exception is TimeWriteException or ArgumentException)
            {
                // Cancelling the click keeps the dialog open so the user can correct the input.
                args.Cancel = true;
                error.Text = exception.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    public static Task TipAsync(XamlRoot xamlRoot, string title, string message) =>
        AppDialogs.TipAsync(xamlRoot, title, message);

    /// <summary>
    /// Copies every property, including ones the form never shows, such as author, employer,
    /// client, task, DenySync and CreatedAt, so they survive an edit.
    /// </summary>
    private static TimeEntry Clone(TimeEntry source) => new()
    {
        Guid = source.Guid,
        EntryDate = source.EntryDate,
        StartMin = source.StartMin,
        DurationMin = source.DurationMin,
        Billable = source.Billable,
        ActivityCode = source.ActivityCode,
        Description = source.Description,
        Source = source.Source,
        AuthorGuid = source.AuthorGuid,
        EmployerGuid = source.EmployerGuid,
        ClientGuid = source.ClientGuid,
        CaseGuid = source.CaseGuid,
        TaskGuid = source.TaskGuid,
        DenySync = source.DenySync,
        CreatedAt = source.CreatedAt,
    };

    /// <summary>
    /// A NumberBox yields NaN when its text is cleared, and that is treated as zero. Minutes are
    /// clamped to 0..59, so hours 1.6 and minutes 62 give 2*60 + 59 = 179.
    /// </summary>
    private static int ToMinutes(double hours, double minutes)
    {
        var h = double.IsNaN(hours) ? 0 : (int)Math.Round(hours);
        var m = double.IsNaN(minutes) ? 0 : (int)Math.Round(minutes);
        return Math.Max(0, h) * 60 + Math.Clamp(m, 0, 59);
    }

    /// <summary>
    /// Children are stacked in the order passed. Past 520 pixels of height the form scrolls
    /// vertically.
    /// </summary>
    private static ScrollViewer Form(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
        foreach (var child in children)
            panel.Children.Add(child);
        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    private sealed record ActivityChoice(string? Code, string Name);

    /// <summary>
    /// The first item, with a null code, means no activity kind. A code missing from the catalog is
    /// appended with the code as its own label, so saving the entry keeps it. Selection matching
    /// ignores case, but the presence check does not. A code that differs only in case therefore
    /// selects the catalog item, and saving writes the catalog's spelling.
    /// </summary>
    private static ComboBox ActivityBox(string? code)
    {
        var items = new List<ActivityChoice> { new(null, "Без вида") };
        items.AddRange(ActivityKind.Catalog.Select(item => new ActivityChoice(item.Code, item.Label)));
        if (!string.IsNullOrWhiteSpace(code) && items.All(item => item.Code != code))
            items.Add(new ActivityChoice(code, code));
        var selected = items.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        return new ComboBox
        {
            Header = "Вид работы",
            ItemsSource = items,
            DisplayMemberPath = nameof(ActivityChoice.Name),
            SelectedItem = selected,
            MinWidth = 360,
        };
    }

    private sealed record CaseChoice(string? Guid, string Name);

    /// <summary>
    /// Unlike activities, a case GUID not found in the list is not added. The selection then falls
    /// back to the no-case item, and saving clears CaseGuid.
    /// </summary>
    private static ComboBox CaseBox(IReadOnlyList<CaseItem> cases, string? selectedGuid)
    {
        var items = new List<CaseChoice> { new(null, "(без дела)") };
        items.AddRange(cases.Select(item => new CaseChoice(item.Guid, item.DisplayTitle)));
        var selected = items.FirstOrDefault(item => string.Equals(item.Guid, selectedGuid, StringComparison.OrdinalIgnoreCase)) ?? items[0];
        return new ComboBox
        {
            Header = "Дело",
            ItemsSource = items,
            DisplayMemberPath = nameof(CaseChoice.Name),
            SelectedItem = selected,
            MinWidth = 360,
        };
    }

    private static CalendarDatePicker DateField(string header, DateOnly value)
    {
        var picker = new CalendarDatePicker { Header = header, MinWidth = 360 };
        // ToDateTime gives an unspecified-kind midnight, which this constructor treats as local
        // time.
        picker.Date = new DateTimeOffset(value.ToDateTime(TimeOnly.MinValue));
        return picker;
    }

    /// <summary>
    /// Reads the local date back, giving null when the picker has no date.
    /// </summary>
    private static DateOnly? ToDateOnly(CalendarDatePicker picker) =>
        picker.Date?.LocalDateTime is { } value ? DateOnly.FromDateTime(value) : null;

    /// <summary>
    /// Starts collapsed. ShowAsync reveals it only after a failed save.
    /// </summary>
    private static TextBlock ErrorText() => new()
    {
        Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        TextWrapping = TextWrapping.WrapWholeWords,
        Visibility = Visibility.Collapsed,
    };
}
