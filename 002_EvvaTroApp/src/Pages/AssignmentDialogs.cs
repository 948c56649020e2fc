/*
 * Builds the WinUI dialogs for creating an assignment, viewing its card with lifecycle actions,
 * and opening its target page. Creation checks that a current actor and at least one executor
 * exist, then builds a request inside the primary-button handler and sends it to the local
 * assignment service only after the dialog closes with Primary. The card runs as a loop. Each pass
 * shows the item and offers buttons picked by AssignmentRules for the current person, runs the
 * chosen action through the host, then reloads the item so the next pass shows its new state.
 * Returning null ends the loop. Small helpers build the form layout, the inline error text and a
 * one-field text prompt.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvvaTro.App.Services;
using EvvaTro.Core.Assignments;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.Pages;

internal static class AssignmentDialogs
{
    // --- создание поручения -------------------------------------------------

    public static async Task<AssignmentItem?> ShowCreateAsync(XamlRoot xamlRoot, string targetType,
        string targetGuid, string targetLabel, IReadOnlyList<Person> people)
    {
        // The current person's guid is passed to CreateAsync as the author, so creation is refused
        // without it; returning null lets callers treat this like a cancel.
        if (!AppSession.Current.HasActor)
        {
            await TipAsync(xamlRoot, "Сначала выберите себя",
                "В настройках укажите карточку «Я в этой базе». Без неё поручение нельзя создать.");
            return null;
        }
        // Only natural persons become executors; other person types are dropped, and if none
        // remain the form is never shown.
        var executors = people.Where(p => p.Type == PersonType.Natural)
            .Select(p => new PersonChoice(p.Guid, p.DisplayName)).ToList();
        if (executors.Count == 0)
        {
            await TipAsync(xamlRoot, "Нет исполнителей",
                "Создайте контакт-человека в разделе «Контакты», затем поручите ему работу.");
            return null;
        }
        // The workspace path is read before the dialog opens and used after it closes, so the
        // request goes to the workspace that was current when the form was built.
        var workspacePath = LocalWorkspace.Current.FilePath;
        // SelectedIndex 0 preselects the first executor; the list is non-empty here because of the
        // check above.
        var executorBox = new ComboBox { Header = "Исполнитель", MinWidth = 360d,
            ItemsSource = executors, DisplayMemberPath = "Name", SelectedIndex = 0 };
        var due = new CalendarDatePicker { Header = "Срок", MinWidth = 360d };
        // Only the numeric Value (0, 1 or 2) reaches the request; the names are display text, and
        // index 0 makes 0 the default.
        var priorityBox = new ComboBox { Header = "Приоритет", MinWidth = 360d,
            ItemsSource = new List<PriorityChoice>
            {
                new(0, "Обычный"),
                new(1, "Повышенный"),
                new(2, "Срочно"),
            }, DisplayMemberPath = "Name", SelectedIndex = 0 };
        var message = new TextBox { Header = "Текст поручения", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 72d };
        var expected = new TextBox { Header = "Ожидаемый результат", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 56d };
        // Starts collapsed and is shown only when the primary handler rejects the input.
        var error = ErrorText();

        var form = Form(
            new TextBlock { Text = AssignmentTargetTypes.Label(targetType) + ": " + targetLabel,
                TextWrapping = TextWrapping.WrapWholeWords },
            executorBox, due, priorityBox, message, expected, error);

        var dialog = new ContentDialog { Title = "Новое поручение", Content = form,
            PrimaryButtonText = "Поручить", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = xamlRoot };
        // Set only when the primary handler finishes without an error; it stays null on cancel or
        // after a rejected click.
        AssignmentCreateRequest? request = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                error.Visibility = Visibility.Collapsed;
                // With nothing selected this throws, and the catch below turns that into the
                // inline error instead of a closed dialog.
                if (executorBox.SelectedItem is not PersonChoice chosen)
                    throw new AssignmentWriteException("Выберите исполнителя.");
                // The picker's DateTimeOffset goes through LocalDateTime so the calendar day the
                // user picked is kept, and an empty picker gives a null due date; a missing
                // priority selection falls back to 0.
                request = new AssignmentCreateRequest
                {
                    TargetType = targetType,
                    TargetGuid = targetGuid,
                    AssignedToGuid = chosen.Guid,
                    DueDate = due.Date is { } dueValue
                        ? DateOnly.FromDateTime(dueValue.LocalDateTime) : null,
                    Priority = (priorityBox.SelectedItem as PriorityChoice)?.Value
                        ?? 0,
                    Message = message.Text,
                    ExpectedResult = expected.Text,
                };
            }
            catch (Exception ex) when (ex is AssignmentWriteException or ArgumentException)
            {
                // Cancelling the click keeps the dialog open with the message under the form;
                // exceptions of other types are not caught here.
                args.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        // Both checks are needed: the dialog must close through Primary, and the handler must have
        // produced a request.
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary || request is null)
            return null;

        return await LocalAssignmentService.Current.CreateAsync(request,
            AppSession.Current.CurrentPersonGuid, workspacePath);
    }

    // --- карточка и действия жизненного цикла --------------------------------

    public static async Task ShowCardAsync(XamlRoot xamlRoot, AssignmentItem item,
        AssignmentsViewModelHost host)
    {
        // Each pass returns a refreshed item to reopen the card, or null to close it, so after an
        // accept the card reappears with the new status and buttons.
        AssignmentItem? current = item;
        while (current is not null)
            current = await ShowCardOnceAsync(xamlRoot, current, host);
    }

    // Возвращает поручение для повторного показа карточки или null, чтобы закрыть её.
    private static async Task<AssignmentItem?> ShowCardOnceAsync(XamlRoot xamlRoot,
        AssignmentItem item, AssignmentsViewModelHost host)
    {
        // Compared with AssignedToGuid for executor actions and with AssignedByGuid for revoking.
        var myPerson = AppSession.Current.CurrentPersonGuid;
        var details = new StackPanel { Spacing = 10d, MinWidth = 420d };
        // Target, executor, author, due date, priority and status are always shown; the other
        // lines appear only when their text is not blank.
        details.Children.Add(Line("Цель", item.TargetLine));
        if (!string.IsNullOrWhiteSpace(item.CaseLine)) details.Children.Add(Line("Дело", item.CaseLine));
        if (!string.IsNullOrWhiteSpace(item.Message)) details.Children.Add(Line("Текст поручения", item.Message));
        if (!string.IsNullOrWhiteSpace(item.ExpectedResult)) details.Children.Add(Line("Ожидаемый результат", item.ExpectedResult));
        details.Children.Add(Line("Исполнитель", item.AssignedToName));
        details.Children.Add(Line("Автор", item.AssignedByName));
        details.Children.Add(Line("Срок", item.DueLabel));
        details.Children.Add(Line("Приоритет", item.PriorityLabel));
        details.Children.Add(Line("Статус", item.StatusLabel));
        if (!string.IsNullOrWhiteSpace(item.RejectReason)) details.Children.Add(Line("Причина отклонения", item.RejectReason));
        if (!string.IsNullOrWhiteSpace(item.RevokeReason)) details.Children.Add(Line("Причина отзыва", item.RevokeReason));
        if (!string.IsNullOrWhiteSpace(item.CompletionNote)) details.Children.Add(Line("Заметка о выполнении", item.CompletionNote));
        var openTarget = new HyperlinkButton { Content = "Открыть цель" };
        details.Children.Add(openTarget);
        if (item.Events.Count > 0)
        {
            details.Children.Add(new TextBlock { Text = "История", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
                Margin = new Thickness(0d, 8d, 0d, 0d) });
            // Each history line reads "label — details · person · date", with blank parts left
            // out; an event with no details and no person becomes "label · date".
            foreach (var e in item.Events)
                details.Children.Add(new TextBlock { Text = $"{e.EventLabel}" +
                    (string.IsNullOrWhiteSpace(e.Details) ? "" : " — " + e.Details) +
                    (string.IsNullOrWhiteSpace(e.PersonName) ? "" : " · " + e.PersonName) + " · " +
                    e.EventDateLabel, TextWrapping = TextWrapping.WrapWholeWords,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
        }

        var dialog = new ContentDialog { Title = "Поручение",
            Content = new ScrollViewer { Content = details, MaxHeight = 520d,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Закрыть", XamlRoot = xamlRoot };
        // Hiding the card makes ShowAsync return None, which matches no branch below, so this pass
        // returns null and the loop ends before navigation.
        openTarget.Click += async (_, _) =>
        {
            dialog.Hide();
            await host.OpenTargetAsync(item);
        };
        // Accept takes precedence over Complete; if neither applies the primary text stays empty
        // and the dialog shows no primary button.
        if (AssignmentRules.CanAccept(item.Status, myPerson, item.AssignedToGuid))
            dialog.PrimaryButtonText = "Принять";
        else if (AssignmentRules.CanComplete(item.Status, myPerson, item.AssignedToGuid))
            dialog.PrimaryButtonText = "Выполнено";
        // Reject takes precedence over Revoke for the secondary button; an author who could also
        // revoke gets the link added below.
        if (AssignmentRules.CanReject(item.Status, myPerson, item.AssignedToGuid))
            dialog.SecondaryButtonText = "Отклонить";
        else if (AssignmentRules.CanRevoke(item.Status, myPerson, item.AssignedByGuid))
            dialog.SecondaryButtonText = "Отозвать";
        // Если вторая кнопка занята «Отклонить», отзыв доступен автору ссылкой.
        if (AssignmentRules.CanRevoke(item.Status, myPerson, item.AssignedByGuid)
            && dialog.SecondaryButtonText == "Отклонить")
        {
            // The link hides the card, which closes the card loop, then prompts and revokes on its
            // own; the card is not reopened afterwards.
            var revoke = new HyperlinkButton { Content = "Отозвать" };
            details.Children.Add(revoke);
            revoke.Click += async (_, _) =>
            {
                dialog.Hide();
                // The prompt starts with the default reason, and a blank answer falls back to that
                // same text.
                var revokeReason = await PromptAsync(xamlRoot, "Отозвать поручение",
                    "Причина отзыва", confirm: "Отозвать", preset: "Отозвано автором");
                if (revokeReason is null) return;
                try { await host.RevokeAsync(item, string.IsNullOrWhiteSpace(revokeReason) ? "Отозвано автором" : revokeReason); }
                catch (Exception ex) { await TipAsync(xamlRoot, "Не удалось изменить поручение", ex.Message); }
            };
        }

        // The button text is checked after the dialog closes because the result alone does not say
        // which action the button carried.
        var result = await AppDialogs.ShowAsync(dialog);
        try
        {
            if (result == ContentDialogResult.Primary && dialog.PrimaryButtonText == "Принять")
            {
                await host.AcceptAsync(item);
                // Reloading by guid gives the next card pass the updated status, events and
                // buttons.
                return await LocalAssignmentService.Current.GetAsync(item.Guid);
            }
            if (result == ContentDialogResult.Primary && dialog.PrimaryButtonText == "Выполнено")
            {
                var note = await PromptAsync(xamlRoot, "Отметить выполненным",
                    "Заметка (необязательно)", confirm: "Сохранить");
                // Cancelling the note prompt returns the unchanged item, so the card reopens with
                // nothing saved.
                if (note is null) return item;
                // A blank note is stored as null.
                await host.CompleteAsync(item, string.IsNullOrWhiteSpace(note) ? null : note);
                return await LocalAssignmentService.Current.GetAsync(item.Guid);
            }
            if (result == ContentDialogResult.Secondary && dialog.SecondaryButtonText == "Отклонить")
            {
                var reason = await PromptAsync(xamlRoot, "Причина отклонения",
                    "Почему поручение невыполнимо", confirm: "Отклонить");
                if (reason is null) return item;
                // A blank rejection reason is sent as null, while revoking below substitutes a
                // default text.
                await host.RejectAsync(item, string.IsNullOrWhiteSpace(reason) ? null : reason);
                return await LocalAssignmentService.Current.GetAsync(item.Guid);
            }
            if (result == ContentDialogResult.Secondary && dialog.SecondaryButtonText == "Отозвать")
            {
                var revokeReason = await PromptAsync(xamlRoot, "Отозвать поручение",
                    "Причина отзыва", confirm: "Отозвать", preset: "Отозвано автором");
                if (revokeReason is null) return item;
                await host.RevokeAsync(item, string.IsNullOrWhiteSpace(revokeReason) ? "Отозвано автором" : revokeReason);
                return await LocalAssignmentService.Current.GetAsync(item.Guid);
            }
        }
        catch (Exception ex)
        {
            // A failed action shows its message and falls through to null, which closes the card.
            await TipAsync(xamlRoot, "Не удалось изменить поручение", ex.Message);
        }
        // Close, a hidden dialog, or a result with no matching action all close the card.
        return null;
    }

    /// <summary>Создать поручение из контекстного меню страницы-цели и сообщить о результате.</summary>
    public static async Task CreateFromTargetAsync(XamlRoot xamlRoot, string targetType,
        string targetGuid, string targetLabel)
    {
        // Without a XamlRoot no dialog can be shown, so nothing happens.
        if (xamlRoot is null)
            return;
        if (string.IsNullOrWhiteSpace(targetGuid))
        {
            await TipAsync(xamlRoot, "Поручить", "Цель не найдена или уже удалена.");
            return;
        }
        try
        {
            // Loads every person; ShowCreateAsync keeps only natural persons as executors.
            var people = await LocalPersonService.Current.ListAsync();
            var created = await ShowCreateAsync(xamlRoot, targetType, targetGuid, targetLabel, people);
            // A null result means the user cancelled or creation was blocked, and that case shows
            // no confirmation.
            if (created is not null)
                await TipAsync(xamlRoot, "Поручение создано", $"«{created.TargetLine}» → {created.AssignedToName}.");
        }
        catch (Exception ex)
        {
            await TipAsync(xamlRoot, "Не удалось поручить", ex.Message);
        }
    }

    public static Task TipAsync(XamlRoot xamlRoot, string title, string message)
        => AppDialogs.TipAsync(xamlRoot, title, message);

    // --- перейти к цели ------------------------------------------------------

    public static async Task OpenTargetAsync(XamlRoot xamlRoot, Frame? frame, AssignmentItem item)
    {
        // Navigation needs a frame; without one the call does nothing.
        if (frame is null) return;
        // The guarded labels come first because each shares its type with a plain label below and
        // must win when its condition holds. A task counts as missing when its label is blank but
        // its guid is set; a case counts as missing when both its case guid and label are blank.
        switch (item.TargetType)
        {
            case "task" when string.IsNullOrWhiteSpace(item.TargetLabel)
                           && !string.IsNullOrWhiteSpace(item.TargetGuid):
                await AssignmentDialogs.TipAsync(xamlRoot, "Цель", "Задача не найдена или удалена.");
                return;
            case "case" when string.IsNullOrWhiteSpace(item.TargetCaseGuid)
                           && string.IsNullOrWhiteSpace(item.TargetLabel):
                await AssignmentDialogs.TipAsync(xamlRoot, "Цель", "Дело не найдено или удалено.");
                return;
            case "case_stage" when string.IsNullOrWhiteSpace(item.TargetCaseGuid):
                await AssignmentDialogs.TipAsync(xamlRoot, "Цель", "Стадия или родительское дело не найдены.");
                return;
            case "task":
                frame.Navigate(typeof(TasksPage), item.TargetGuid);
                return;
            case "case":
                frame.Navigate(typeof(CaseDetailPage), item.TargetGuid);
                return;
            case "case_stage":
                // A stage opens its parent case's page, so TargetCaseGuid is passed, not
                // TargetGuid; the guard above handles a blank one.
                frame.Navigate(typeof(CaseDetailPage), item.TargetCaseGuid);
                return;
            default:
                await AssignmentDialogs.TipAsync(xamlRoot, "Цель", "Этот тип цели приложение пока не открывает.");
                return;
        }
    }

    // --- прочее --------------------------------------------------------------

    private static async Task<string?> PromptAsync(XamlRoot xamlRoot, string title, string header,
        string confirm, string? preset = null)
    {
        // A null preset starts the box empty.
        var box = new TextBox { Header = header, Text = preset ?? "", AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinWidth = 360d, MinHeight = 64d };
        var dialog = new ContentDialog { Title = title, Content = box,
            PrimaryButtonText = confirm, CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = xamlRoot };
        // Returns the text, or "" if it is null, on Primary and null otherwise, so callers can
        // tell a cancel (null) from an empty answer ("").
        return await AppDialogs.ShowQueuedAsync(dialog) == ContentDialogResult.Primary
            ? (box.Text ?? "") : null;
    }

    private static TextBlock Line(string label, string value)
        => new() { Text = label + ": " + value, TextWrapping = TextWrapping.WrapWholeWords };

    /// <summary>
    /// The stack scrolls vertically once it passes 520 pixels; horizontal scrolling is disabled so
    /// wide text wraps to the dialog width.
    /// </summary>
    private static ScrollViewer Form(params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 12d, MinWidth = 420d };
        foreach (var child in children) stack.Children.Add(child);
        return new ScrollViewer { Content = stack, MaxHeight = 520d,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Uses the theme's critical-fill brush and starts collapsed until a validation message is set.
    /// </summary>
    private static TextBlock ErrorText() => new()
    {
        Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        TextWrapping = TextWrapping.WrapWholeWords,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Both records are shown through DisplayMemberPath "Name"; the Guid or Value is read back from
    /// SelectedItem when the request is built.
    /// </summary>
    private sealed record PersonChoice(string Guid, string Name);
    private sealed record PriorityChoice(int Value, string Name);
}
