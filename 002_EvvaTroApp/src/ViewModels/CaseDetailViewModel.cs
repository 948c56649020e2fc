using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Cases;
using EvvaTro.Core.Tasks;
using Microsoft.UI.Xaml;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// State and actions behind the case detail pane. Loads one case by guid via
/// <see cref="LocalCaseService"/> and exposes it as display-ready strings plus
/// bool/Visibility projections, together with the case's participants, tasks,
/// events and stages.
/// </summary>
/// <remarks>
/// A clicked list row can drive several <see cref="LoadAsync"/> calls back-to-back.
/// <see cref="_loadCancellation"/> is cancelled and replaced on every <see cref="LoadAsync"/>
/// and cancelled on every <see cref="Cancel"/>, then checked after each query returns
/// before any UI state is applied, so a superseded load never overwrites a newer
/// selection's pane.
/// </remarks>
public sealed partial class CaseDetailViewModel : ObservableObject
{
    private readonly LocalCaseService _cases = LocalCaseService.Current;
    private readonly LocalTaskService _tasks = LocalTaskService.Current;
    private CancellationTokenSource _loadCancellation = new();
    private string _guid = "";

    /// <summary>
    /// The loaded case — null when nothing is loaded OR when the guid no longer matches
    /// any row (then <see cref="IsMissing"/> is also set).
    /// </summary>
    [ObservableProperty]
    public partial CaseItem? Item { get; set; }

    /// <summary>The selected participant — bound by the participants panel's selected item.</summary>
    [ObservableProperty]
    public partial CasePerson? SelectedParticipant { get; set; }

    /// <summary>
    /// The participants of the loaded case — rebound on every <see cref="Apply(CaseItem)"/>
    /// (cleared when nothing is loaded), driving
    /// <see cref="ParticipantsEmptyVisibility"/>/<see cref="ParticipantsListVisibility"/>.
    /// </summary>
    public ObservableCollection<CasePerson> Participants { get; } = [];

    /// <summary>Whether <see cref="SelectedParticipant"/> is non-null — disables the side buttons until a row is clicked.</summary>
    public bool HasSelectedParticipant => SelectedParticipant is not null;

    /// <summary>The selected case task — bound by the case tasks list's selected item.</summary>
    [ObservableProperty]
    public partial TaskItem? SelectedTask { get; set; }

    /// <summary>
    /// The tasks linked to the loaded case — rebound on every <see cref="LoadTasksAsync"/>,
    /// mirroring <see cref="Participants"/>.
    /// </summary>
    public ObservableCollection<TaskItem> CaseTasks { get; } = [];

    /// <summary>
    /// The shown case-progress panel — "stages" shows the stages panel, anything else the events panel.
    /// </summary>
    [ObservableProperty]
    public partial string ProgressSection { get; set; } = "events";

    /// <summary>The selected Событие row in the case-progress pane.</summary>
    [ObservableProperty]
    public partial CaseEvent? SelectedEvent { get; set; }

    /// <summary>The selected Стадия row in the case-progress pane.</summary>
    [ObservableProperty]
    public partial CaseStage? SelectedStage { get; set; }

    /// <summary>
    /// Events loaded for the current case guid. Cleared when the case is missing or
    /// its progress fails to load, so stale state never resurfaces.
    /// </summary>
    public ObservableCollection<CaseEvent> Events { get; } = [];

    /// <summary>Stages loaded for the current case guid. Cleared with <see cref="Events"/>.</summary>
    public ObservableCollection<CaseStage> Stages { get; } = [];

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>True when the guid passed to <see cref="LoadAsync"/> matched no row — drives "Дело не найдено".</summary>
    [ObservableProperty]
    public partial bool IsMissing { get; set; }

    /// <summary>A query-level error message reported in place of the loading/missing placeholders.</summary>
    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>Header title — the case's <see cref="CaseItem.DisplayTitle"/>.</summary>
    [ObservableProperty]
    public partial string TitleText { get; set; } = "Дело";

    /// <summary>Header subtitle — "status · type".</summary>
    [ObservableProperty]
    public partial string SubtitleText { get; set; } = "";

    /// <summary>Number card row — <see cref="CaseItem.NumberInCourt"/> or an em-dash when blank.</summary>
    [ObservableProperty]
    public partial string NumberText { get; set; } = "—";

