/*
 * Builds and runs a modal form for creating or editing a calendar task, and returns the edited
 * TaskItem on save or null on cancel. ShowAsync seeds each control from the existing task or from
 * the presets. It also records the starting status, case and personal values, so that on save a
 * stored value is overridden only when the user changed it. All edits go to a copy made by Clone,
 * never to the passed task. Validation errors keep the dialog open and are shown inline. The
 * combo-box factories add extra entries, so values missing from the lists still show as selected.
 */
using EvvaTro.App.Services;
using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Pages;

/// <summary>
/// Ввод задачи календаря адвоката.
/// </summary>
internal static class TaskDialogs
{
    /// <summary>
    /// A null existing means create mode. presetDue takes priority over the existing due date,
    /// while presetCaseGuid applies only when the existing task has no case.
    /// </summary>
    public static async Task<EvvaTro.Core.Tasks.TaskItem?> ShowAsync(
        Microsoft.UI.Xaml.XamlRoot xamlRoot,
        EvvaTro.Core.Tasks.TaskItem? existing,
        System.Collections.Generic.IReadOnlyList<EvvaTro.Core.Cases.CaseItem> cases,
        System.Collections.Generic.IReadOnlyList<EvvaTro.Core.Contacts.Person> people,
        string? presetCaseGuid = null,
        System.DateOnly? presetDue = null)
    {
        var caption = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Название задачи", Text = existing?.Caption ?? "Новая задача" };
        var statusBox = StatusBox(existing);
        // The combo boxes keep the same item instances, so ReferenceEquals against this captured
        // item tells whether the user picked another entry.
        var initialStatus = statusBox.SelectedItem;
        var caseBox = CaseBox(cases, existing?.CaseGuid ?? presetCaseGuid);
        var initialCase = caseBox.SelectedItem;
        var personal = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Только для меня", IsOn = existing?.Personal == true };
        var initialPersonal = personal.IsOn;
        var personBox = PersonBox(people, existing?.ExecutorGuid);
        // A new task starts with role code 2.
        var roleBox = RoleBox(existing?.ParticipantTypeNum ?? 2);
        var due = DateField("Срок до дня", presetDue ?? existing?.DueDate);
        var location = Field("Место", existing?.Location ?? "");
        // All-day is inferred only for an existing task whose start and end minutes are both 0; a
        // new task always starts with a time range.
        var isAllDay = existing != null
                       && existing.DueStartMin == 0
                       && existing.DueEndMin == 0;
        var allDay = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "Весь день", IsChecked = isAllDay };
        // A new task defaults to BusinessDay.Open through DayFinishMin(BusinessDay.Close).
        var from = new Microsoft.UI.Xaml.Controls.TimePicker { Header = "Срок: с", Time = BusinessDay.TimeOfDayFromMinutes(existing?.DueStartMin ?? BusinessDay.Open) };
        var to = new Microsoft.UI.Xaml.Controls.TimePicker { Header = "по", Time = BusinessDay.TimeOfDayFromMinutes(existing?.DueEndMin ?? BusinessDay.DayFinishMin(BusinessDay.Close)) };
        from.IsEnabled = !isAllDay;
        to.IsEnabled = !isAllDay;
        // The pickers keep their times while disabled, but save ignores them when all-day is
        // checked, because UpdateClock then receives null.
        allDay.Checked += (_, _) => { from.IsEnabled = to.IsEnabled = false; };
        allDay.Unchecked += (_, _) => { from.IsEnabled = to.IsEnabled = true; };
        var estimate = new Microsoft.UI.Xaml.Controls.NumberBox { Header = "Планируемое время, минут", Minimum = 0, Maximum = 100_000, SmallChange = 15, Value = existing?.EstimateExpected ?? 0 };
        var message = new Microsoft.UI.Xaml.Controls.TextBox { Header = "Заметка", AcceptsReturn = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, MinHeight = 96, Text = existing?.Message ?? "" };
        var doneWork = new Microsoft.UI.Xaml.Controls.ToggleSwitch { Header = "Работу уже сделал(а)", IsOn = false };
        var doneNote = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = "Черновые строки «Remind…» не попадают в «Контроль исполнения».",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        // Recording finished work needs a real time range for the fact sheet. So this handler
        // clears all-day and re-enables the pickers. It also locks status and all-day, because
        // save forces the Done status.
        doneWork.Toggled += (_, _) =>
        {
            var done = doneWork.IsOn;
            doneNote.Visibility = done ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            statusBox.IsEnabled = !done;
            allDay.IsEnabled = !done;
            if (done)
            {
                allDay.IsChecked = false;
                from.IsEnabled = to.IsEnabled = true;
            }
        };
        var error = ErrorText();
        var panel = Form(
            caption, statusBox, caseBox,
            personal, personBox, roleBox, doneWork,
            due, allDay, from, to, doneNote, location, estimate, message, error);
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = existing is null ? "Новая задача" : "Задача",
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            Content = panel,
        };
        // Set only by a save that passes every check; any failure leaves it null.
        EvvaTro.Core.Tasks.TaskItem? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                error.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                // Clone copies only the properties listed in it.
                var item = existing is null ? new EvvaTro.Core.Tasks.TaskItem() : Clone(existing);
                item.Caption = caption.Text ?? "";
                // For an existing task whose status box was left alone, ApplyStatusChoice is
                // skipped and the stored status code survives. If the selection is not a
                // GtdStatusOption, GtdStatus.Name and a null code are passed.
                var chosenStatus = !ReferenceEquals(statusBox.SelectedItem, initialStatus);
                if (existing is null || chosenStatus)
                {
                    EvvaTro.Core.Tasks.TaskEdit.ApplyStatusChoice(
                        item,
                        true,
                        (statusBox.SelectedItem as EvvaTro.Core.Tasks.GtdStatusOption)?.Value ?? EvvaTro.Core.Tasks.GtdStatus.Name,
                        (statusBox.SelectedItem as EvvaTro.Core.Tasks.GtdStatusOption)?.Code);
                }

                // CaseLink gets the original guid, the selected guid and whether the selection
                // counts. The selection counts for a new task or a changed box.
                var chosenCase = !ReferenceEquals(caseBox.SelectedItem, initialCase);
                item.CaseGuid = EvvaTro.Core.Tasks.TaskEdit.CaseLink(
                    existing?.CaseGuid ?? presetCaseGuid,
                    (caseBox.SelectedItem as Choice)?.Guid,
                    existing is null || chosenCase);

                // Access is written only for a new task or a flipped switch: on gives 0, off gives
                // 1. AccessAuthoritative is true only when an existing task's switch was changed.
                if (existing is null || personal.IsOn != initialPersonal)
                {
                    item.AccessNum = personal.IsOn ? 0 : 1;
                    item.AccessAuthoritative = existing is not null;
                }

                // Executor and role are always overwritten. "(не назначен)" yields a null guid,
                // and a missing role selection yields code 0.
                item.ExecutorGuid = (personBox.SelectedItem as Choice)?.Guid;
                item.ParticipantTypeNum = (roleBox.SelectedItem as RoleChoice)?.Code ?? 0;

                var dueDate = ToDateOnly(due);
                // This block runs after the status choice, so its Done status, "done" code and 100
                // completion win over anything picked earlier. A due day is required here, because
                // the fact sheet is dated by it.
                if (doneWork.IsOn)
                {
                    if (dueDate is null) throw new EvvaTro.Core.Tasks.TaskWriteException("Укажите день уже сделанной работы.");
                    item.FactSheet = EvvaTro.Core.Tasks.TaskEditor.FactSheet(
                        dueDate.Value,
                        System.TimeOnly.FromTimeSpan(from.Time),
                        System.TimeOnly.FromTimeSpan(to.Time),
                        doneNote.Text ?? "");
                    item.TimeFact = EvvaTro.Core.Tasks.TaskEditor.HoursFromMinutes(item.FactSheet.DurationMin);
                    item.GtdStatus = EvvaTro.Core.Tasks.GtdStatus.Done;
                    item.StoredGtdStatusCode = "done";
                    item.TaskComplete = 100;
                }
                // An empty date picker passes null, so the due date is cleared, not replaced by
                // today.
                EvvaTro.Core.Tasks.TaskEditor.UpdateDueDate(item, dueDate);
                // All-day passes null for both times; otherwise the picker times are passed even
                // while done work is on.
                EvvaTro.Core.Tasks.TaskEditor.UpdateClock(
                    item,
                    allDay.IsChecked == true ? null : System.TimeOnly.FromTimeSpan(from.Time),
                    allDay.IsChecked == true ? null : System.TimeOnly.FromTimeSpan(to.Time));
                item.Location = location.Text ?? "";
                item.EstimateExpected = ToMinutes(estimate.Value);
                item.Message = message.Text ?? "";
                // The caption check comes last, so a missing done-work day is reported before an
                // empty or whitespace-only caption.
                if (string.IsNullOrWhiteSpace(item.Caption)) throw new EvvaTro.Core.Tasks.TaskWriteException("Укажите название задачи.");
                result = item;
            }
            catch (Exception ex) when (ex is EvvaTro.Core.Tasks.TaskWriteException or System.ArgumentException)
            {
                // Cancelling the primary click keeps the dialog open with the user's input, so
                // they can correct it and save again.
                args.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
        };
        // Cancel returns null even though the controls were edited; result is used only for the
        // primary result.
        return await AppDialogs.ShowAsync(dialog) == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary ? result : null;
    }

    public static Task TipAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, string title, string message)
        => EvvaTro.App.Services.AppDialogs.TipAsync(xamlRoot, title, message);

    /// <summary>
    /// Property-by-property copy, so the save handler can change fields without touching the
    /// caller's object.
    /// </summary>
    private static EvvaTro.Core.Tasks.TaskItem Clone(EvvaTro.Core.Tasks.TaskItem source) => new()
    {
        Guid = source.Guid,
        Caption = source.Caption,
        Message = source.Message,
        Location = source.Location,
        Start = source.Start,
        Finish = source.Finish,
        DueStartMin = source.DueStartMin,
        DueEndMin = source.DueEndMin,
        CaseGuid = source.CaseGuid,
        CaseTitle = source.CaseTitle,
        GtdStatus = source.GtdStatus,
        StoredGtdStatusCode = source.StoredGtdStatusCode,
        TaskComplete = source.TaskComplete,
        EstimateExpected = source.EstimateExpected,
        TimeFact = source.TimeFact,
        AccessNum = source.AccessNum,
        ExecutorGuid = source.ExecutorGuid,
        ExecutorRowGuid = source.ExecutorRowGuid,
        ParticipantTypeNum = source.ParticipantTypeNum,
        ExecutorName = source.ExecutorName,
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt,
    };

    private static Microsoft.UI.Xaml.Controls.ScrollViewer Form(params Microsoft.UI.Xaml.UIElement[] children)
    {
        // MinWidth keeps the form from collapsing to the narrowest control.
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, MinWidth = 420 };
        foreach (var child in children) panel.Children.Add(child);
        // MaxHeight 520 makes long forms scroll vertically. Horizontal scrolling is disabled, so
        // wrapping text boxes stay within the panel width.
        return new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = panel, MaxHeight = 520, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// A cleared NumberBox reports NaN, which becomes 0, like negatives. Otherwise Math.Round uses
    /// to-even midpoints: 37.5 gives 38, 36.5 gives 36.
    /// </summary>
    private static int ToMinutes(double value) => double.IsNaN(value) || value < 0 ? 0 : (int)Math.Round(value);

    private static Microsoft.UI.Xaml.Controls.TextBox Field(string header, string value) => new() { Header = header, Text = value ?? "" };
    /// <summary>
    /// If the stored code matches no Board entry (case-insensitively), an extra option labelled
    /// with the raw code is appended and selected. This keeps an unknown status visible and
    /// unchanged unless the user picks another.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.ComboBox StatusBox(EvvaTro.Core.Tasks.TaskItem? existing)
    {
        var selected = existing?.GtdStatus ?? EvvaTro.Core.Tasks.GtdStatus.Name;
        var items = EvvaTro.Core.Tasks.GtdStatusOption.Board.ToList();
        var selection = EvvaTro.Core.Tasks.GtdStatusOption.Find(selected);
        var storedCode = existing?.StoredGtdStatusCode;
        if (storedCode != null && !items.Any(item => string.Equals(item.Code, storedCode, System.StringComparison.OrdinalIgnoreCase)))
        {
            selection = new EvvaTro.Core.Tasks.GtdStatusOption
            {
                Value = selected, Code = storedCode, Label = storedCode,
            };
            items.Add(selection);
        }
        var box = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Корзина", MinWidth = 360, ItemsSource = items, DisplayMemberPath = nameof(EvvaTro.Core.Tasks.GtdStatusOption.Label) };
        box.SelectedItem = selection;
        return box;
    }

    /// <summary>
    /// Entry order is an optional "unavailable" placeholder first, then "(без дела)", then the
    /// cases. The placeholder keeps the unknown guid, so an unchanged box still carries that link.
    /// Guid matching ignores case, and with no match the box selects "(без дела)".
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.ComboBox CaseBox(System.Collections.Generic.IReadOnlyList<EvvaTro.Core.Cases.CaseItem> cases, string? selectedGuid)
    {
        var items = new System.Collections.Generic.List<Choice>();
        var wantedAvailable = !string.IsNullOrWhiteSpace(selectedGuid) && cases.Any(item => string.Equals(item.Guid, selectedGuid, System.StringComparison.OrdinalIgnoreCase));
        Choice? selected = null;
        if (!string.IsNullOrWhiteSpace(selectedGuid) && !wantedAvailable)
        {
            selected = new Choice(selectedGuid, "дело недоступно в этой базе");
            items.Add(selected);
        }
        var none = new Choice(null, "(без дела)");
        items.Add(none);
        foreach (var item in cases)
        {
            var choice = new Choice(item.Guid, item.DisplayTitle);
            items.Add(choice);
            if (wantedAvailable && string.Equals(item.Guid, selectedGuid, System.StringComparison.OrdinalIgnoreCase)) selected = choice;
        }
        var box = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Дело", MinWidth = 360, ItemsSource = items, DisplayMemberPath = nameof(Choice.Name) };
        box.SelectedItem = selected ?? none;
        return box;
    }

    /// <summary>
    /// The first entry has a null guid. string.Equals treats two nulls as equal, so a task without
    /// an executor selects it. An unknown executor guid also falls back to it, which clears that
    /// executor on save.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.ComboBox PersonBox(System.Collections.Generic.IReadOnlyList<EvvaTro.Core.Contacts.Person> people, string? selectedGuid)
    {
        var items = new System.Collections.Generic.List<Choice> { new(null, "(не назначен)") };
        items.AddRange(people.Select(item => new Choice(item.Guid, item.DisplayName)));
        var selected = items.FirstOrDefault(item => string.Equals(item.Guid, selectedGuid, System.StringComparison.OrdinalIgnoreCase)) ?? items[0];
        var box = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Участник", MinWidth = 360, ItemsSource = items, DisplayMemberPath = nameof(Choice.Name) };
        box.SelectedItem = selected;
        return box;
    }

    /// <summary>
    /// One combo entry: a guid (null for the "none" entries) and its display text.
    /// </summary>
    private sealed record Choice(string? Guid, string Name);

    /// <summary>
    /// A code not in TaskPersonRoles.Assignable is inserted at the top with its label from
    /// TaskPersonRoles.Label, so the current role still shows and saves back unchanged.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.ComboBox RoleBox(int typeNum)
    {
        var items = EvvaTro.Core.Tasks.TaskPersonRoles.Assignable
            .Select(pair => new RoleChoice(pair.Item1, pair.Item2)).ToList();
        var selected = items.FirstOrDefault(item => item.Code == typeNum);
        if (selected is null)
        {
            selected = new RoleChoice(typeNum, EvvaTro.Core.Tasks.TaskPersonRoles.Label(typeNum));
            items.Insert(0, selected);
        }
        var box = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Роль", MinWidth = 360, ItemsSource = items, DisplayMemberPath = nameof(RoleChoice.Label) };
        box.SelectedItem = selected;
        return box;
    }

    /// <summary>
    /// One role entry: the numeric code written to ParticipantTypeNum and its display label.
    /// </summary>
    private sealed record RoleChoice(int Code, string Label);

    /// <summary>
    /// Пустое поле — день не задан; сегодняшний день не подставляется.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.CalendarDatePicker DateField(string header, System.DateOnly? value)
    {
        var picker = new Microsoft.UI.Xaml.Controls.CalendarDatePicker { Header = header, MinWidth = 360 };
        // The day is set at local midnight, and ToDateOnly reads it back through LocalDateTime, so
        // the same calendar day comes back.
        if (value is not null) picker.Date = new System.DateTimeOffset(value.Value.ToDateTime(System.TimeOnly.MinValue));
        return picker;
    }

    /// <summary>
    /// A cleared picker has a null Date and yields null.
    /// </summary>
    private static System.DateOnly? ToDateOnly(Microsoft.UI.Xaml.Controls.CalendarDatePicker picker)
        => picker.Date is { } date ? System.DateOnly.FromDateTime(date.LocalDateTime) : null;

    /// <summary>
    /// Uses the app's critical-fill theme brush; the text stays collapsed until a save fails.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock ErrorText() => new()
    {
        Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"],
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
    };
}
