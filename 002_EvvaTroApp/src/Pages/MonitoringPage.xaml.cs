/*
 * Displays and drives local court monitoring through a shared service singleton. The page
 * subscribes to the service's StateChanged event while it is loaded. Each refresh rebuilds the
 * bound counters, texts and four observable row lists in RefreshFromService, which ends with
 * Bindings.Update. User actions call the service and then rely on StateChanged or SetBusy to
 * redraw: editing requests in a code-built dialog, running all or one request, stopping a run,
 * removing requests, opening case links, creating a CRM case from a finding, and pausing. Two
 * cancellation sources are shared: _pageCancellation is cancelled on unload and recreated on the
 * next load, and _runCancellation is linked to it so the stop button can cancel just the current
 * run.
 */
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Monitoring;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace EvvaTro.App.Pages;

public sealed partial class MonitoringPage : Page
{
    /// <summary>
    /// Service and session are read once from their static Current instances when the page is
    /// constructed and are never replaced.
    /// </summary>
    private readonly LocalCourtMonitoringService _monitoring = LocalCourtMonitoringService.Current;
    private readonly AppSession _session = AppSession.Current;
    /// <summary>
    /// Non-null only while this page awaits RunAllAsync or RunRequestAsync. It is linked to
    /// _pageCancellation, so leaving the page cancels the run as well, and it is cleared in finally
    /// only if it still points to the same source.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Cancelled in Page_Unloaded. A cancelled source cannot be reset, so Page_Loaded replaces it
    /// before the page starts new work.
    /// </summary>
    private CancellationTokenSource _pageCancellation = new();
    /// <summary>
    /// Tab requested through navigation, either "cases" or "requests". It stays set until the
    /// SectionBar actually accepts the selection; null means nothing is pending, despite the
    /// non-nullable declaration.
    /// </summary>
    private string _pendingTab = null!;
    /// <summary>
    /// Tag of the checked event filter toggle. "changes" and "errors" narrow the timeline, and any
    /// other value shows every event.
    /// </summary>
    private string _eventFilter = "all";
    /// <summary>
    /// Tag of the selected SectionBar item; ApplySectionVisibility makes only the matching section
    /// visible.
    /// </summary>
    private string _activeTab = "summary";
    /// <summary>
    /// True while this page runs a check. It turns the run button into a stop button, disables
    /// request editing, and makes ShowRequestEditorAsync and RunOneAsync return at once.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Keeps subscribe and unsubscribe paired when Loaded and Unloaded fire more than once, so the
    /// handler is never attached twice.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Set to 1 while a refresh sits in the dispatcher queue and has not started. StateChanged is
    /// marshalled through DispatcherQueue, so the flag is read and written only through
    /// Interlocked.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// These bound properties raise no change notification. RefreshFromService and
    /// SectionBar_SelectionChanged push their new values to the x:Bind bindings by calling
    /// Bindings.Update.
    /// </summary>
    public bool CanRun { get; private set; }
    public Visibility EmptyStateVisibility { get; private set; }
    public Visibility RequestsEmptyVisibility { get; private set; }
    public Visibility CasesEmptyVisibility { get; private set; }
    public Visibility SummarySectionVisibility { get; private set; }

    /// <summary>
    /// The four collections are updated in place by SyncRows, so rows whose Signature is unchanged
    /// keep their existing item instances.
    /// </summary>
    public ObservableCollection<MonitoringTimelineItem> TimelineItems { get; } = [];

    public ObservableCollection<MonitoringRequestViewItem> RequestItems { get; } = [];

    public ObservableCollection<MonitoringCaseViewItem> CaseItems { get; } = [];

    public ObservableCollection<MonitoringErrorViewItem> ErrorItems { get; } = [];

    public string AttentionCountText { get; private set; } = "0";
    public string ChangesCountText { get; private set; } = "0";
    public string HearingChangesCountText { get; private set; } = "0";
    public string TrackedCasesCountText { get; private set; } = "0";
    public string NoChangesCountText { get; private set; } = "0";
    /// <summary>
    /// Filter captions hold a label and a count separated by two spaces; they are rebuilt on every
    /// refresh.
    /// </summary>
    public string AllEventsFilterText { get; private set; } = "Все события  0";
    public string ChangesFilterText { get; private set; } = "Изменения  0";
    public string ErrorsFilterText { get; private set; } = "Ошибки  0";
    public string ActiveRequestsCountText { get; private set; } = "0";
    public string NextCheckText { get; private set; } = "не запланирована";
    public string LastCheckText { get; private set; } = "ещё не было";
    public string UpdatedText { get; private set; } = "локально";
    public string ErrorCountText { get; private set; } = "0 активных";
    public string NoChangeSummaryText { get; private set; } = "Проверок без изменений пока нет";
    public string LastCheckSummaryText { get; private set; } = "Добавьте запрос для первой проверки";
    public bool CanEditRequests { get; private set; } = true;
    /// <summary>
    /// The RunAction texts and glyph are switched as one set between their run and stop forms in
    /// RefreshFromService.
    /// </summary>
    public string RunActionText { get; private set; } = "Запустить сейчас";
    public string RunActionGlyph { get; private set; } = "\uE768";
    public string RunAllActionText { get; private set; } = "Запустить все запросы";
    public Visibility TimelineVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility NoChangeSummaryVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility RequestsListVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility CasesListVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility RequestsSectionVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility CasesSectionVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility SettingsSectionVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility ErrorsVisibility { get; private set; } = Visibility.Collapsed;
    public Visibility BusyVisibility { get; private set; } = Visibility.Collapsed;