    /// <summary>Uid row — an em-dash when blank.</summary>
    [ObservableProperty]
    public partial string UidText { get; set; } = "—";

    /// <summary>Client row — <see cref="CaseItem.ClientName"/>.</summary>
    [ObservableProperty]
    public partial string ClientText { get; set; } = "—";

    /// <summary>Status row — <see cref="CaseItem.StatusLabel"/>.</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = "—";

    /// <summary>Type row — <see cref="CaseItem.TypeLabel"/>.</summary>
    [ObservableProperty]
    public partial string TypeText { get; set; } = "—";

    /// <summary>Description row — an em-dash when blank, else multi-line text.</summary>
    [ObservableProperty]
    public partial string DescriptionText { get; set; } = "—";

    /// <summary>Period row — "<see cref="CaseItem.Start"/> — <see cref="CaseItem.Finish"/>" (each half "…" when unset).</summary>
    [ObservableProperty]
    public partial string PeriodText { get; set; } = "—";

    /// <summary>Link row — an em-dash when blank.</summary>
    [ObservableProperty]
    public partial string LinkText { get; set; } = "—";

    /// <summary>Path row — an em-dash when blank.</summary>
    [ObservableProperty]
    public partial string PathText { get; set; } = "—";

    /// <summary>Pers-account row — an em-dash when blank.</summary>
    [ObservableProperty]
    public partial string PersAccountText { get; set; } = "—";

    /// <summary>Debt-period row — <see cref="CaseItem.DebtPeriodLabel"/>.</summary>
    [ObservableProperty]
    public partial string DebtPeriodText { get; set; } = "—";

    /// <summary>Total debt row — <see cref="CaseItem.TotalDebtLabel"/>.</summary>
    [ObservableProperty]
    public partial string TotalDebtText { get; set; } = "—";

    /// <summary>Debt breakdown row — <see cref="CaseItem.DebtBreakdownLabel"/>.</summary>
    [ObservableProperty]
    public partial string DebtBreakdownText { get; set; } = "—";

