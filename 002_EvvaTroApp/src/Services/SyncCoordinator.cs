/*
 * Drives synchronization of the open local workspace with a Soltedex server and publishes its
 * state (busy flags, status text, counts, block reasons) as observable properties. Every server
 * call goes through RunOperationAsync, which holds the workspace operation gate, runs the work on
 * the thread pool under exclusive database access, throttles progress back to the window's
 * dispatcher, and then calls RefreshStatusAsync to rebuild state from the database.
 * SyncEverythingAsync merges overlapping requests: a call made while an exchange runs sets a
 * repeat flag and gets the same task back, and RunRequestedExchangeAsync keeps running
 * SyncOnceAsync passes until no repeat is pending. Cancel reaches the active run through the
 * shared fields _run, _cancelExchange and _repeatExchange, and a version counter lets only the
 * newest status refresh write state.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Dispatching;

namespace EvvaTro.App.Services;

/// <summary>
/// Coordinates Soltedex synchronization for the open workspace and exposes its state to the UI.
/// </summary>
public sealed partial class SyncCoordinator : ObservableObject
{
    /// <summary>
    /// RefreshStatusAsync and a successful sync reload it for the workspace server, and each
    /// operation checks IsVerifiedFor on it before touching the server.
    /// </summary>
    public SoltedexCredentialStore Credentials { get; } = new();
    public static SyncCoordinator Current { get; } = new();
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isApplyingBinding;
    [ObservableProperty] private string _statusText = "Синхронизация не запускалась.";
    [ObservableProperty] private bool _canSync;
    /// <summary>
    /// Set when the workspace is syncable and either its initial snapshots are unfinished or
    /// downloads are still pending.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResumeInitial))] private bool _needsResume;
    [ObservableProperty] private int _openConflicts;
    [ObservableProperty] private int _pendingChanges;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResumeInitial))] private bool _isBound;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResumeInitial))] private bool _needsSignIn;
    [ObservableProperty] private string? _blockReason;
    /// <summary>
    /// True only when the workspace is bound, its credentials are verified and the initial exchange
    /// is unfinished.
    /// </summary>
    public bool CanResumeInitial => IsBound && !NeedsSignIn && NeedsResume;
    public IReadOnlyList<(string Guid, string Name)> IdentityCandidates { get; private set; } =
        Array.Empty<(string Guid, string Name)>();
    private SyncInfrastructureStatus? _infrastructureStatus;
    private string? _statusPath;
    /// <summary>
    /// Returns the status only while the open file is the one it was loaded for, so it reads null
    /// after a file switch until the next refresh.
    /// </summary>
    public SyncInfrastructureStatus? InfrastructureStatus => _statusPath == LocalWorkspace.Current.FilePath ? _infrastructureStatus : null;
    /// <summary>
    /// OnProgress caps this at 80 entries, and LogLines hands out a copy so callers never see it
    /// change.
    /// </summary>
    private readonly List<string> _log = [];
    /// <summary>
    /// Holds the token source of the operation inside RunOperationAsync; Cancel fires it, and
    /// queued progress callbacks compare against it to drop updates from a finished run.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Incremented by every RefreshStatusAsync call so that only the newest call writes results.
    /// </summary>
    private int _statusVersion;
    /// <summary>
    /// Non-null from the SyncEverythingAsync call until its loop ends; later calls join this task,
    /// and it blocks workspace changes.
    /// </summary>
    private Task<SyncRunResult>? _exchange;
    private bool _repeatExchange;
    private bool _cancelExchange;

    public IReadOnlyList<string> LogLines => _log.ToArray();
    public bool BlocksNavigation => IsApplyingBinding;
    /// <summary>
    /// Also true before the first pass starts, because _exchange is assigned as soon as the
    /// exchange is requested.
    /// </summary>
    public bool BlocksWorkspaceChanges => IsBusy || IsApplyingBinding || _exchange is not null;

    public async Task<(SyncInfrastructureStatus? status, bool resume)> RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        // The version, path and generation are taken before the await so the checks after it can
        // tell whether the result is stale.
        int version = ++_statusVersion;
        string path = LocalWorkspace.Current.FilePath;
        long generation = LocalWorkspace.Current.Generation;
        var loaded = await DatabaseWork.RunAsync(async token =>
        {
            SyncInfrastructureStatus? status = await SyncWorkspaceStore.GetStatusAsync(path, token);
            // A workspace without sync infrastructure yields a null status, no resume and no
            // identity candidates.
            if (status is null)
                return (status, resume: false, candidates: (IReadOnlyList<(string, string)>)Array.Empty<(string, string)>());
            await using SqliteConnection nativeConnection = SoltedexSyncKit.OpenWorkspace(path);
            // A resume is offered only for a syncable workspace whose snapshots are unfinished or
            // that still has pending downloads.
            bool resume = status.Workspace.IsSyncable &&
                (!await SyncStateStore.AllSnapshotsDoneAsync(nativeConnection, token) ||
                 await SoltedexSyncKit.HasPendingDownloadsAsync(nativeConnection, token));
            // Identity candidates are looked up only when sync is not Off and the workspace
            // records a PersonGuid.
            IReadOnlyList<(string, string)> candidates = status.Workspace is { State: not SyncWorkspaceState.Off } &&
                status.Workspace.PersonGuid is { } person
                ? await SyncBindingApplier.CurrentUserCandidatesAsync(nativeConnection, person, token)
                : Array.Empty<(string, string)>();
            return (status, resume: resume, candidates: candidates);
        }, cancellationToken);
        // If the file was switched or reopened during the query, the result belongs to another
        // workspace, so nothing is returned or stored.
        if (generation != LocalWorkspace.Current.Generation || path != LocalWorkspace.Current.FilePath)
            return (null, false);
        // A newer refresh has started, so this call returns its data without writing state; if
        // calls 1 and 2 overlap and 1 finishes last, only 2's values remain.
        if (version != _statusVersion)
            return (loaded.status, loaded.resume);
        SyncInfrastructureStatus? current = loaded.status;
        _infrastructureStatus = current;
        _statusPath = path;
        // Item3 is the candidate list from the tuple.
        IdentityCandidates = loaded.Item3;
        IsBound = current?.Workspace.IsSyncable == true;
        NeedsResume = loaded.resume;
        OpenConflicts = current?.OpenConflictCount ?? 0;
        // Counts queued outbox entries plus dirty aggregates; for example, 3 queued and 2 dirty
        // give 5.
        PendingChanges = (current?.PendingOutboxCount ?? 0) + (current?.DirtyAggregateCount ?? 0);
        AppSession.Current.WorkMode = IsBound ? AppWorkMode.Synced : AppWorkMode.Local;
        if (!string.IsNullOrWhiteSpace(current?.Workspace.ServerUrl))
            Credentials.LoadForServer(current.Workspace.ServerUrl);
        // A null status or a workspace with sync Off never needs sign-in.
        NeedsSignIn = current?.Workspace is { State: not SyncWorkspaceState.Off } && !Credentials.IsVerifiedFor(current.Workspace);
        // The first matching condition wins, in this order: no status, Off, Suspended, sign-in
        // needed, open identity question; the value is null only when none applies.
        BlockReason = current is null ? "Сначала откройте базу."
            : current.Workspace.State == SyncWorkspaceState.Off
                ? "Подключите Soltedex через мастер в настройках."
            : current.Workspace.State == SyncWorkspaceState.Suspended
                ? "Синхронизация отключена. Включите её в настройках; данные и очередь правок сохранены."
            : NeedsSignIn ? "Войдите в Soltedex в настройках. Файл помнит свою учётную запись, а пароль хранится на этом компьютере."
            : IdentityCandidates.Count > 0 || current.Workspace.HasPendingIdentityDecision
                ? "Ответьте на вопрос «Это тоже вы?» в настройках. Пока вопрос открыт, правки не отправляются."
            : null;
        CanSync = IsBound && BlockReason is null;
        return (current, loaded.resume);
    }

    public async Task<T> RunOperationAsync<T>(
        Func<string, Action<SyncProgress>, CancellationToken, Task<T>> action,
        bool binding = false,
        Action<SyncProgress>? onProgress = null,
        Func<T, Task>? completed = null)
    {
        // Progress is marshalled back through this queue, so the call must come from a window
        // thread; otherwise it throws before any state changes.
        DispatcherQueue dispatcher = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("Операцию нужно запускать из окна приложения.");
        using IDisposable synchronousOperation = WorkspaceOperationGate.Enter();
        // The source is disposed when the method returns, and _run is cleared before that.
        using var run = new CancellationTokenSource();
        string path = LocalWorkspace.Current.FilePath;
        long generation = LocalWorkspace.Current.Generation;
        var progressClock = Stopwatch.StartNew();
        // Starting at -100 lets the first message pass the 100 ms throttle at once.
        long lastProgress = -100;
        SyncStage lastStage = SyncStage.Idle;
        // Publishing the source lets Cancel reach this run.
        _run = run;
        IsBusy = true;
        IsApplyingBinding = binding;
        OnProgress(binding ? "Подготавливаем операцию…" : "Выполняем обмен…");
        Exception? failure = null;
        T result = default!;
        try
        {
            try
            {
                // The action runs on the thread pool inside exclusive access to the database at
                // path, and both the Task.Run and the exclusive wrapper observe the run token.
                result = await Task.Run(() => LocalCourtMonitoringService.Current.WithExclusiveDatabaseAsync(path,
                    () => action(path, message =>
                    {
                        long now = progressClock.ElapsedMilliseconds;
                        // Drops a message that arrives within 100 ms of the last shown one and has
                        // the same stage, while a stage change always passes; with the last
                        // message shown at 0 ms, a same-stage message at 30 ms is dropped and one
                        // at 130 ms is shown.
                        if (now - lastProgress < 100 && message.Stage == lastStage)
                            return;
                        lastProgress = now; lastStage = message.Stage;
                        dispatcher.TryEnqueue(() =>
                        {
                            // Skips updates that were queued after this run finished or was
                            // replaced.
                            if (_run != run)
                                return;
                            OnProgress(message.Text);
                            onProgress?.Invoke(message);
                        });
                    }, run.Token),
                    run.Token), run.Token);
                // The callback runs inside the try, so its failure is logged and rethrown like a
                // failure of the action.
                if (completed is not null)
                    await completed(result);
            }
            catch (OperationCanceledException) when (run.IsCancellationRequested) { OnProgress("Синхронизация остановлена."); throw; }
            catch (Exception ex) { OnProgress(ex.Message); throw; }
        }
        catch (Exception ex) { failure = ex; }
        // The failure was only captured so that this cleanup always runs: clear _run, refresh
        // status (its errors are only logged), reset the flags, notify the workspace, then
        // rethrow. A cancellation by this run's token logs the stop message, and any other
        // exception logs its own message.
        _run = null;
        try { await RefreshStatusAsync(); }
        catch (Exception ex) { OnProgress("Не удалось обновить состояние: " + ex.Message); }
        IsApplyingBinding = false;
        IsBusy = false;
        // Passes the generation captured when the run began.
        LocalWorkspace.Current.NotifyDataChanged(generation);
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    /// <summary>
    /// Runs the complete exchange, or asks the exchange already running to repeat once it finishes.
    /// </summary>
    public Task<SyncRunResult> SyncEverythingAsync(
        bool pushOnly = false,
        string? resetResource = null,
        bool binding = false)
    {
        // Joining does not start a new run; the repeat flag makes the running loop do one more
        // full pass when it finishes. A reset or a binding change cannot be merged into a running
        // exchange, so those calls throw.
        if (_exchange is not null)
        {
            if (resetResource is not null || binding)
                throw new InvalidOperationException("Дождитесь текущего обмена перед изменением привязки или сбросом ленты.");
            _repeatExchange = true;
            return _exchange;
        }
        // Clears a cancel request left over from a previous exchange.
        _cancelExchange = false;
        return _exchange = RunRequestedExchangeAsync(pushOnly, resetResource, binding);
    }

    private async Task<SyncRunResult> RunRequestedExchangeAsync(bool pushOnly, string? resetResource, bool binding)
    {
        // The generation is captured so that a workspace switch stops further passes.
        long generation = LocalWorkspace.Current.Generation;
        // Yielding first makes the caller receive the task before any loop work runs, so the
        // _exchange assignment in SyncEverythingAsync always happens before this finally block
        // clears it.
        await Task.Yield();
        try
        {
            SyncRunResult result;
            do
            {
                if (_cancelExchange || generation != LocalWorkspace.Current.Generation)
                    return SyncRunResult.Cancelled;
                // Cleared before each pass, so only requests made during this pass cause another
                // one.
                _repeatExchange = false;
                result = await SyncOnceAsync(pushOnly, resetResource, binding);
                // The options apply only to the first pass, which means repeat passes are plain
                // full exchanges.
                pushOnly = false;
                resetResource = null;
                binding = false;
            } while (_repeatExchange && !_cancelExchange && result is not SyncRunResult.Cancelled &&
                     generation == LocalWorkspace.Current.Generation);
            return result;
        }
        finally
        {
            // Runs whether the loop completed, was cancelled or threw, so a later
            // SyncEverythingAsync call starts a fresh exchange.
            _exchange = null;
            _repeatExchange = false;
        }
    }

    private async Task<SyncRunResult> SyncOnceAsync(bool pushOnly, string? resetResource, bool binding)
    {
        // Credentials are read before the operation runs, and the stored login is used only when
        // the normalized workspace server equals the credentials server.
        string login = Credentials.Login;
        string? credentialsServer = Credentials.Server;
        try
        {
            (string server, int waiting, int conflicts, bool incomplete, int rejected, bool interrupted) =
                await RunOperationAsync(async (path, progress, token) =>
                {
                    // A missing workspace or one that is not syncable ends the pass with
                    // WorkspaceNotBound.
                    SyncWorkspace workspace = await SyncWorkspaceStore.LoadAsync(path, token)
                        ?? throw SyncException.WorkspaceNotBound();
                    if (!workspace.IsSyncable)
                        throw SyncException.WorkspaceNotBound();
                    if (!Credentials.IsVerifiedFor(workspace))
                        throw SyncException.Authentication("Сначала войдите в Soltedex в настройках.");
                    string server = workspace.ServerUrl
                        ?? throw SyncException.Authentication("не задан сервер");
                    bool canUseStoredCredentials =
                        SyncWorkspaceStore.NormalizeServerUrl(server) == credentialsServer;
                    var session = SoltedexCredentialStore.CreateSession(
                        server,
                        canUseStoredCredentials ? login : null,
                        rememberCredentials: true,
                        forgetPassword: true);
                    string user = session.Login ?? throw SyncException.Authentication("не задана почта");
                    // A missing login or password raises an authentication error, which the catch
                    // below turns into a sign-in requirement.
                    string password = session.ReadPassword()
                        ?? throw SyncException.Authentication("введите пароль в настройках и повторите синхронизацию");
                    SyncHttpClient client = SoltedexSyncKit.CreateClient(server, user, password, session);
                    await using SqliteConnection connection = SoltedexSyncKit.OpenWorkspace(path);
                    // When a resource parses from resetResource, the session must first pass the
                    // administrator check, and then its feed is reset; without a parsed resource
                    // this step is skipped.
                    if (SyncResourcesCatalog.Parse(resetResource) is { } resource)
                    {
                        await SyncPreflight.VerifySessionAsync(connection, client, token, requireAdministrator: true);
                        await SyncStateStore.ResetFeedAsync(connection, resource, token);
                    }
                    // While the initial snapshots are unfinished, everything is pulled and
                    // unsynced records are marked for upload before the first push; a push-only
                    // run skips this.
                    if (!pushOnly && !await SyncStateStore.AllSnapshotsDoneAsync(connection, token))
                    {
                        await SoltedexSyncKit.PullEverythingAsync(connection, client, progress, token);
                        await SoltedexSyncKit.MarkUnsyncedForUploadAsync(connection, token);
                    }
                    List<PushSummary> pushed = [.. await SoltedexSyncKit.PushChangesAsync(connection, client, onProgress: progress, cancellationToken: token)];
                    // A second pull, mark and push round runs only if this is not a push-only run
                    // and no push was interrupted, so server changes and newly marked records are
                    // exchanged too.
                    if (!pushOnly && !pushed.Any(summary => summary.Interrupted))
                    {
                        await SoltedexSyncKit.PullEverythingAsync(connection, client, progress, token);
                        await SoltedexSyncKit.MarkUnsyncedForUploadAsync(connection, token);
                        pushed.AddRange(await SoltedexSyncKit.PushChangesAsync(connection, client, onProgress: progress, cancellationToken: token));
                    }
                    // The final counts are read back from the database after all rounds.
                    int waiting = await SoltedexSyncKit.PendingChangeCountAsync(connection, token);
                    int conflicts = await SyncConflictResolver.CountOpenAsync(connection, token);
                    bool incomplete = !await SyncStateStore.AllSnapshotsDoneAsync(connection, token) ||
                        await SoltedexSyncKit.HasPendingDownloadsAsync(connection, token);
                    // Credentials are saved as verified only after the whole exchange succeeded.
                    session.SaveVerifiedCredentials(
                        server, user, password, workspace.AccountGuid);
                    // Rejected is the sum of Failed over all push summaries, and interrupted is
                    // true if any summary was interrupted.
                    return (server, waiting, conflicts, incomplete, pushed.Sum(static summary => summary.Failed),
                        pushed.Any(static summary => summary.Interrupted));
                }, binding, completed: _ => AppSession.Current.RefreshActorAsync());
            Credentials.LoadForServer(server);
            // The run counts as complete only with nothing waiting, no conflicts, no interruption
            // and the initial download done; for example, 0 waiting and 1 conflict give Partial
            // with the counts in the message.
            bool complete = waiting == 0 && conflicts == 0 && !interrupted && !incomplete;
            OnProgress(complete
                ? pushOnly ? "Отправка завершена. Входящие изменения не проверялись." : "Синхронизация завершена."
                : $"Обмен выполнен частично. Ожидают отправки: {waiting}. Конфликтов: {conflicts}. Отклонено: {rejected}.");
            return complete ? SyncRunResult.Completed : SyncRunResult.Partial;
        }
        catch (OperationCanceledException) { return SyncRunResult.Cancelled; }
        catch (SyncException ex) when (ex.Kind is SyncErrorKind.AuthenticationFailed or SyncErrorKind.AccountMismatch)
        {
            // After an authentication failure or an account mismatch, sign-in is forced and status
            // is refreshed so NeedsSignIn and BlockReason update before the error is rethrown. A
            // cancellation returns Cancelled, and any other exception passes through unchanged.
            Credentials.RequireSignIn();
            await RefreshStatusAsync();
            throw;
        }
    }

    /// <summary>Resumes an unfinished initial exchange of the bound workspace.</summary>
    public Task<SyncRunResult> ResumeInitialAsync() => SyncEverythingAsync(binding: true);

    /// <summary>Downloads the tenant without sending local changes.</summary>
    public async Task DownloadInitialAsync()
    {
        // Only pulls: nothing is marked for upload and nothing is pushed.
        await RunOperationAsync<object?>(async (path, progress, token) =>
        {
            SyncWorkspace workspace = await SyncWorkspaceStore.LoadAsync(path, token) ?? throw SyncException.WorkspaceNotBound();
            if (!workspace.IsSyncable || !Credentials.IsVerifiedFor(workspace))
                throw SyncException.Authentication("Включите синхронизацию и войдите в Soltedex в настройках.");
            var session = SoltedexCredentialStore.CreateSession(
                workspace.ServerUrl, Credentials.Login, true, true);
            SyncHttpClient client = SoltedexSyncKit.CreateClient(
                workspace.ServerUrl, session.Login, session.ReadPassword(), session);
            await using SqliteConnection db = SoltedexSyncKit.OpenWorkspace(path);
            await SoltedexSyncKit.PullEverythingAsync(db, client, progress, token);
            return null;
        },
        completed: _ => AppSession.Current.RefreshActorAsync());
        OnProgress("Данные получены. Ответьте на вопрос о второй карточке в настройках перед отправкой правок.");
    }

    public async Task DiscardRejectedAsync(string operationId)
    {
        // The progress callback is unused, and the rejected operation named by operationId is
        // discarded through DiscardEdit with a freshly built client.
        await RunOperationAsync<object?>(async (path, _, token) =>
        {
            SyncWorkspace workspace = await SyncWorkspaceStore.LoadAsync(path, token) ?? throw SyncException.WorkspaceNotBound();
            if (!workspace.IsSyncable || !Credentials.IsVerifiedFor(workspace))
                throw SyncException.Authentication("Войдите в Soltedex в настройках.");
            string server = workspace.ServerUrl ?? throw SyncException.Authentication("не задан сервер");
            var session = SoltedexCredentialStore.CreateSession(
                server, Credentials.Login, true, true);
            SyncHttpClient client = SoltedexSyncKit.CreateClient(
                server, session.Login, session.ReadPassword(), session);
            await using SqliteConnection connection = SoltedexSyncKit.OpenWorkspace(path);
            await DiscardEdit.ApplyAsync(connection, client, operationId, token);
            return null;
        });
    }

    public async Task SignInAsync(string login, string password)
    {
        // Arguments are validated before any state changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);
        await RunOperationAsync(async (path, progress, token) =>
        {
            SyncWorkspace workspace = await SyncWorkspaceStore.LoadAsync(path, token) ?? throw SyncException.WorkspaceNotBound();
            // Only sync Off or a blank server URL block sign-in, so a Suspended workspace can
            // still sign in.
            if (workspace.State == SyncWorkspaceState.Off || string.IsNullOrWhiteSpace(workspace.ServerUrl))
                throw SyncException.WorkspaceNotBound();
            progress(new SyncProgress(SyncStage.Checking, "Проверяем учётную запись Soltedex…"));
            var session = SoltedexCredentialStore.CreateSession(
                workspace.ServerUrl, login, rememberCredentials: false, forgetPassword: false);
            // The server confirms the login, and then the returned account must match the
            // workspace's bound account before anything is saved.
            SyncAccountInfo account = await SoltedexSyncKit.SignInAsync(workspace.ServerUrl, login, password, session, cancellationToken: token);
            await using SqliteConnection connection = SoltedexSyncKit.OpenWorkspace(path);
            await SoltedexSyncKit.VerifyBoundAccountAsync(connection, workspace.ServerUrl, account, token);
            session.SaveVerifiedCredentials(workspace.ServerUrl, login, password, account.Guid);
            return account;
        }, binding: true);
        OnProgress("Вход выполнен. Теперь можно синхронизировать базу.");
    }

    public async Task SignOutAsync()
    {
        await RunOperationAsync<object?>(async (path, progress, token) =>
        {
            SyncWorkspace workspace = await SyncWorkspaceStore.LoadAsync(path, token) ?? throw SyncException.WorkspaceNotBound();
            // Forgets the credentials stored for this workspace's server; without a server URL
            // nothing is forgotten, but status is still refreshed.
            if (workspace.ServerUrl is { } server)
                SoltedexCredentialStore.CreateSession(server, null, true, true).Forget();
            return null;
        }, binding: true);
        OnProgress("Вы вышли из Soltedex. Записи сохранены; для обмена войдите снова.");
    }

    public void Cancel()
    {
        // Stops the exchange loop from starting another pass and cancels the current operation's
        // token; with nothing running only the flags change, and the next SyncEverythingAsync call
        // clears them.
        _cancelExchange = true;
        _repeatExchange = false;
        _run?.Cancel();
    }

    private void OnProgress(string text)
    {
        StatusText = text;
        _log.Add($"{DateTime.Now:HH:mm:ss}  {text}");
        // Trims from the front so the newest 80 lines remain; at 81 entries the oldest one is
        // removed.
        if (_log.Count > 80)
            _log.RemoveRange(0, _log.Count - 80);
    }
}