    public MonitoringPage()
    {
        InitializeComponent();
        // Emptying these collections makes the next SyncRows add freshly built rows. Otherwise
        // rows with an equal Signature would be kept together with their old brushes.
        ActualThemeChanged += (_, _) =>
        {
            // Timeline, кабинеты и статусы запросов содержат уже окрашенные
            // кисти. На смене темы их нужно заново материализовать.
            RequestItems.Clear();
            CaseItems.Clear();
            TimelineItems.Clear();
            RefreshFromService();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only "cases" and "requests" are honoured; any other parameter leaves the current
        // section. If the bar is not ready yet, the tab stays pending for Page_Loaded.
        if (e.Parameter is string tab && (tab == "cases" || tab == "requests"))
        {
            _pendingTab = tab;
            TryApplyPendingTab();
        }
    }

    /// <summary>
    /// Returns without doing anything when nothing is pending, and drops tab names it does not
    /// know.
    /// </summary>
    private void TryApplyPendingTab()
    {
        if (_pendingTab is null) return;

        SelectorBarItem? target = _pendingTab switch
        {
            "cases" => SectionCases,
            "requests" => SectionRequests,
            _ => null
        };

        if (target is null)
        {
            _pendingTab = null!;
            return;
        }

        // Setting SelectedItem raises SectionBar_SelectionChanged, which switches the visible
        // section.
        SectionBar.SelectedItem = target;

        // Clears the pending tab only once the bar really holds the target, so a selection the bar
        // refused is retried after Page_Loaded refreshes.
        if (SectionBar.SelectedItem == target)
        {
            _pendingTab = null!;
        }
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // A source cancelled by an earlier Unloaded would cancel every new operation at once, so
        // it is disposed and replaced.
        if (_pageCancellation.IsCancellationRequested)
        {
            _pageCancellation.Dispose();
            _pageCancellation = new CancellationTokenSource();
        }

        if (!_subscribed)
        {
            _monitoring.StateChanged += Monitoring_StateChanged;
            _subscribed = true;
        }

        try
        {
            // Initialization runs on every load. A failure reported through InitializationError,
            // rather than thrown, opens the info bar, and the page still refreshes with whatever
            // state the service holds.
            await _monitoring.InitializeAsync(_pageCancellation.Token);
            if (!string.IsNullOrWhiteSpace(_monitoring.InitializationError))
            {
                PrivacyInfo.Title = "История мониторинга не загружена";
                PrivacyInfo.Message = _monitoring.InitializationError;
                PrivacyInfo.IsOpen = true;
            }
            RefreshFromService();
            TryApplyPendingTab();
        }
        catch (OperationCanceledException)
        {
            // Ушли со страницы.
        }
        catch (Exception ex)
        {
            // Any other failure is shown as a tip; the page stays subscribed and keeps its
            // previous contents.
            await TipAsync("Не удалось открыть мониторинг", ex.Message);
        }
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first stops queued state changes from starting new refreshes after the
        // page has left.
        if (_subscribed)
        {
            _monitoring.StateChanged -= Monitoring_StateChanged;
            _subscribed = false;
        }

        // Cancels the run on its own token and then every page-level operation, including dialogs
        // that are saving and the service initialization.
        _runCancellation?.Cancel();
        _pageCancellation.Cancel();
    }

    private void Monitoring_StateChanged(object? sender, EventArgs e)
    {
        // If a refresh is already queued, this event is dropped. The queued refresh reads the full
        // current state anyway, so nothing is lost.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1)
        {
            // Планировщик, постоянно поставляющий новые диагностические или
            // плановые строки, не должен создавать неограниченную очередь UI.
            return;
        }

        // The flag is reset before the refresh runs, so events that arrive during the refresh can
        // queue one more pass.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            Interlocked.Exchange(ref _refreshQueued, 0);
            RefreshFromService();
        }))
        {
            // TryEnqueue returns false when the dispatcher queue is shutting down. The flag is
            // cleared then, so later events are not swallowed forever.
            Interlocked.Exchange(ref _refreshQueued, 0);
        }
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // The "по УИД" and "по параметрам" buttons carry the editor's kind index in their Tag.
        await ShowRequestEditorAsync(null, sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var kind) ? kind : 0);
    }

    private async void EditRequest_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the request Id as text; unparseable values are ignored.
        if (sender is not FrameworkElement { Tag: string value } || !Guid.TryParse(value, out var requestId))
        {
            return;
        }

        // Reads the service's current list, so a request removed in the meantime makes the click
        // do nothing.
        var existing = _monitoring.GetRequests().FirstOrDefault(item => item.Id == requestId);
        if (existing is null)
        {
            return;
        }

        await ShowRequestEditorAsync(existing);
    }

    /// <summary>
    /// Builds the editor form in code and saves from inside PrimaryButtonClick, so validation
    /// errors keep the dialog open. Returns the saved request, or null when busy, without a
    /// XamlRoot, cancelled, closed or failed.
    /// </summary>
    private async Task<LocalMonitoringRequest?> ShowRequestEditorAsync(LocalMonitoringRequest? existing, int newKind = 0)
    {
        if (_isBusy || XamlRoot is null)
        {
            return null;
        }

        var isEdit = existing is not null;

        var typeBox = new ComboBox
        {
            Header = "Тип запроса",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "По ссылке", "По УИД", "По параметрам" },
            SelectedIndex = existing?.Kind switch
            {
                MonitoringRequestKind.Uid => 1,
                MonitoringRequestKind.FilterSearch => 2,
                _ => existing is null ? newKind : 0
            }
        };

        var titleBox = new TextBox
        {
            Header = "Название",
            PlaceholderText = "Можно оставить пустым — приложение подставит название",
            Text = existing?.Title ?? ""
        };
        var descriptionBox = new TextBox
        {
            Header = "Описание",
            PlaceholderText = "Необязательно",
            Text = existing?.Description ?? "",
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MaxHeight = 100
        };
        var urlBox = new TextBox
        {
            Header = "Ссылка на карточку дела",
            PlaceholderText = "https://...",
            Text = existing?.FilterDirectCaseUrl ?? "",
            TextWrapping = TextWrapping.Wrap
        };
        var uidBox = new TextBox
        {
            Header = "Уникальный идентификатор дела (УИД)",
            PlaceholderText = "77RS0001-02-2025-001234-56",
            Text = existing?.FilterUid ?? ""
        };
        var participantBox = new TextBox
        {
            Header = "Участник",
            PlaceholderText = "ФИО или наименование организации",
            Text = existing?.FilterPerson ?? ""
        };
        var courtNameBox = new TextBox
        {
            Header = "Суд",
            PlaceholderText = "Необязательно",
            Text = existing?.FilterCourtName ?? ""
        };
        var courtUrlBox = new TextBox
        {
            Header = "Адрес сайта суда",
            PlaceholderText = "Например, https://www.mos-gorsud.ru/rs/tverskoj",
            Text = existing?.FilterCourtUrl ?? "",
            TextWrapping = TextWrapping.Wrap
        };
        // A null stored date leaves the picker empty, and its placeholder reads as no limit.
        var dateFrom = new CalendarDatePicker
        {
            Header = "Дата регистрации с",
            Date = existing?.FilterDateStart is { } evidenceStartDate
                ? new DateTimeOffset(evidenceStartDate)
                : null,
            PlaceholderText = "Не ограничивать"
        };
        var dateTo = new CalendarDatePicker
        {
            Header = "Дата регистрации по",
            Date = existing?.FilterDateStop is { } evidenceStopDate
                ? new DateTimeOffset(evidenceStopDate)
                : null,
            PlaceholderText = "Не ограничивать"
        };
        var caseTypeBox = new ComboBox
        {
            Header = "Тип судопроизводства",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[]
            {
                "Все типы",
                "Административное",
                "Гражданское",
                "Уголовное",
                "Об административных правонарушениях",
                "Иные материалы",
                "Производство по материалам"
            },
            SelectedIndex = existing?.FilterCaseType is >= 1 and <= 6
                ? existing.FilterCaseType!.Value
                : 0
        };
        var activeBox = new CheckBox
        {
            Content = "Запрос активен",
            IsChecked = existing?.IsActive ?? true
        };
        var intervalBox = new ComboBox
        {
            Header = "Автоматически на этом компьютере",
            ItemsSource = LocalMonitoringSchedule.Options,
            DisplayMemberPath = nameof(LocalMonitoringSchedule.Label),
            SelectedItem = LocalMonitoringSchedule.Options.First(item => item.Minutes == LocalMonitoringSchedule.Normalize(existing?.IntervalMinutes ?? 0)),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Save errors are shown here inside the dialog instead of in a separate tip.
        var errorText = new TextBlock
        {
            Foreground = MonitoringBrushes.Error,
            TextWrapping = TextWrapping.WrapWholeWords,
            Visibility = Visibility.Collapsed
        };

        // The three field groups are all added to the form, and UpdateKindVisibility shows only
        // the one for the selected kind.
        var linkFields = new StackPanel { Spacing = 12 };
        linkFields.Children.Add(urlBox);
        linkFields.Children.Add(new TextBlock
        {
            Text = "Поддерживаются карточки mos-gorsud.ru, mos-sud.ru, *.sudrf.ru и vsrf.ru. kad.arbitr.ru пока требует ручного импорта.",
            TextWrapping = TextWrapping.WrapWholeWords
        });

        var uidFields = new StackPanel { Spacing = 12 };
        uidFields.Children.Add(uidBox);
        uidFields.Children.Add(new TextBlock
        {
            Text = "Для Москвы проверяются mos-gorsud, mos-sud, 2-й КСОЮ и ВС РФ; для остальных регионов — девять КСОЮ и ВС РФ.",
            TextWrapping = TextWrapping.WrapWholeWords
        });

        var filterFields = new StackPanel { Spacing = 12 };
        filterFields.Children.Add(participantBox);
        filterFields.Children.Add(courtNameBox);
        filterFields.Children.Add(courtUrlBox);
        // A two-column grid places the "from" and "to" pickers side by side.
        var datesGrid = new Grid { ColumnSpacing = 10 };
        datesGrid.ColumnDefinitions.Add(new ColumnDefinition());
        datesGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(dateTo, 1);
        datesGrid.Children.Add(dateFrom);
        datesGrid.Children.Add(dateTo);
        filterFields.Children.Add(datesGrid);
        filterFields.Children.Add(caseTypeBox);
        filterFields.Children.Add(new TextBlock
        {
            Text = "Автоматический поиск по параметрам пока выполняется на mos-gorsud.ru. Короткая форма mos-sud не умеет ограничивать поиск конкретным участком; региональные sudrf будут подключаться отдельно.",
            TextWrapping = TextWrapping.WrapWholeWords
        });

        // Called once to set the initial state and again on every type change.
        void UpdateKindVisibility()
        {
            linkFields.Visibility = typeBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            uidFields.Visibility = typeBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            filterFields.Visibility = typeBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        typeBox.SelectionChanged += (_, _) => UpdateKindVisibility();
        UpdateKindVisibility();

        var content = new StackPanel
        {
            Spacing = 12,
            MinWidth = 520
        };
        content.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Title = "Локальное выполнение",
            Message = "Условия поиска и карточки сохраняются в SQLite на этом компьютере. Запрос уходит непосредственно на сайт выбранного суда, без промежуточных сервисов."
        });
        content.Children.Add(typeBox);
        content.Children.Add(titleBox);
        content.Children.Add(descriptionBox);
        content.Children.Add(linkFields);
        content.Children.Add(uidFields);
        content.Children.Add(filterFields);
        content.Children.Add(intervalBox);
        content.Children.Add(activeBox);
        content.Children.Add(errorText);

        // Captured by the save handler; stays null unless a save finishes without an exception.
        LocalMonitoringRequest? savedRequest = null;

        // The scroll viewer caps the form height so the long parameter form fits on smaller
        // windows.
        var scroll = new ScrollViewer
        {
            Content = content,
            MaxHeight = 650,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled
        };

        var dialog = new ContentDialog
        {
            Title = isEdit ? "Изменить локальный запрос" : "Добавить запрос в локальный мониторинг",
            Content = scroll,
            PrimaryButtonText = isEdit ? "Сохранить" : "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // ContentDialog на PrimaryButtonClick разрешает асинхронную обработку
        // только через отсрочку закрытия. Ошибку оставляем внутри диалога, чтобы
        // пользователь мог исправить поле и повторить попытку.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The dialog waits for the deferral, which is completed in finally, before deciding
            // whether to close.
            var deferral = args.GetDeferral();
            try
            {
                // Disabling the button prevents a second save while the first one is still
                // awaited.
                dialog.IsPrimaryButtonEnabled = false;
                errorText.Visibility = Visibility.Collapsed;
                var selectedSchedule = intervalBox.SelectedItem as LocalMonitoringSchedule;
                // No selected schedule means 0 minutes.
                var intervalMinutes = selectedSchedule?.Minutes
                    ?? 0;
                // Mirrors the index mapping used when the form was built.
                var kind = typeBox.SelectedIndex switch
                {
                    1 => MonitoringRequestKind.Uid,
                    2 => MonitoringRequestKind.FilterSearch,
                    _ => MonitoringRequestKind.DirectUrl
                };
                // Text from hidden field groups is sent too, whatever kind is selected. CourtCode
                // has no field here, so it keeps the existing value or is empty.
                var draft = new MonitoringRequestDraft
                {
                    Kind = kind,
                    Title = titleBox.Text,
                    Description = descriptionBox.Text,
                    DirectCaseUrl = urlBox.Text,
                    Uid = uidBox.Text,
                    Participant = participantBox.Text,
                    CourtCode = existing?.FilterCourtCode ?? "",
                    CourtName = courtNameBox.Text,
                    CourtUrl = courtUrlBox.Text,
                    RegistrationDateFrom = dateFrom.Date?.Date,
                    RegistrationDateTo = dateTo.Date?.Date,
                    CaseType = caseTypeBox.SelectedIndex <= 0 ? null : caseTypeBox.SelectedIndex,
                    IsActive = activeBox.IsChecked == true
                };

                // On success args.Cancel stays false, so the dialog closes once the deferral
                // completes.
                savedRequest = isEdit
                    ? await _monitoring.UpdateRequestAsync(existing!.Id, draft, intervalMinutes, _pageCancellation.Token)
                    : await _monitoring.AddRequestAsync(draft, intervalMinutes, _pageCancellation.Token);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
            {
                // Expected validation and storage failures keep the dialog open and show the
                // message so the field can be corrected.
                args.Cancel = true;
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, for example from leaving the page, lets the dialog close;
                // savedRequest stays null.
                args.Cancel = false;
            }
            catch (Exception ex)
            {
                // Unexpected failures also keep the dialog open, with a prefix that says the save
                // failed.
                args.Cancel = true;
                errorText.Text = "Не удалось сохранить локальный запрос: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs on every path, so the button is usable again if the dialog stays open.
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await AppDialogs.ShowAsync(dialog);
        // The dialog result itself is not used: a successful save is detected only through
        // savedRequest.
        return savedRequest;
    }

    /// <summary>
    /// One button serves both actions. It stops when a check is running, either started by this
    /// page or running in the service, and otherwise runs every request.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _monitoring.IsChecking)
        {
            // Read before cancelling, so a second click during an ongoing stop does not show the
            // stop tip again.
            var alreadyStopping = _monitoring.IsAbortRequested;
            // Cancels this page's own run token, and then asks the service to stop whatever run it
            // is doing.
            _runCancellation?.Cancel();
            try
            {
                await _monitoring.CancelCurrentRunAsync();
            }
            catch (Exception ex)
            {
                // Основное действие уже выполнено: текущая проверка остановлена.
                // Запросы, не успевшие начаться, останутся как есть.
                PrivacyInfo.Title = "Расписание после остановки не сохранено";
                PrivacyInfo.Message = "Проверка остановлена, но отложить оставшиеся запросы не удалось: " + ex.Message;
                PrivacyInfo.IsOpen = true;
            }
            // When this page started the run, the catch in the run branch below shows the stop
            // tip, so the tip is shown here only for runs the page did not start.
            if (!_isBusy && !alreadyStopping)
            {
                await TipAsync("Проверка остановлена", "Текущий прогон прерван. Уже сохранённые снимки остаются в локальной базе.");
            }
            return;
        }

        // All returns true on an empty list, so having no requests at all also shows this tip.
        if (_monitoring.GetRequests().All(item => !item.IsActive))
        {
            await TipAsync("Нет запросов", "Сначала добавьте запрос по ссылке, УИД или параметрам.");
            return;
        }

        // Linked to the page token, so both the stop button and leaving the page cancel the run;
        // using disposes the source when the method ends.
        using var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(_pageCancellation.Token);
        _runCancellation = runCancellation;
        SetBusy(true);
        try
        {
            var result = await _monitoring.RunAllAsync(runCancellation.Token);
            // Shows the counts of checked, changed and failed requests reported by the service.
            await TipAsync("Локальная проверка завершена", $"Проверено: {result.Checked}. Изменений: {result.Changed}. Ошибок: {result.Failed}.");
        }
        catch (OperationCanceledException) when (!_pageCancellation.IsCancellationRequested)
        {
            // Отмена получена от кнопки «Остановить», а не от перехода со
            // страницы.
            await TipAsync("Проверка остановлена", "Текущий прогон прерван. Уже сохранённые снимки остаются в локальной базе.");
        }
        catch (OperationCanceledException)
        {
            // Ушли со страницы мониторинга.
        }
        catch (Exception ex)
        {
            await TipAsync("Не удалось завершить проверку", ex.Message);
        }
        finally
        {
            // Clears the field only if no later run has replaced it, so a newer run's source is
            // never dropped.
            if (ReferenceEquals(_runCancellation, runCancellation))
            {
                _runCancellation = null;
            }
            SetBusy(false);
        }
    }

    private async void RunOne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string value } && Guid.TryParse(value, out var requestId))
        {
            await RunOneAsync(requestId, showResult: true);
        }
    }

    /// <summary>
    /// With showResult false, both the success tip and the error tip are suppressed and errors are
    /// swallowed.
    /// </summary>
    private async Task RunOneAsync(Guid requestId, bool showResult)
    {
        // Only one run from this page at a time; while one is active, the click is ignored.
        if (_isBusy)
        {
            return;
        }

        using var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(_pageCancellation.Token);
        _runCancellation = runCancellation;

        SetBusy(true);
        try
        {
            // found is false when the request returned no case card; that is reported as a
            // temporary miss, not as an error.
            var found = await _monitoring.RunRequestAsync(requestId, runCancellation.Token);
            if (showResult)
            {
                await TipAsync("Проверка завершена", found ? "Сохранён локальный снимок дела." : "Запрос временно не вернул карточку.");
            }
        }
        catch (OperationCanceledException) when (!_pageCancellation.IsCancellationRequested)
        {
            // Пользователь остановил только текущий локальный прогон.
        }
        catch (OperationCanceledException)
        {
            // Пользователь ушёл со страницы.
        }
        catch (Exception ex)
        {
            if (showResult)
            {
                await TipAsync("Не удалось проверить запрос", ex.Message);
            }
        }
        finally
        {
            if (ReferenceEquals(_runCancellation, runCancellation))
            {
                _runCancellation = null;
            }
            SetBusy(false);
        }
    }

    private async void RemoveRequest_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string value } || !Guid.TryParse(value, out var requestId))
        {
            return;
        }

        var request = _monitoring.GetRequests().FirstOrDefault(item => item.Id == requestId);
        if (request is null)
        {
            return;
        }

        // Close is the default button, so pressing Enter does not delete.
        var dialog = new ContentDialog
        {
            Title = "Удалить локальный мониторинг?",
            Content = $"Запрос «{request.Title}» будет помечен удалённым и исчезнет из локального мониторинга. Его tombstone сохранится для будущей синхронизации; на сайте суда ничего не изменится.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // Success shows nothing here; the removal reaches the lists through StateChanged.
            await _monitoring.RemoveRequestAsync(requestId, _pageCancellation.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await TipAsync("Не удалось удалить запрос", ex.Message);
        }
    }

    private async void OpenCase_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds an absolute case URL; anything else is ignored.
        if (sender is not FrameworkElement { Tag: string value } ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return;
        }

        // Страница массово отображает изменения из ссылок, импортированных
        // вручную. Поэтому перед открытием повторно проверяем каждый аргумент
        // протокола, исключая локальные и служебные адреса до запуска браузера.
        CourtPortal portal = default;
        string validationMessage = default!;
        // Targets that fail validation are dropped silently, without a message.
        if (!CourtAddressValidator.TryValidateNetworkTarget(uri, ref portal, ref validationMessage))
        {
            return;
        }

        // Launches the URL returned by CourtUrl.ForUserOpen with the system's default handler.
        await Launcher.LaunchUriAsync(CourtUrl.ForUserOpen(uri));
    }

    /// <summary>
    /// An already-linked finding opens its case. Otherwise the finding is mapped to a draft, the
    /// creation dialog is shown, and the case is created with optional client and progress. The
    /// finding is then linked and the page navigates to the new case.
    /// </summary>
    private async void CrmCase_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string value } ||
            !Guid.TryParse(value, out var monitoringCaseId) ||
            XamlRoot is null)
        {
            return;
        }

        var finding = _monitoring.GetCase(monitoringCaseId);
        if (finding is null)
        {
            // The finding may have been removed since the list was drawn.
            await TipAsync("Находка не найдена", "Обновите список дел мониторинга и попробуйте снова.");
            return;
        }

        try
        {
            // Уже созданная связь не должна открываться второй раз по той же
            // находке: пользователь просто возвращается в карточку дела.
            if (finding.CaseGuid is { } linkedCaseGuid)
            {
                // If the linked case no longer exists, the method falls through and offers to
                // create a new one.
                var linkedCase = await LocalCaseService.Current.GetAsync(linkedCaseGuid.ToString());
                if (linkedCase is not null)
                {
                    Frame.Navigate(typeof(CaseDetailPage), linkedCase.Guid);
                    return;
                }
            }

            // The person list feeds the client picker in the dialog and, below, the client's
            // display name.
            var people = await LocalPersonService.Current.ListAsync();
            var preview = MonitoringCrmCaseMapper.ToDraft(finding);
            var form = await CaseDialogs.ShowCreateFromFindingAsync(XamlRoot, preview, people);
            if (form is null)
            {
                return;
            }

            CasePerson? clientLink = null;
            if (!string.IsNullOrWhiteSpace(form.ClientPersonGuid))
            {
                // GUID strings are compared case-insensitively. An unknown person still gets a
                // link, with an empty name.
                var person = people.FirstOrDefault(item =>
                    string.Equals(item.Guid, form.ClientPersonGuid, StringComparison.OrdinalIgnoreCase));
                clientLink = new CasePerson
                {
                    CaseGuid = form.Case.Guid,
                    PersonGuid = form.ClientPersonGuid,
                    Role = "Клиент",
                    PersonName = person?.DisplayName ?? ""
                };
            }

            var saved = await LocalCaseService.Current.CreateAsync(
                form.Case,
                clientLink,
                _session.AuditAuthor);

            if (form.Progress is { } progress)
            {
                // The court number from the saved case is copied into the first stage before the
                // progress is applied.
                if (progress.Stages.Count > 0 && !string.IsNullOrWhiteSpace(saved.NumberInCourt))
                {
                    progress.Stages[0].NumberInCourt = saved.NumberInCourt;
                }

                // A progress failure does not undo the new case; the user is told, and linking and
                // navigation still go ahead.
                try
                {
                    await LocalCaseService.Current.ApplyProgressAsync(
                        saved.Guid,
                        progress,
                        _session.AuditAuthor);
                }
                catch (Exception progressException) when (progressException is not OperationCanceledException)
                {
                    await TipAsync(
                        "Дело создано, но ход суда не записан",
                        progressException.Message);
                }
            }

            // The finding can only be linked to a case whose Guid parses.
            if (!Guid.TryParse(saved.Guid, out var crmCaseGuid))
            {
                throw new InvalidOperationException("У созданного дела нет корректного GUID.");
            }

            try
            {
                // A link failure is also non-fatal. Without the link, a later click on the same
                // finding would offer to create a case again.
                await _monitoring.LinkCrmCaseAsync(monitoringCaseId, crmCaseGuid);
            }
            catch (Exception linkException) when (linkException is not OperationCanceledException)
            {
                await TipAsync(
                    "Дело создано, но связь не записана",
                    linkException.Message);
            }

            Frame.Navigate(typeof(CaseDetailPage), saved.Guid);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await TipAsync("Не удалось завести дело", ex.Message);
        }
    }

    private async void OpenStorage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the folder that holds the storage file; a path without a directory part does
            // nothing.
            var directory = Path.GetDirectoryName(_monitoring.StoragePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            // Creates the folder first so the launcher has a target. If launching fails, the full
            // storage path is shown instead.
            Directory.CreateDirectory(directory);
            if (!await Launcher.LaunchFolderPathAsync(directory))
            {
                await TipAsync("Локальное хранилище", _monitoring.StoragePath);
            }
        }
        catch (Exception ex)
        {
            await TipAsync("Не удалось открыть хранилище", ex.Message);
        }
    }

    private void EventFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string value } button)
        {
            return;
        }

        // The three toggles behave as a radio group: the clicked one is checked and the others are
        // unchecked.
        _eventFilter = value;
        AllEventsFilter.IsChecked = button == AllEventsFilter;
        ChangesFilter.IsChecked = button == ChangesFilter;
        ErrorsFilter.IsChecked = button == ErrorsFilter;
        RefreshFromService();
    }

    private void SectionBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // A missing or non-text Tag falls back to "summary"; reselecting the active tab does
        // nothing.
        var newTab = (sender.SelectedItem as FrameworkElement)?.Tag as string ?? "summary";
        if (_activeTab == newTab) return;
        _activeTab = newTab;
        ApplySectionVisibility();
        Bindings.Update();
    }

    private void ApplySectionVisibility()
    {
        SummarySectionVisibility = _activeTab == "summary" ? Visibility.Visible : Visibility.Collapsed;
        RequestsSectionVisibility = _activeTab == "requests" ? Visibility.Visible : Visibility.Collapsed;
        CasesSectionVisibility = _activeTab == "cases" ? Visibility.Visible : Visibility.Collapsed;
        SettingsSectionVisibility = _activeTab == "settings" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every change of the busy flag redraws the page, so the run button switches between run and
    /// stop at once.
    /// </summary>
    private void SetBusy(bool value)
    {
        _isBusy = value;
        RefreshFromService();
    }

    private void RefreshFromService()
    {
        var requests = _monitoring.GetRequests();
        var cases = _monitoring.GetCases();
        var events = _monitoring.GetEvents();
        var now = DateTimeOffset.UtcNow;
        // Changes count only if they happened in the last seven days, while the filter captions
        // below count every event the service returns.
        var recentBorder = now.AddDays(-7);

        var changeEvents = events
            .Where(item => item.Kind == MonitoringEventKind.Changed && item.OccurredAt >= recentBorder)
            .ToList();

        var activeRequests = requests.Where(item => item.IsActive).ToList();
        var requestsWithErrors = activeRequests.Where(item => !string.IsNullOrWhiteSpace(item.LastError)).ToList();

        AttentionCountText = requestsWithErrors.Count.ToString();
        ChangesCountText = changeEvents.Count.ToString();
        // Hearing changes are recent changes whose title contains the given substring, matched
        // without regard to case.
        HearingChangesCountText = changeEvents.Count(item => item.Title.Contains("заседан", StringComparison.OrdinalIgnoreCase)).ToString();
        TrackedCasesCountText = cases.Count.ToString();
        NoChangesCountText = requests.Sum(item => item.ChecksWithoutChanges).ToString();
        ActiveRequestsCountText = activeRequests.Count.ToString();
        ErrorCountText = $"{requestsWithErrors.Count} активных";
        AllEventsFilterText = $"Все события  {events.Count}";
        ChangesFilterText = $"Изменения  {events.Count(item => item.Kind == MonitoringEventKind.Changed)}";
        ErrorsFilterText = $"Ошибки  {events.Count(item => item.Kind == MonitoringEventKind.Error)}";
        // Takes the earliest NextCheckAt among active requests; with none active, the result is
        // null.
        var nextCheck = activeRequests
            .Where(item => item.IsActive)
            .MinBy(item => item.NextCheckAt)?
            .NextCheckAt;
        var lastRun = requests
            .Where(item => item.LastCheckedAt.HasValue)
            .MaxBy(item => item.LastCheckedAt)?
            .LastCheckedAt;
        // "paused" here means a check is running, on this page or in the service. The user's pause
        // is _monitoring.IsPaused, which takes priority in NextCheckText.
        var paused = _isBusy || _monitoring.IsChecking;
        NextCheckText = _monitoring.IsPaused
            ? "приостановлено"
            : FormatUpcomingCheck(nextCheck, now, paused);
        // Keeps the checkbox in step with the service, including after a failed toggle.
        PauseMonitoringBox.IsChecked = _monitoring.IsPaused;
        LastCheckText = !lastRun.HasValue ? "ещё не было" : FormatRelative(lastRun.Value, now);
        UpdatedText = !lastRun.HasValue ? "локально" : "обновлено " + FormatRelative(lastRun.Value, now);
        // While a check runs, the button stays enabled so it can stop. Otherwise it needs no user
        // pause and at least one active request; for example, two active requests with monitoring
        // paused give false.
        CanRun = paused || (!_monitoring.IsPaused && activeRequests.Count > 0);

        // В рабочий момент режим не должен переключаться, поэтому пока
        // выполняется чтение, исправление находок или локальный прогон, добавление
        // и удаление запросов блокируются тем же флагом.
        CanEditRequests = !_isBusy;
        if (paused)
        {
            RunActionText = "Остановить";
            RunActionGlyph = "\uE71A";
            RunAllActionText = "Остановить проверку";
        }
        else
        {
            RunActionText = "Запустить сейчас";
            RunActionGlyph = "\uE768";
            RunAllActionText = "Запустить все запросы";
        }
        BusyVisibility = paused ? Visibility.Visible : Visibility.Collapsed;
        var pausedForUi = _monitoring.IsPaused;
        // Requests are sorted by title using the current culture, ignoring case, so rows keep a
        // stable order between refreshes.
        SyncRows(
            RequestItems,
            requests
                .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(request => MonitoringRequestViewItem.From(request, now, pausedForUi))
                .ToList());
        SyncRows(
            CaseItems,
            cases
                .OrderBy(item => item.CaseNum ?? item.CaseUin, StringComparer.CurrentCultureIgnoreCase)
                .Select(monitoringCase =>
                {
                    // An empty list makes FirstOrDefault return Guid.Empty, which is treated as
                    // "no request".
                    var requestId = _monitoring.GetRequestIdsForCase(monitoringCase.Id).FirstOrDefault();
                    var request = requestId == Guid.Empty
                        ? null
                        : requests.FirstOrDefault(item => item.Id == requestId);
                    return MonitoringCaseViewItem.From(monitoringCase, request, now, pausedForUi);
                })
                .ToList());
        SyncRows(ErrorItems,
            requestsWithErrors
                .Select(request => new MonitoringErrorViewItem
                {
                    Host = request.Host,
                    Message = request.LastError
                })
                .ToList());

        // The filter is applied lazily, and Take keeps the first 100 events in the order the
        // service returns them.
        var filteredEvents = events.Where(item => _eventFilter switch
        {
            "changes" => item.Kind == MonitoringEventKind.Changed,
            "errors" => item.Kind == MonitoringEventKind.Error,
            _ => true
        });

        SyncRows(TimelineItems, filteredEvents.Take(100).Select(MonitoringTimelineItem.From).ToList());

        // Each section's empty and list visibilities are set in pairs, so exactly one of the two
        // is shown.
        EmptyStateVisibility = TimelineItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TimelineVisibility = TimelineItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RequestsEmptyVisibility = RequestItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RequestsListVisibility = RequestItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CasesEmptyVisibility = CaseItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CasesListVisibility = CaseItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplySectionVisibility();
        ErrorsVisibility = ErrorItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The same sum that feeds NoChangesCountText controls whether the summary line appears.
        var noChangeChecksCount = requests.Sum(item => item.ChecksWithoutChanges);
        NoChangeSummaryVisibility = noChangeChecksCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoChangeSummaryText = $"{noChangeChecksCount} успешных проверок без изменений";
        LastCheckSummaryText = lastRun.HasValue
            ? $"Последняя проверка: {lastRun.Value.ToLocalTime():dd.MM.yyyy HH:mm}"
            : "Проверок ещё не было";
        // Pushes every property set above to the bindings in one pass.
        Bindings.Update();
    }

    /// <summary>
    /// Reconciles by position with three steps. It replaces rows whose Signature differs within the
    /// shared length, trims extra rows from the end, and then appends new ones. For example, 5
    /// current rows against 3 new ones compares indices 0 to 2 and removes 4 and then 3; 2 against
    /// 4 compares 0 and 1 and appends 2 and 3.
    /// </summary>
    private static void SyncRows<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
        where T : IMonitoringRow
    {
        var sharedCount = Math.Min(target.Count, source.Count);
        for (var index = 0; index < sharedCount; index++)
        {
            if (!string.Equals(target[index].Signature, source[index].Signature, StringComparison.Ordinal))
            {
                target[index] = source[index];
            }
        }

        for (var index = target.Count - 1; index >= source.Count; index--)
        {
            target.RemoveAt(index);
        }

        for (var index = target.Count; index < source.Count; index++)
        {
            target.Add(source[index]);
        }
    }

    private static string FormatUpcomingCheck(DateTimeOffset? value, DateTimeOffset now, bool checking)
    {
        // A running check overrides any schedule; a missing time means nothing is planned; a time
        // at or before now reads as due now.
        if (checking)
        {
            return "идёт сейчас";
        }

        if (!value.HasValue)
        {
            return "не запланирована";
        }

        return value.Value <= now ? "сейчас" : FormatRelative(value.Value, now);
    }

    /// <summary>
    /// Under a minute the text is a fixed phrase. Under an hour it is rounded minutes, and under a
    /// day rounded hours, each with a "through" or "ago" wording. From a day on, it is the local
    /// date and time with no wording. For example, 100 minutes ahead is 1.67 hours, which rounds to
    /// "через 2 ч"; 30 seconds ago reads "только что".
    /// </summary>
    private static string FormatRelative(DateTimeOffset value, DateTimeOffset now)
    {
        var delta = value - now;
        var future = delta > TimeSpan.Zero;
        var magnitude = delta.Duration();

        if (magnitude < TimeSpan.FromMinutes(1))
        {
            return future ? "меньше чем через минуту" : "только что";
        }

        var text = magnitude < TimeSpan.FromHours(1)
            ? $"{Math.Max(1, (int)Math.Round(magnitude.TotalMinutes))} мин"
            : magnitude < TimeSpan.FromDays(1)
                ? $"{Math.Max(1, (int)Math.Round(magnitude.TotalHours))} ч"
                : value.ToLocalTime().ToString("dd.MM HH:mm");

        // Dates a day or more away are shown bare, with neither "через" nor "назад".
        if (magnitude >= TimeSpan.FromDays(1))
        {
            return text;
        }

        return future ? "через " + text : text + " назад";
    }

    private async void PauseMonitoring_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires the checkbox already shows its new state, which is sent to the
        // service. Disabling it prevents overlapping toggles.
        PauseMonitoringBox.IsEnabled = false;
        try
        {
            await _monitoring.SetPausedAsync(PauseMonitoringBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            await TipAsync("Не удалось изменить паузу", ex.Message);
        }
        finally
        {
            PauseMonitoringBox.IsEnabled = true;
            // Refreshing in finally resets the checkbox from the service's IsPaused, so a failed
            // toggle reverts on screen.
            RefreshFromService();
        }
    }

    /// <summary>
    /// Every tip is shown on this page's XamlRoot.
    /// </summary>
    private Task TipAsync(string title, string message) => AppDialogs.TipAsync(XamlRoot, title, message);
}
