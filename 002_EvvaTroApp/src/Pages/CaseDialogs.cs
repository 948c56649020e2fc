/*
 * Builds and shows the modal dialogs for creating and editing a case, adding a participant, and
 * adding or editing an event or a stage. Each public Show method creates its controls through the
 * shared private factories, stacks them with Form, wraps them with Dialog, and builds its result
 * inside the primary-button handler. Validation errors cancel the close and show a message in the
 * form's error block. The captured result is returned only when AppDialogs.ShowAsync reports the
 * primary button; every other outcome yields null. The case forms read their values through
 * ReadCase, which writes into a fresh or cloned CaseItem, so the caller's object is not modified.
 */
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Monitoring;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace EvvaTro.App.Pages;

/// <summary>ContentDialog-формы карточки дела.</summary>
internal static class CaseDialogs
{
    /// <summary>
    /// Opens an empty case form and returns the new case with the chosen client Guid, or null on
    /// cancel.
    /// </summary>
    public static async Task<CaseFormResult?> ShowCreateAsync(XamlRoot xamlRoot, IReadOnlyList<Person> people)
    {
        var title = Field("Название", "");
        var typeBox = TypeBox("lm.v1.other");
        var statusBox = StatusBox(CaseStatus.Opened);
        var number = Field("Номер в суде", "");
        var uid = Field("УИД", "");
        var link = Field("Ссылка на карточку суда", "");
        var start = DateField("Начало", null);
        var finish = DateField("Срок", null);
        var path = Field("Папка на диске", "");
        var persAccount = Field("Лицевой счёт", "");
        var debtBeg = DateField("Задолженность с", null);
        var debtEnd = DateField("Задолженность по", null);
        var basic = MoneyField("Основной долг", 0);
        var fine = MoneyField("Пени", 0);
        var overhaul = MoneyField("Капремонт", 0);
        var overhaulFine = MoneyField("Пени по капремонту", 0);
        var description = DescriptionBox("");
        // The personal-case switch starts off, so a new case gets AccessNum 1 unless the user
        // turns it on.
        var personal = new ToggleSwitch
        {
            Header = "Личное дело",
            OnContent = "Да",
            OffContent = "Нет",
            IsOn = false,
        };
        // Passing null preselects the no-client entry, so ClientPersonGuid stays null unless a
        // contact is picked.
        var clientBox = ClientBox(people, null);
        var error = ErrorText();
        var content = Form(title, typeBox, statusBox, number, uid, link,
            start, finish, path, persAccount, debtBeg, debtEnd,
            basic, fine, overhaul, overhaulFine, description, personal, clientBox, error);

        var dialog = Dialog(xamlRoot, "Новое дело", "Добавить", content);
        // Filled only by a successful primary click; the closure below writes it before the dialog
        // closes.
        CaseFormResult? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                // Hides the message from an earlier failed attempt before validating again.
                error.Visibility = Visibility.Collapsed;
                // With no existing case, ReadCase starts from a new CaseItem; it throws
                // CaseWriteException when the title is blank.
                var item = ReadCase(null, title, typeBox, statusBox, number, uid, description,
                    link, start, finish, path, persAccount, debtBeg, debtEnd, basic, fine,
                    overhaul, overhaulFine);
                // Switch on maps to AccessNum 0 and off maps to 1, the same mapping the edit form
                // reads back in ShowEditAsync.
                item.AccessNum = personal.IsOn ? 0 : 1;
                result = new CaseFormResult
                {
                    Case = item,
                    ClientPersonGuid = (clientBox.SelectedItem as PersonChoice)?.Guid,
                };
            }
            catch (Exception ex) when (ex is CaseWriteException or ArgumentException)
            {
                // Cancelling keeps the dialog open, so ShowAsync has not returned yet and the user
                // can correct the input.
                args.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        // The close button never runs the handler, so result is still null; the conditional still
        // returns null for any non-primary outcome.
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Дело из находки мониторинга: поля формы предзаполнены из снимка суда
    /// (номер, УИД, ссылка), над ними — стадии и события, выделенные из
    /// прогресса. Сохранение — через <see cref="CaseFormResult"/>.
    /// </summary>
    public static async Task<CaseFormResult?> ShowCreateFromFindingAsync(
        XamlRoot xamlRoot, MonitoringCrmCaseDraft draft, IReadOnlyList<Person> people)
    {
        // Throws before any control is built, because the headers and prefilled fields all read
        // from draft.
        ArgumentNullException.ThrowIfNull(draft);

        // One line of context: the court case number, then the court name.
        var source = new TextBlock
        {
            Text = $"{draft.CaseNumber} · {draft.CourtName}",
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        // Blank or whitespace participants are replaced by a fixed notice rather than shown as an
        // empty block.
        var participants = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(draft.Participants)
                ? "Участники в снимке не указаны."
                : draft.Participants,
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        // With no summary lines, an explanation is shown; otherwise a heading is followed by one
        // line per stage or event that will be added.
        var progressLines = draft.Progress.SummaryLines;
        var progress = new TextBlock
        {
            Text = progressLines.Count == 0
                ? "По снимку суда не удалось выделить стадии и события — их можно добавить на карточке дела."
                : "В дело будут добавлены:\n" + string.Join("\n", progressLines),
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        // Only title, type, status, number, UID, link and description are prefilled from
        // draft.Case; the form has no date, path or debt fields.
        var title = Field("Название", draft.Case.Title);
        var typeBox = TypeBox(draft.Case.Code);
        var statusBox = StatusBox(draft.Case.Status);
        var number = Field("Номер в суде", draft.Case.NumberInCourt);
        var uid = Field("УИД", draft.Case.Uid);
        var link = Field("Ссылка на карточку суда", draft.Case.Link);
        var description = DescriptionBox(draft.Case.Description);
        var clientBox = ClientBox(people, null);
        var error = ErrorText();
        var content = Form(source, participants, progress, title, typeBox, statusBox,
            number, uid, link, description, clientBox, error);

        var dialog = Dialog(xamlRoot, "Завести дело из находки", "Завести", content);
        CaseFormResult? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                error.Visibility = Visibility.Collapsed;
                // The nulls make ReadCase skip dates, path, account and debt amounts, so those
                // stay at a new CaseItem's defaults and nothing else from draft.Case is carried
                // over.
                var item = ReadCase(null, title, typeBox, statusBox, number, uid, description,
                    link, null, null, null, null, null, null, null, null, null, null);
                // The draft's progress is passed through unchanged so the caller can add those
                // stages and events together with the case.
                result = new CaseFormResult
                {
                    Case = item,
                    ClientPersonGuid = (clientBox.SelectedItem as PersonChoice)?.Guid,
                    Progress = draft.Progress,
                };
            }
            catch (Exception ex) when (ex is CaseWriteException or ArgumentException)
            {
                args.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Opens the form prefilled from existing and returns an edited copy; existing itself is not
    /// changed.
    /// </summary>
    public static async Task<CaseFormResult?> ShowEditAsync(
        XamlRoot xamlRoot, CaseItem existing, IReadOnlyList<Person> people)
    {
        var title = Field("Название", existing.Title);
        var typeBox = TypeBox(existing.Code);
        var statusBox = StatusBox(existing.Status);
        var number = Field("Номер в суде", existing.NumberInCourt);
        var uid = Field("УИД", existing.Uid);
        var link = Field("Ссылка на карточку суда", existing.Link);
        var start = DateField("Начало", existing.Start);
        var finish = DateField("Срок", existing.Finish);
        var path = Field("Папка на диске", existing.Path);
        var persAccount = Field("Лицевой счёт", existing.PersAccount);
        var debtBeg = DateField("Задолженность с", existing.DebtPeriodBegin);
        var debtEnd = DateField("Задолженность по", existing.DebtPeriodEnd);
        var basic = MoneyField("Основной долг", existing.BasicDebt);
        var fine = MoneyField("Пени", existing.FineDebt);
        var overhaul = MoneyField("Капремонт", existing.OverhaulDebt);
        var overhaulFine = MoneyField("Пени по капремонту", existing.OverhaulFineDebt);
        var description = DescriptionBox(existing.Description);
        // The current client is the first participant whose role CaseRoles.IsClient accepts; with
        // none, the value is null and ClientBox selects the no-client entry.
        var currentClient = existing.Participants
            .FirstOrDefault(item => CaseRoles.IsClient(item.Role))?.PersonGuid;
        var clientBox = ClientBox(people, currentClient);
        // AccessNum 0 means a personal case, matching the mapping used on save.
        var personal = existing.AccessNum == 0;
        var personalSwitch = new ToggleSwitch
        {
            Header = "Личное дело",
            OnContent = "Да",
            OffContent = "Нет",
            IsOn = personal,
        };
        // The starting state is kept so the save step can tell whether the user actually flipped
        // the switch.
        var initialPersonal = personalSwitch.IsOn;
        var error = ErrorText();
        var content = Form(title, typeBox, statusBox, number, uid, link,
            start, finish, path, persAccount, debtBeg, debtEnd,
            basic, fine, overhaul, overhaulFine, description, clientBox, personalSwitch, error);

        var dialog = Dialog(xamlRoot, "Изменить дело", "Сохранить", content);
        CaseFormResult? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                error.Visibility = Visibility.Collapsed;
                // Passing existing makes ReadCase start from a Clone, so the form's values go into
                // a new object.
                var item = ReadCase(existing, title, typeBox, statusBox, number, uid, description,
                    link, start, finish, path, persAccount, debtBeg, debtEnd, basic, fine,
                    overhaul, overhaulFine);
                // Access is written only when the switch changed: on gives 0, off gives 1, and
                // AccessAuthoritative is set to true. An untouched switch leaves the AccessNum
                // copied by Clone.
                if (personalSwitch.IsOn != initialPersonal)
                {
                    item.AccessNum = personalSwitch.IsOn ? 0 : 1;
                    item.AccessAuthoritative = true;
                }
                result = new CaseFormResult
                {
                    Case = item,
                    ClientPersonGuid = (clientBox.SelectedItem as PersonChoice)?.Guid,
                };
            }
            catch (Exception ex) when (ex is CaseWriteException or ArgumentException)
            {
                args.Cancel = true;
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
            }
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Returns a new case-participant link for caseGuid, or null when there are no contacts or the
    /// user cancels.
    /// </summary>
    public static async Task<CasePerson?> ShowAddParticipantAsync(
        XamlRoot xamlRoot, string caseGuid, IReadOnlyList<Person> people)
    {
        // With an empty contact list, the dialog shows only a tip and never builds the form.
        if (people.Count == 0)
        {
            await TipAsync(xamlRoot, "Нет контактов", "Сначала добавьте контакт в разделе «Контакты» — затем его можно привязать к делу.");
            return null;
        }

        var personBox = new ComboBox { Header = "Контакт", MinWidth = 360 };
        // Index 0 preselects the first contact, so the contact check below fails only if the
        // selection is cleared.
        personBox.ItemsSource = people.Select(item => new PersonChoice(item.Guid, item.DisplayName)).ToList();
        personBox.DisplayMemberPath = "Name";
        personBox.SelectedIndex = 0;

        var roleBox = new ComboBox { Header = "Роль", MinWidth = 360 };
        // Roles start unselected to force an explicit choice; the handler requires the selected
        // item to be a non-blank string.
        roleBox.ItemsSource = CaseRoles.Catalog;
        roleBox.PlaceholderText = "Выберите роль";
        roleBox.SelectedIndex = -1;

        var accessBox = new ComboBox { Header = "Доступ к делу", MinWidth = 360 };
        // Access is optional and starts unselected; see the mapping in the result below.
        accessBox.ItemsSource = AccessChoices;
        accessBox.DisplayMemberPath = "Label";
        accessBox.PlaceholderText = "Выберите уровень";
        accessBox.SelectedIndex = -1;

        var notes = Field("Заметка", "");
        var error = ErrorText();
        var content = Form(personBox, roleBox, accessBox, notes, error);

        var dialog = Dialog(xamlRoot, "Участник дела", "Добавить", content);
        CasePerson? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // The contact is checked before the role, so only one message shows at a time; each
            // failure cancels the close and returns early.
            if (personBox.SelectedItem is not PersonChoice choice || string.IsNullOrWhiteSpace(choice.Guid))
            {
                args.Cancel = true;
                error.Text = "Выберите контакт.";
                error.Visibility = Visibility.Visible;
                return;
            }

            if (roleBox.SelectedItem is not string role || string.IsNullOrWhiteSpace(role))
            {
                args.Cancel = true;
                error.Text = "Выберите роль.";
                error.Visibility = Visibility.Visible;
                return;
            }

            // Looks up the full contact by a case-insensitive Guid match, only to copy its avatar;
            // if none is found, AvatarUrl is null.
            var person = people.FirstOrDefault(item => string.Equals(item.Guid, choice.Guid, StringComparison.OrdinalIgnoreCase));
            var access = accessBox.SelectedItem as AccessChoice;
            // No access pick gives AvailableToPerson 0 with AccessChosen false; picking the first
            // entry also gives 0 but with AccessChosen true, so the caller can tell the two apart.
            // The second entry gives 1 and the third gives 2.
            result = new CasePerson
            {
                CaseGuid = caseGuid,
                PersonGuid = choice.Guid,
                Role = role,
                AvailableToPerson = access?.Level ?? 0,
                AccessChosen = access is not null,
                Notes = notes.Text,
                PersonName = choice.Name,
                AvatarUrl = person?.AvatarUrl,
            };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Adds an event when existing is null and edits it otherwise; when openCase is given, a
    /// secondary button lets the user jump to the case instead of saving.
    /// </summary>
    public static async Task<CaseEvent?> ShowEventAsync(
        XamlRoot xamlRoot, string caseGuid, CaseEvent? existing, Action? openCase = null)
    {
        // Works on a copy so that inserting an uncatalogued code below does not alter
        // EventCodeRef.Catalog.
        var catalog = EventCodeRef.Catalog.ToList();
        var currentEvent = catalog.FirstOrDefault(item =>
            string.Equals(item.Code, existing?.EventCode, StringComparison.OrdinalIgnoreCase));
        // An existing code missing from the catalog is resolved through Find and placed first, so
        // the combo can still show it as selected.
        if (currentEvent is null && !string.IsNullOrWhiteSpace(existing?.EventCode))
        {
            currentEvent = EventCodeRef.Find(existing.EventCode);
            catalog.Insert(0, currentEvent);
        }
        // New events default to the court_hearing entry; First throws if the catalog has no such
        // code.
        currentEvent ??= catalog.First(item => item.Code == "court_hearing");

        var codeBox = new ComboBox { Header = "Тип события", MinWidth = 360 };
        codeBox.ItemsSource = catalog;
        codeBox.DisplayMemberPath = "Label";
        codeBox.SelectedItem = currentEvent;

        // The outcome list depends on the event type, so it is filled for the starting type and
        // keeps the existing outcome.
        var outcomeBox = OutcomeBox(currentEvent.Code, existing?.OutcomeCode);
        // On a type change, the outcomes are refilled and the current outcome code is passed on.
        // If the new type does not list it, FillOutcomes appends it, so the choice is not lost.
        codeBox.SelectionChanged += (_, _) =>
        {
            var code = (codeBox.SelectedItem as EventCodeRef)?.Code;
            var selected = (outcomeBox.SelectedItem as OutcomeChoice)?.Code;
            FillOutcomes(outcomeBox, code, selected);
        };

        // Narrower than the other fields so the date, the all-day box and the time fit on one row.
        var date = DateField("Дата", existing?.EventDate);
        date.MinWidth = 220;

        // Checked unless existing has an EventAt with a non-zero time of day. For example, 14:30
        // leaves it unchecked, while midnight or no event counts as all day.
        var allDay = new CheckBox
        {
            Content = "Весь день",
            IsChecked = !(existing?.EventAt is { } eventTime && eventTime.TimeOfDay > TimeSpan.Zero),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The else branch runs only when allDay is unchecked, which by the rule above requires
        // existing.EventAt with a time. When all day, the picker shows 10:00 and is disabled.
        var time = new TimePicker
        {
            Header = "Время",
            ClockIdentifier = "24HourClock",
            MinuteIncrement = 15,
            Time = allDay.IsChecked == true ? new TimeSpan(10, 0, 0) : existing!.EventAt!.Value.TimeOfDay,
            IsEnabled = allDay.IsChecked != true,
        };
        // The time picker is enabled only while all-day is unchecked; on save, the checkbox alone
        // decides whether its value is used.
        allDay.Checked += (_, _) => time.IsEnabled = false;
        allDay.Unchecked += (_, _) => time.IsEnabled = true;

        // The first column takes the remaining width for the date; the checkbox and time picker
        // size to their content.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(date);
        Grid.SetColumn(allDay, 1);
        row.Children.Add(allDay);
        Grid.SetColumn(time, 2);
        row.Children.Add(time);

        // Reuses the multi-line description box with its header renamed.
        var notes = DescriptionBox(existing?.Notes);
        notes.Header = "Заметка";
        var planned = new ToggleSwitch
        {
            Header = "План (ещё не состоялось)",
            OnContent = "Да",
            OffContent = "Нет",
            IsOn = existing?.IsPlanned == true,
        };
        var error = ErrorText();
        var content = Form(codeBox, row, outcomeBox, planned, notes, error);

        var dialog = Dialog(xamlRoot, existing is null ? "Новое событие" : "Изменить событие",
            existing is null ? "Добавить" : "Сохранить", content);
        // The secondary button appears only when there is a case to open.
        if (openCase is not null)
        {
            dialog.SecondaryButtonText = "Открыть дело";
        }
        CaseEvent? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // The type is checked before the date; either failure cancels the close with its own
            // message.
            var code = (codeBox.SelectedItem as EventCodeRef)?.Code;
            var parsedDate = ToDateOnly(date);
            if (string.IsNullOrWhiteSpace(code))
            {
                args.Cancel = true;
                error.Text = "Укажите тип события.";
                error.Visibility = Visibility.Visible;
                return;
            }
            if (parsedDate is null)
            {
                args.Cancel = true;
                error.Text = "Укажите дату.";
                error.Visibility = Visibility.Visible;
                return;
            }
            // All-day events are stored at midnight, which the all-day rule above reads back as
            // all day. A picked 09:15 instead yields EventAt on the chosen date at 09:15.
            var timeOfDay = allDay.IsChecked == true ? TimeOnly.MinValue : TimeOnly.FromTimeSpan(time.Time);

            // An edit keeps its Guid, ActualDate, SourceType and SourceUrl. A new event gets a
            // fresh Guid and SourceType "user". A disabled outcome box saves no outcome.
            result = new CaseEvent
            {
                Guid = existing?.Guid ?? Guid.NewGuid().ToString(),
                CaseGuid = caseGuid,
                EventCode = code,
                EventAt = parsedDate.Value.ToDateTime(timeOfDay),
                Notes = notes.Text ?? "",
                IsPlanned = planned.IsOn,
                ActualDate = existing?.ActualDate,
                OutcomeCode = outcomeBox.IsEnabled ? (outcomeBox.SelectedItem as OutcomeChoice)?.Code : null,
                SourceType = existing?.SourceType ?? "user",
                SourceUrl = existing?.SourceUrl,
            };
        };
        // The primary handler does not run on the secondary button, so result is still null there.
        var dialogResult = await AppDialogs.ShowAsync(dialog);
        if (dialogResult == ContentDialogResult.Secondary)
        {
            // Opens the case and returns null, so the caller saves nothing.
            openCase?.Invoke();
            return null;
        }
        return dialogResult == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Adds or edits a court stage of the case; this form has no validation, so the primary button
    /// always closes it.
    /// </summary>
    public static async Task<CaseStage?> ShowStageAsync(XamlRoot xamlRoot, string caseGuid, CaseStage? existing)
    {
        var audits = StageInstanceOption.All;
        // Preselects the option whose Value equals existing's Instance, otherwise the first
        // option. A new stage's name is prefilled with that option's label.
        var defaultAudit = audits.FirstOrDefault(item => item.Value == existing?.Instance) ?? audits[0];
        var name = Field("Название", existing?.StageName ?? defaultAudit.Label);
        var instanceBox = new ComboBox { Header = "Инстанция", MinWidth = 360 };
        instanceBox.ItemsSource = audits;
        instanceBox.DisplayMemberPath = "Label";
        instanceBox.SelectedItem = defaultAudit;
        var begin = DateField("Начало", existing?.DateBegin);
        var end = DateField("Окончание", existing?.DateEnd);
        var number = Field("Номер в суде", existing?.NumberInCourt);
        var notes = DescriptionBox(existing?.Notes);
        notes.Header = "Заметка";
        var error = ErrorText();
        var content = Form(name, instanceBox, begin, end, number, notes, error);

        var dialog = Dialog(xamlRoot, existing is null ? "Новая стадия" : "Изменить стадию",
            existing is null ? "Добавить" : "Сохранить", content);
        CaseStage? result = null;
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var instance = (instanceBox.SelectedItem as StageInstanceOption)?.Value;
            // A blank or whitespace name falls back to the label of the selected instance, so a
            // stage never gets an empty name from this form.
            var enteredName = name.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(enteredName))
            {
                enteredName = StageInstanceOption.LabelFor(instance);
            }

            // The dates are optional and stay null when their pickers are empty; an edit keeps its
            // Guid.
            result = new CaseStage
            {
                Guid = existing?.Guid ?? Guid.NewGuid().ToString(),
                CaseGuid = caseGuid,
                StageName = enteredName,
                Instance = instance,
                DateBegin = ToDateOnly(begin),
                DateEnd = ToDateOnly(end),
                NumberInCourt = number.Text,
                Notes = notes.Text,
            };
        };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary ? result : null;
    }

    /// <summary>
    /// Passes through to AppDialogs so pages can show a tip through the same class.
    /// </summary>
    public static Task TipAsync(XamlRoot xamlRoot, string title, string message)
    {
        return AppDialogs.TipAsync(xamlRoot, title, message);
    }

    // --- helpers ----------------------------------------------------------

    private static CaseItem ReadCase(
        CaseItem? existing,
        TextBox title, ComboBox typeBox, ComboBox statusBox, TextBox number, TextBox uid,
        TextBox description, TextBox? link = null,
        CalendarDatePicker? start = null, CalendarDatePicker? finish = null,
        TextBox? path = null, TextBox? persAccount = null,
        CalendarDatePicker? debtBeg = null, CalendarDatePicker? debtEnd = null,
        NumberBox? basic = null, NumberBox? fine = null,
        NumberBox? overhaul = null, NumberBox? overhaulFine = null)
    {
        // Starts from a clone or a new item, so only the properties set below and those copied by
        // Clone appear in the result.
        var item = existing is null ? new CaseItem() : Clone(existing);
        item.Title = title.Text ?? "";
        // With no selection, falls back to the type code "lm.v1.other" and the Opened status, the
        // same defaults as a new form.
        item.Code = (typeBox.SelectedItem as CaseType)?.Code ?? "lm.v1.other";
        item.Status = (statusBox.SelectedItem as CaseStatusOption)?.Value ?? CaseStatus.Opened;
        item.NumberInCourt = number.Text ?? "";
        // Unlike the other text fields, Uid has no empty-string fallback, and neither does
        // PersAccount below.
        item.Uid = uid.Text;
        item.Description = description.Text ?? "";
        // A null control means the form does not show that field, so the value from the clone or
        // the new item is kept.
        if (link is not null) item.Link = link.Text ?? "";
        if (start is not null) item.Start = ToDateOnly(start);
        if (finish is not null) item.Finish = ToDateOnly(finish);
        if (path is not null) item.Path = path.Text ?? "";
        if (persAccount is not null) item.PersAccount = persAccount.Text;
        if (debtBeg is not null) item.DebtPeriodBegin = ToDateOnly(debtBeg);
        if (debtEnd is not null) item.DebtPeriodEnd = ToDateOnly(debtEnd);
        if (basic is not null) item.BasicDebt = ToMoney(basic);
        if (fine is not null) item.FineDebt = ToMoney(fine);
        if (overhaul is not null) item.OverhaulDebt = ToMoney(overhaul);
        if (overhaulFine is not null) item.OverhaulFineDebt = ToMoney(overhaulFine);

        // The title is checked after all fields are read, and whitespace counts as empty; the
        // dialogs catch the exception and show its message.
        if (string.IsNullOrWhiteSpace(item.Title))
        {
            throw new CaseWriteException("Укажите название дела.");
        }

        return item;
    }

    /// <summary>
    /// Copies the scalar case properties into a new instance, so edits made on the copy leave the
    /// source unchanged.
    /// </summary>
    private static CaseItem Clone(CaseItem source) => new()
    {
        Guid = source.Guid,
        Title = source.Title,
        Description = source.Description,
        Code = source.Code,
        Status = source.Status,
        BasicDebt = source.BasicDebt,
        FineDebt = source.FineDebt,
        OverhaulDebt = source.OverhaulDebt,
        OverhaulFineDebt = source.OverhaulFineDebt,
        DebtPeriodBegin = source.DebtPeriodBegin,
        DebtPeriodEnd = source.DebtPeriodEnd,
        PersAccount = source.PersAccount,
        Start = source.Start,
        Finish = source.Finish,
        Uid = source.Uid,
        NumberInCourt = source.NumberInCourt,
        Link = source.Link,
        Path = source.Path,
        AccessNum = source.AccessNum,
        CreatedAt = source.CreatedAt,
        UpdatedAt = source.UpdatedAt,
    };

    /// <summary>
    /// Makes the action button the default one, with a cancel button labelled "Отмена"; content is
    /// whatever Form produced.
    /// </summary>
    private static ContentDialog Dialog(XamlRoot xamlRoot, string title, string primary, UIElement content) => new()
    {
        Title = title,
        Content = content,
        PrimaryButtonText = primary,
        CloseButtonText = "Отмена",
        DefaultButton = ContentDialogButton.Primary,
        XamlRoot = xamlRoot,
    };

    /// <summary>
    /// The argument order is the top-to-bottom order on screen. The height is capped at 520 with
    /// vertical-only scrolling, so long case forms fit the dialog.
    /// </summary>
    private static ScrollViewer Form(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 12, MinWidth = 420 };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return new ScrollViewer
        {
            Content = panel,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// Null values become empty text, because callers pass possibly-null properties of existing
    /// items.
    /// </summary>
    private static TextBox Field(string header, string value) => new()
    {
        Header = header,
        Text = value ?? "",
    };

    private static TextBox DescriptionBox(string? value) => new()
    {
        Header = "Описание",
        Text = value ?? "",
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 72,
    };

    /// <summary>
    /// The selected item is whatever CaseType.Find returns for the code, including a null code for
    /// a new case.
    /// </summary>
    private static ComboBox TypeBox(string? code)
    {
        var current = CaseType.Find(code);
        var box = new ComboBox { Header = "Тип", MinWidth = 360 };
        box.ItemsSource = CaseType.Catalog;
        box.DisplayMemberPath = "Label";
        box.SelectedItem = current;
        return box;
    }

    /// <summary>
    /// An unknown status falls back to the first option.
    /// </summary>
    private static ComboBox StatusBox(CaseStatus status)
    {
        var current = CaseStatusOption.All.FirstOrDefault(item => item.Value == status) ?? CaseStatusOption.All[0];
        var box = new ComboBox { Header = "Статус", MinWidth = 360 };
        box.ItemsSource = CaseStatusOption.All;
        box.DisplayMemberPath = "Label";
        box.SelectedItem = current;
        return box;
    }

    /// <summary>
    /// Entry 0 has a null Guid and stands for no client. A null selectedGuid matches it directly,
    /// since string.Equals treats two nulls as equal; other Guids are matched case-insensitively.
    /// </summary>
    private static ComboBox ClientBox(IReadOnlyList<Person> people, string? selectedGuid)
    {
        var entries = new List<PersonChoice> { new(null, "(без клиента)") };
        entries.AddRange(people.Select(item => new PersonChoice(item.Guid, item.DisplayName)));
        var current = entries.FirstOrDefault(item =>
            string.Equals(item.Guid, selectedGuid, StringComparison.OrdinalIgnoreCase)) ?? entries[0];
        var box = new ComboBox { Header = "Клиент", MinWidth = 360 };
        box.ItemsSource = entries;
        box.DisplayMemberPath = "Name";
        box.SelectedItem = current;
        return box;
    }

    /// <summary>Поле суммы: NumberBox.</summary>
    private static NumberBox MoneyField(string header, decimal value) => new()
    {
        Header = header,
        Minimum = 0,
        SmallChange = 100,
        LargeChange = 1000,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        Value = (double)value,
        MinWidth = 360,
    };

    /// <summary>
    /// A cleared NumberBox reports NaN. NaN and negatives both become 0, so clearing a field saves
    /// 0m, while 1500.5 saves 1500.5m.
    /// </summary>
    private static decimal ToMoney(NumberBox box)
    {
        var value = box.Value;
        return double.IsNaN(value) || value < 0 ? 0 : (decimal)value;
    }

    /// <summary>
    /// Without a value, the picker is left empty. A date is shown as local midnight, and ToDateOnly
    /// reads it back as the same calendar day.
    /// </summary>
    private static CalendarDatePicker DateField(string header, DateOnly? value)
    {
        var picker = new CalendarDatePicker { Header = header, MinWidth = 360 };
        if (value is not null)
        {
            picker.Date = new DateTimeOffset(value.Value.ToDateTime(TimeOnly.MinValue));
        }

        return picker;
    }

    /// <summary>
    /// Converts through LocalDateTime so the day matches what DateField set; an empty picker gives
    /// null.
    /// </summary>
    private static DateOnly? ToDateOnly(CalendarDatePicker picker)
    {
        return picker.Date is { } date ? DateOnly.FromDateTime(date.LocalDateTime) : null;
    }

    /// <summary>
    /// Starts collapsed; the dialogs show it only when validation fails.
    /// </summary>
    private static TextBlock ErrorText() => new()
    {
        Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
        TextWrapping = TextWrapping.WrapWholeWords,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// A null Guid marks the no-client entry in ClientBox.
    /// </summary>
    private sealed record PersonChoice(string? Guid, string Name);

    /// <summary>
    /// Index order equals the stored level: 0 none, 1 view, 2 view and edit.
    /// </summary>
    private static readonly AccessChoice[] AccessChoices =
    [
        new(0, "Нет доступа"),
        new(1, "Просмотр"),
        new(2, "Просмотр и редактирование"),
    ];

    private sealed record AccessChoice(int Level, string Label);

    /// <summary>
    /// Creates the outcome combo and fills it for the given event type through the same routine
    /// used on type changes.
    /// </summary>
    private static ComboBox OutcomeBox(string? eventCode, string? outcomeCode)
    {
        var box = new ComboBox { Header = "Исход", MinWidth = 360 };
        box.DisplayMemberPath = "Label";
        FillOutcomes(box, eventCode, outcomeCode);
        return box;
    }

    private static void FillOutcomes(ComboBox box, string? eventCode, string? outcomeCode)
    {
        // The first entry, with a null code, means no outcome and is the fallback selection.
        var choices = new List<OutcomeChoice> { new(null, "без исхода") };
        choices.AddRange(EventCodeRef.Outcomes(eventCode)
            .Select(item => new OutcomeChoice(item.Code, item.Label)));
        // An outcome the type does not list is appended, with a label from ResolveOutcome or the
        // raw code, so saved data is never dropped from the list.
        if (!string.IsNullOrWhiteSpace(outcomeCode)
            && choices.All(item => !string.Equals(item.Code, outcomeCode, StringComparison.OrdinalIgnoreCase)))
        {
            var outcome = EventCodeRef.ResolveOutcome(eventCode, outcomeCode);
            choices.Add(new(outcomeCode, outcome?.Label ?? outcomeCode));
        }

        box.ItemsSource = choices;
        // Enabled when the type offers outcomes or a code was given. For a type with none and no
        // code, only the no-outcome entry remains and the box is disabled, so ShowEventAsync saves
        // null.
        box.IsEnabled = choices.Count > 1 || !string.IsNullOrWhiteSpace(outcomeCode);
        // Selects the case-insensitive match for outcomeCode, otherwise the no-outcome entry.
        box.SelectedItem = choices.FirstOrDefault(item =>
            string.Equals(item.Code, outcomeCode, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
        // A disabled box is forced back to the no-outcome entry.
        if (!box.IsEnabled)
        {
            box.SelectedItem = choices[0];
        }
    }

    /// <summary>
    /// A null Code marks the no-outcome entry.
    /// </summary>
    private sealed record OutcomeChoice(string? Code, string Label);
}