    /// <summary>Loads a case row by guid. Empty/whitespace/unknown guid → IsMissing=true. Query failure → ErrorText set. Progress and tasks are loaded after the case; their failures only set ErrorText. A superseded load (a newer LoadAsync/Cancel landed while awaiting) returns without touching the loaded state — see the class remarks.</summary>
    public async Task LoadAsync(string guid)
    {
        _guid = guid;
        // Cancel the previous load before replacing its source. Its awaits then see a cancelled
        // token, and its post-await checks stop it from writing into the pane now owned by this
        // call.
        _loadCancellation.Cancel();
        _loadCancellation.Dispose();
        _loadCancellation = new CancellationTokenSource();
        // Capture the token locally. Later checks must test this call's token, not whatever source
        // a newer LoadAsync has since put in _loadCancellation.
        var token = _loadCancellation.Token;

        IsBusy = true;
        ErrorText = null;
        try
        {
            if (string.IsNullOrWhiteSpace(guid))
            {
                ApplyMissing();
                return;
            }

            var loaded = await _cases.GetAsync(guid, token);
            // A query can return normally after cancellation instead of throwing. This check keeps
            // a superseded result from reaching Apply; the finally block leaves IsBusy to the newer
            // load and re-raises the visibilities.
            if (token.IsCancellationRequested)
            {
                return;
            }

            if (loaded is null)
            {
                ApplyMissing();
                return;
            }

            // Apply the case before loading progress and tasks, so the header and detail rows
            // appear even if either secondary query fails.
            Apply(loaded);
            try
            {
                // Progress and tasks each sit in their own try, so a failure in one still lets the
                // other load. When both fail, the tasks message overwrites the progress one in
                // ErrorText.
                await LoadProgressAsync(loaded.Guid, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Clear the rows and the selections together, so no stale selected row stays bound
                // to an empty list.
                Events.Clear();
                Stages.Clear();
                SelectedEvent = null;
                SelectedStage = null;
                ErrorText = ex.Message;
            }

            try
            {
                await LoadTasksAsync(loaded.Guid, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CaseTasks.Clear();
                SelectedTask = null;
                ErrorText = ex.Message;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled load changes no displayed state. The visibility notifications are still
            // raised in finally.
            return;
        }
        catch (Exception ex)
        {
            // Set ErrorText before ApplyMissing. The pane then shows both the error banner and the
            // missing placeholder, with every row reset to an em-dash.
            ErrorText = ex.Message;
            ApplyMissing();
        }
        finally
        {
            if (_loadCancellation.Token == token)
            {
                IsBusy = false;
            }
            // The Visibility and Has* properties are computed from collections and flags that
            // raise no change notification for them. Without this call the bindings keep their
            // values from before the load.
            NotifyVisibilities();
        }
    }

    /// <summary>Reloads the last requested case guid.</summary>
    public Task ReloadAsync() => LoadAsync(_guid);

    /// <summary>
    /// Cancels any in-flight <see cref="LoadAsync"/> query, so a load that hadn't returned
    /// yet can't later overwrite the pane (see the class remarks).
    /// </summary>
    public void Cancel() => _loadCancellation.Cancel();

    /// <summary>Persists an edited case row and applies the saved result; a failure propagates to the caller.</summary>
    public async Task SaveAsync(CaseItem item)
    {
        // No cancellation token is passed, and a save failure throws before Apply, so the pane
        // keeps showing the pre-edit values.
        var saved = await _cases.SaveAsync(item, AppSession.Current.AuditAuthor);
        Apply(saved);
        // Apply replaces Participants, so the participants empty/list visibilities must be
        // re-raised here as in LoadAsync.
        NotifyVisibilities();
    }

    /// <summary>Sets the case's client link to <paramref name="personGuid"/>, then re-reads the case so the header client name and participants refresh.</summary>
    public async Task SetClientAsync(string? personGuid)
    {
        if (Item is null)
        {
            return;
        }

        // Item.Guid is read before each await, so both calls target the case that was loaded when
        // this method started.
        await _cases.SetClientAsync(Item.Guid, personGuid, AppSession.Current.AuditAuthor);
        // Re-read rather than patch locally, because ClientName and the participant list come from
        // the stored row. A null result leaves the pane as it was.
        var reloaded = await _cases.GetAsync(Item.Guid);
        if (reloaded is not null)
        {
            Apply(reloaded);
            NotifyVisibilities();
        }
    }

    /// <summary>Deletes the loaded case row.</summary>
    public Task DeleteAsync()
    {
        if (Item is null)
        {
            return Task.CompletedTask;
        }

        // Only the stored row is deleted. The pane keeps showing the deleted case until the caller
        // reloads or navigates away.
        return _cases.DeleteAsync(Item.Guid, AppSession.Current.AuditAuthor);
    }

    /// <summary>
    /// Links <paramref name="participant"/> to the loaded case, adds it and reloads the case.
    /// A no-op when nothing is loaded.
    /// </summary>
    public async Task AddParticipantAsync(CasePerson participant)
    {
        if (Item is null)
        {
            return;
        }

        // Bind the participant to the loaded case before saving, so the caller needn't set
        // CaseGuid.
        participant.CaseGuid = Item.Guid;
        await _cases.AddParticipantAsync(participant, AppSession.Current.AuditAuthor);
        // A full reload is needed because participants are read from the case row itself
        // (loaded.Participants), not from a separate list query.
        await ReloadAsync();
    }

    /// <summary>Deletes <see cref="SelectedParticipant"/> and reloads the case. A no-op when nothing is selected.</summary>
    public async Task DeleteSelectedParticipantAsync()
    {
        if (SelectedParticipant is null)
        {
            return;
        }

        // Deletion goes by guid. The reload then moves the selection to the first remaining
        // participant, or null when none is left.
        await _cases.DeleteParticipantAsync(SelectedParticipant.Guid, AppSession.Current.AuditAuthor);
        await ReloadAsync();
    }

    /// <summary>
    /// Sets <see cref="TaskItem.CaseGuid"/> to the loaded case, creates the task and reloads
    /// the list. A no-op when nothing is loaded.
    /// </summary>
    public async Task AddTaskAsync(TaskItem item)
    {
        if (Item is null)
        {
            return;
        }

        // Any CaseGuid the caller set is overwritten, so the task always lands on the loaded case.
        item.CaseGuid = Item.Guid;
        await _tasks.CreateAsync(item, AppSession.Current.AuditAuthor);
        // Only the task list is re-read. The case header and progress are left untouched.
        await ReloadTasksAsync();
    }

    /// <summary>
    /// Sets <see cref="TaskItem.CaseGuid"/> to the loaded case, saves the task and reloads
    /// the list. A no-op when nothing is loaded.
    /// </summary>
    public async Task UpdateTaskAsync(TaskItem item)
    {
        if (Item is null)
        {
            return;
        }

        item.CaseGuid = Item.Guid;
        await _tasks.SaveAsync(item, AppSession.Current.AuditAuthor);
        await ReloadTasksAsync();
    }

    /// <summary>
    /// Deletes <see cref="SelectedTask"/> then reloads the list. A no-op when nothing
    /// is selected.
    /// </summary>
    public async Task DeleteSelectedTaskAsync()
    {
        if (SelectedTask is null)
        {
            return;
        }

        await _tasks.DeleteAsync(SelectedTask.Guid, AppSession.Current.AuditAuthor);
        await ReloadTasksAsync();
    }

    /// <summary>Saves an event row, then reloads progress state.</summary>
    public async Task SaveEventAsync(CaseEvent item)
    {
        if (Item is null)
        {
            return;
        }

        // Event and stage saves are forced onto the loaded case in the same way as tasks.
        item.CaseGuid = Item.Guid;
        await _cases.SaveEventAsync(item, AppSession.Current.AuditAuthor);
        await ReloadProgressAsync();
    }

    /// <summary>Deletes the selected event row, then reloads progress state.</summary>
    public async Task DeleteSelectedEventAsync()
    {
        if (SelectedEvent is null)
        {
            return;
        }

        await _cases.DeleteEventAsync(SelectedEvent.Guid, AppSession.Current.AuditAuthor);
        await ReloadProgressAsync();
    }

    /// <summary>Saves a stage row, then reloads progress state.</summary>
    public async Task SaveStageAsync(CaseStage item)
    {
        if (Item is null)
        {
            return;
        }

        item.CaseGuid = Item.Guid;
        await _cases.SaveStageAsync(item, AppSession.Current.AuditAuthor);
        await ReloadProgressAsync();
    }

    /// <summary>Deletes the selected stage row, then reloads progress state.</summary>
    public async Task DeleteSelectedStageAsync()
    {
        if (SelectedStage is null)
        {
            return;
        }

        await _cases.DeleteStageAsync(SelectedStage.Guid, AppSession.Current.AuditAuthor);
        await ReloadProgressAsync();
    }

    /// <summary>Reloads progress rows for the last loaded case guid only.</summary>
    public async Task ReloadProgressAsync()
    {
        // _guid holds the last requested guid, even one that turned out missing. A blank guid
        // skips the query, so an empty pane never asks for rows.
        if (string.IsNullOrWhiteSpace(_guid))
        {
            return;
        }

        // CancellationToken.None means Cancel and a newer LoadAsync do not stop this reload. It
        // can apply its rows after another selection has loaded.
        await LoadProgressAsync(_guid, CancellationToken.None);
        NotifyVisibilities();
    }

    /// <summary>Reloads the case-task list for the last loaded case guid only — a no-op when nothing is loaded, so a blank pane never queries.</summary>
    public async Task ReloadTasksAsync()
    {
        if (string.IsNullOrWhiteSpace(_guid))
        {
            return;
        }

        // Same as progress: this reload runs without the load token and is not cancelled by
        // Cancel.
        await LoadTasksAsync(_guid, CancellationToken.None);
        NotifyVisibilities();
    }

    /// <summary>
    /// This method sets every display string from one row. Blank text fields become an em-dash so
    /// no card row renders empty.
    /// </summary>
    private void Apply(CaseItem loaded)
    {
        Item = loaded;
        IsMissing = false;
        TitleText = loaded.DisplayTitle;
        SubtitleText = $"{loaded.StatusLabel} · {loaded.TypeLabel}";
        NumberText = string.IsNullOrWhiteSpace(loaded.NumberInCourt) ? "—" : loaded.NumberInCourt;
        UidText = string.IsNullOrWhiteSpace(loaded.Uid) ? "—" : loaded.Uid;
        ClientText = loaded.ClientName;
        StatusText = loaded.StatusLabel;
        TypeText = loaded.TypeLabel;
        DescriptionText = string.IsNullOrWhiteSpace(loaded.Description) ? "—" : loaded.Description;
        // For example, start 2024-03-01 with no finish gives "01.03.2024 — …" in a Russian
        // culture.
        PeriodText = FormatPeriod(loaded.Start, loaded.Finish);
        LinkText = string.IsNullOrWhiteSpace(loaded.Link) ? "—" : loaded.Link;
        PathText = loaded.PathOrDash;
        PersAccountText = loaded.PersAccountOrDash;
        DebtPeriodText = loaded.DebtPeriodLabel;
        TotalDebtText = loaded.TotalDebtLabel;
        DebtBreakdownText = loaded.DebtBreakdownLabel;
        // Capture the selected guid before Clear. Clearing the list makes the bound list control
        // reset SelectedParticipant, which would otherwise lose the selection.
        var selectedId = SelectedParticipant?.Guid;
        Participants.Clear();
        foreach (var person in loaded.Participants)
        {
            Participants.Add(person);
        }

        // Reselect the same participant by guid, ignoring case. If it is gone, fall back to the
        // first row. With no participants the selection becomes null.
        SelectedParticipant = selectedId is null
            ? Participants.FirstOrDefault()
            : Participants.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
              ?? Participants.FirstOrDefault();
    }

    /// <summary>
    /// This method resets every field and collection, so nothing from the previous case survives a
    /// missing or failed load.
    /// </summary>
    private void ApplyMissing()
    {
        Item = null;
        IsMissing = true;
        TitleText = "Дело не найдено";
        SubtitleText = "Запись удалена или относится к другой базе";
        NumberText = "—";
        UidText = "—";
        ClientText = "—";
        StatusText = "—";
        TypeText = "—";
        DescriptionText = "—";
        PeriodText = "—";
        LinkText = "—";
        PathText = "—";
        PersAccountText = "—";
        DebtPeriodText = "—";
        TotalDebtText = "—";
        DebtBreakdownText = "—";
        Participants.Clear();
        SelectedParticipant = null;
        CaseTasks.Clear();
        SelectedTask = null;
        Events.Clear();
        Stages.Clear();
        SelectedEvent = null;
        SelectedStage = null;
    }

    private async Task LoadTasksAsync(string caseGuid, CancellationToken cancellationToken)
    {
        var rows = await _tasks.ListByCaseAsync(caseGuid, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The selection-preserving refill works the same way as in Apply: match by guid, else take
        // the first row, else null.
        var selectedId = SelectedTask?.Guid;
        CaseTasks.Clear();
        foreach (var row in rows)
        {
            CaseTasks.Add(row);
        }

        SelectedTask = selectedId is null
            ? CaseTasks.FirstOrDefault()
            : CaseTasks.FirstOrDefault(item => string.Equals(item.Guid, selectedId, StringComparison.OrdinalIgnoreCase))
              ?? CaseTasks.FirstOrDefault();
    }

    private async Task LoadProgressAsync(string caseGuid, CancellationToken cancellationToken)
    {
        // Both lists are fetched before either collection is touched. Events and stages therefore
        // change together, and a cancelled or failed query leaves both unchanged.
        var eventRows = await _cases.ListEventsAsync(caseGuid, cancellationToken);
        var stageRows = await _cases.ListStagesAsync(caseGuid, cancellationToken);
        // Cancellation is checked once, after both queries, because no UI state is written in
        // between.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var selectedEventId = SelectedEvent?.Guid;
        Events.Clear();
        foreach (var row in eventRows)
        {
            Events.Add(row);
        }

        SelectedEvent = selectedEventId is null
            ? Events.FirstOrDefault()
            : Events.FirstOrDefault(item => string.Equals(item.Guid, selectedEventId, StringComparison.OrdinalIgnoreCase))
              ?? Events.FirstOrDefault();

        var selectedStageId = SelectedStage?.Guid;
        Stages.Clear();
        foreach (var row in stageRows)
        {
            Stages.Add(row);
        }

        SelectedStage = selectedStageId is null
            ? Stages.FirstOrDefault()
            : Stages.FirstOrDefault(item => string.Equals(item.Guid, selectedStageId, StringComparison.OrdinalIgnoreCase))
              ?? Stages.FirstOrDefault();
    }

    private void NotifyVisibilities()
    {
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(ContentVisibility));
        OnPropertyChanged(nameof(MissingVisibility));
        OnPropertyChanged(nameof(ParticipantsEmptyVisibility));
        OnPropertyChanged(nameof(ParticipantsListVisibility));
        OnPropertyChanged(nameof(HasItem));
        OnPropertyChanged(nameof(HasSelectedParticipant));
        OnPropertyChanged(nameof(CaseTasksEmptyVisibility));
        OnPropertyChanged(nameof(CaseTasksListVisibility));
        OnPropertyChanged(nameof(HasSelectedTask));
        OnPropertyChanged(nameof(EventsPanelVisibility));
        OnPropertyChanged(nameof(StagesPanelVisibility));
        OnPropertyChanged(nameof(EventsEmptyVisibility));
        OnPropertyChanged(nameof(EventsListVisibility));
        OnPropertyChanged(nameof(StagesEmptyVisibility));
        OnPropertyChanged(nameof(StagesListVisibility));
        OnPropertyChanged(nameof(HasSelectedEvent));
        OnPropertyChanged(nameof(HasSelectedStage));
    }

    private static string FormatPeriod(DateOnly? start, DateOnly? finish)
    {
        // With neither date set, a single em-dash is shown instead of "… — …".
        if (start is null && finish is null)
        {
            return "—";
        }

        // "d" is the short date pattern of the current culture, so the text follows the user's
        // locale.
        var left = start is null ? "…" : start.Value.ToString("d");
        var right = finish is null ? "…" : finish.Value.ToString("d");
        return $"{left} — {right}";
    }

    /// <summary>
    /// HasSelectedParticipant is computed, so it needs an explicit notification whenever the
    /// selection changes.
    /// </summary>
    partial void OnSelectedParticipantChanged(CasePerson? value) =>
        OnPropertyChanged(nameof(HasSelectedParticipant));

    partial void OnSelectedTaskChanged(TaskItem? value) =>
        OnPropertyChanged(nameof(HasSelectedTask));

    partial void OnSelectedEventChanged(CaseEvent? value) =>
        OnPropertyChanged(nameof(HasSelectedEvent));

    partial void OnSelectedStageChanged(CaseStage? value) =>
        OnPropertyChanged(nameof(HasSelectedStage));

    /// <summary>
    /// Only the panel pair depends on ProgressSection. The list and empty visibilities depend on
    /// the collections instead.
    /// </summary>
    partial void OnProgressSectionChanged(string value)
    {
        OnPropertyChanged(nameof(EventsPanelVisibility));
        OnPropertyChanged(nameof(StagesPanelVisibility));
    }

    public Visibility ErrorVisibility =>
        string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The content is also hidden while Item is null and IsMissing is false, for example before the
    /// first load finishes.
    /// </summary>
    public Visibility ContentVisibility =>
        IsMissing || Item is null ? Visibility.Collapsed : Visibility.Visible;

    public Visibility MissingVisibility =>
        IsMissing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ParticipantsEmptyVisibility =>
        Participants.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ParticipantsListVisibility =>
        Participants.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool HasItem => Item is not null;

    public Visibility CaseTasksEmptyVisibility =>
        CaseTasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CaseTasksListVisibility =>
        CaseTasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool HasSelectedTask => SelectedTask is not null;

    /// <summary>
    /// The comparison ignores case, and any value other than "stages", including null, shows the
    /// events panel.
    /// </summary>
    public Visibility EventsPanelVisibility =>
        string.Equals(ProgressSection, "stages", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility StagesPanelVisibility =>
        string.Equals(ProgressSection, "stages", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility EventsEmptyVisibility =>
        Events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EventsListVisibility =>
        Events.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StagesEmptyVisibility =>
        Stages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StagesListVisibility =>
        Stages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool HasSelectedEvent => SelectedEvent is not null;

    public bool HasSelectedStage => SelectedStage is not null;
}
