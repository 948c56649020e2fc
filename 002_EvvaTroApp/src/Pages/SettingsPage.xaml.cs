/*
 * Runs the settings page for the open workspace file: it shows the sync state, the author choice
 * and identity questions, and starts actions on that file. Page_Loaded subscribes to workspace and
 * sync events and calls RefreshAsync. RefreshAsync loads a status snapshot, the author list and
 * the identity candidates. RenderState then builds every button state and text from that snapshot
 * plus the live SyncCoordinator. Every action goes through PerformAsync, which reports the outcome
 * in NoticeBar and refreshes afterwards. Handlers that change the file capture
 * _displayedGeneration first, so RequireWorkspace can refuse when another database has been opened
 * since.
 */
using System.ComponentModel;
using EvvaTro.Soltedex;
using EvvaTro.Core.Identity;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using EvvaTro.App.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace EvvaTro.App.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Last status snapshot. It is null before the first load and after a failed one, and
    /// RenderState then treats the workspace as unavailable.
    /// </summary>
    private SyncInfrastructureStatus? _status;
    /// <summary>
    /// Set while RefreshAsync fills ActorBox, so ActorBox_SelectionChanged ignores the programmatic
    /// selection instead of calling SelectActorAsync.
    /// </summary>
    private bool _loadingActor;
    /// <summary>
    /// True between Loaded and Unloaded; queued event callbacks and the refresh in PerformAsync
    /// check it before touching the page.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Each RefreshAsync takes the next number, and unloading also bumps it. A load applies its
    /// results only while its number is still current: if load 1 and load 2 overlap and load 1
    /// finishes last, its results are dropped.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// File path and generation the displayed data was read from. RenderState disables actions when
    /// they no longer match the open workspace, and action handlers pass the generation to
    /// RequireWorkspace.
    /// </summary>
    private string? _displayedPath;
    private long _displayedGeneration;

    private SyncCoordinator Sync => SyncCoordinator.Current;
    public AppSession Session { get; } = AppSession.Current;

    public SettingsPage()
    {
        InitializeComponent();
        Loaded += Page_Loaded;
        Unloaded += Page_Unloaded;
        // Renders once with a null status, so every workspace action starts disabled until the
        // first load completes.
        RenderState();
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        _active = true;
        // Subscribed here and removed in Page_Unloaded, so a page that is loaded again holds
        // exactly one handler per event.
        LocalWorkspace.Current.PathChanged += Workspace_Changed;
        LocalWorkspace.Current.DataChanged += Workspace_Changed;
        Sync.PropertyChanged += Sync_Changed;
        await RefreshAsync();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _active = false;
        // Invalidates any load still in flight, so it cannot write into an unloaded page.
        _loadVersion++;
        LocalWorkspace.Current.PathChanged -= Workspace_Changed;
        LocalWorkspace.Current.DataChanged -= Workspace_Changed;
        Sync.PropertyChanged -= Sync_Changed;
    }

    /// <summary>
    /// Events may arrive off the UI thread, so the work is queued on the dispatcher; _active is
    /// checked when the callback runs because the page may have unloaded in between.
    /// </summary>
    private void Workspace_Changed(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(async () =>
    {
        if (_active) await RefreshAsync();
    });

    /// <summary>
    /// Sync property changes only need a re-render; the stored snapshot is reused.
    /// </summary>
    private void Sync_Changed(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        if (_active) RenderState();
    });

    private async Task RefreshAsync()
    {
        // The path is captured before the awaits so the final check can tell whether a different
        // file was opened meanwhile.
        var version = ++_loadVersion;
        var path = LocalWorkspace.Current.FilePath;
        try
        {
            var snapshot = await Sync.RefreshStatusAsync();
            await Session.RefreshActorAsync();
            var people = await new WorkspaceActorService().ListCandidatesAsync(path);
            // Drop the results if the page unloaded, a newer load started, or the open file
            // changed during the awaits.
            if (!_active || version != _loadVersion || path != LocalWorkspace.Current.FilePath) return;
            _status = snapshot.status;
            _displayedPath = path;
            // The generation is read when results are applied, not when the load started.
            _displayedGeneration = LocalWorkspace.Current.Generation;
            DatabaseNameText.Text = Path.GetFileNameWithoutExtension(path);
            // Keeps the ActorBox assignments below from triggering an author change.
            _loadingActor = true;
            // First entry has a null Guid and means "no author"; it is also the fallback when the
            // session's current person is not in the list.
            var actors = new List<ActorChoice> { new(null, "Не выбран", null) };
            actors.AddRange(people.Select(person => new ActorChoice(person.Guid, person.DisplayName, person.AvatarUrl)));
            ActorBox.ItemsSource = actors;
            ActorBox.SelectedItem = actors.FirstOrDefault(item =>
                string.Equals(item.Guid, Session.CurrentPersonGuid, StringComparison.OrdinalIgnoreCase)) ?? actors[0];
            // Each identity candidate gets an explanation: the one matching the pending local
            // identity guid is the pre-binding author card, and the others share a name with the
            // user's server card.
            IdentityItems.ItemsSource = Sync.IdentityCandidates.Select(person =>
                new IdentityChoice(person.Guid, person.Name,
                    string.Equals(person.Guid, _status?.Workspace.PendingIdentityLocalGuid,
                        StringComparison.OrdinalIgnoreCase)
                        ? "Эта карточка была автором записей до подключения Soltedex."
                        : "Имя совпадает с вашей карточкой Soltedex; у этой карточки есть локальные данные."));
            RenderState();
        }
        catch (Exception ex)
        {
            // The same staleness check applies on failure, so an error from a superseded load does
            // not wipe newer data.
            if (!_active || version != _loadVersion || path != LocalWorkspace.Current.FilePath) return;
            _status = null;
            RenderState();
            Notice("Не удалось прочитать настройки", ex.Message, InfoBarSeverity.Error);
        }
        finally
        {
            // Cleared only by the latest load, so an older load finishing cannot cancel a newer
            // load's guard.
            if (version == _loadVersion) _loadingActor = false;
        }
    }

    private void RenderState()
    {
        var workspace = _status?.Workspace;
        // With no workspace both flags are false, because the null-propagated state never equals
        // an enum value.
        var local = workspace?.State == SyncWorkspaceState.Off;
        var suspended = workspace?.State == SyncWorkspaceState.Suspended;
        // Actions are usable only if the snapshot belongs to the currently open file and
        // generation, and sync is not blocking workspace changes.
        var usable = workspace != null && _displayedPath == LocalWorkspace.Current.FilePath
            && _displayedGeneration == LocalWorkspace.Current.Generation && !Sync.BlocksWorkspaceChanges;
        // Binding is offered only for a personal (Off) workspace; sign-in/out, make-local and
        // toggle need a bound one.
        BindButton.IsEnabled = usable && local;
        SignInOutButton.IsEnabled = MakeLocalButton.IsEnabled = ToggleSyncButton.IsEnabled = usable && !local;
        ToggleSyncButton.Content = suspended ? "Включить синхронизацию" : "Отключить синхронизацию";
        SignInOutButton.Content = Sync.NeedsSignIn ? "Войти…" : "Выйти из учётной записи…";
        ActorBox.IsEnabled = usable && local;
        BackupButton.IsEnabled = OpenDatabaseButton.IsEnabled = NewDatabaseButton.IsEnabled = usable;
        IdentityItems.IsEnabled = usable;
        IdentityPanel.Visibility = Sync.IdentityCandidates.Count > 0 && !local ? Visibility.Visible : Visibility.Collapsed;
        SyncNowButton.IsEnabled = usable && (Sync.CanSync || Sync.CanResumeInitial);
        // When full sync is unavailable but the initial download can resume, the button finishes
        // the download; SyncNow_Click uses the same condition.
        SyncNowButton.Label = !Sync.CanSync && Sync.CanResumeInitial ? "Завершить загрузку" : "Синхронизировать";
        StopButton.IsEnabled = Sync.IsBusy;
        // Conflicts stay reachable for any bound workspace, and for a personal one only while open
        // conflicts remain.
        ConflictsButton.IsEnabled = usable && (_status?.OpenConflictCount > 0 || !local);
        SyncProgress.Visibility = Sync.IsBusy ? Visibility.Visible : Visibility.Collapsed;
        OperationText.Text = Sync.StatusText;
        AuthorHintText.Text = local
            ? "Выберите человека, от чьего имени вести записи. Карточку можно создать в разделе «Контакты»."
            : "Автор задан учётной записью Soltedex и сохраняется при отключении синхронизации. Чтобы выбрать другого автора, сделайте базу личной.";
        ServerText.Text = workspace?.ServerUrl ?? "Не подключён";
        AccountText.Text = local ? "Подключите аккаунт через мастер" :
            Sync.NeedsSignIn ? "Требуется вход в учётную запись этой базы" :
            Sync.Credentials.Login ?? "Учётная запись этой базы";
        // Zero, negative and values above the largest second count
        // DateTimeOffset.FromUnixTimeSeconds accepts show "no sync yet" instead of throwing.
        LastSyncText.Text = _status?.LastExchangeAt is long seconds and > 0 and <= 253_402_300_799L
            ? $"Последний обмен данными: {DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime():dd.MM.yyyy HH:mm}"
            : "Синхронизации ещё не было";
        ModeInfo.Severity = InfoBarSeverity.Informational;
        // The title is chosen by the first matching condition, in this order: no data, personal,
        // suspended, busy, sign-in needed, identity questions pending, unfinished initial
        // download, enabled.
        ModeInfo.Title = workspace == null ? "Состояние базы недоступно" : local ? "База личная — данные на этом компьютере" :
            suspended ? "Синхронизация отключена" : Sync.IsBusy ? "Выполняется операция" :
            Sync.NeedsSignIn ? "Нужно войти в Soltedex" :
            Sync.IdentityCandidates.Count > 0 || workspace.HasPendingIdentityDecision ? "Синхронизация приостановлена" :
            Sync.NeedsResume ? "Первая загрузка не завершена" : "Синхронизация включена";
        // A block reason from the coordinator overrides both the resume hint and the
        // pending/conflict counts.
        ModeInfo.Message = workspace == null ? "Откройте базу через меню «Файл»." :
            local ? "Для обмена с сервером нажмите «Подключить Soltedex». Мастер покажет план и создаст резервную копию перед изменением базы." :
            Sync.BlockReason ?? (Sync.NeedsResume ? "Повторите синхронизацию: она продолжится с сохранённого места. Подключать базу заново не нужно." :
            $"Для обмена нажмите «Синхронизировать». Ожидают отправки: {Sync.PendingChanges}. Расхождений: {Sync.OpenConflicts}.");
        // Warning only for an active bound workspace that is blocked, needs resume, or has
        // conflicts.
        if (!local && !suspended && (Sync.BlockReason != null || Sync.NeedsResume || Sync.OpenConflicts > 0)) ModeInfo.Severity = InfoBarSeverity.Warning;
        // A non-null workspace implies a non-null _status, which the ! relies on.
        SyncStatusText.Text = workspace == null ? "Нет данных." :
            $"Состояние: {workspace.StateLabel}\nИдентификатор базы: {workspace.WorkspaceGuid}\n" +
            $"Разделов: {_status!.ResourceCount}\nОпераций в очереди: {_status.PendingOutboxCount}\n" +
            $"Изменённых записей: {_status.DirtyAggregateCount}\nРасхождений: {_status.OpenConflictCount}" +
            (string.IsNullOrWhiteSpace(_status.BlockedReason) ? "" : $"\nТребует проверки: {_status.BlockedReason}");
    }

    private void Diagram_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 760 pixels the diagram stacks into three rows, each card spanning all three
        // columns; otherwise the cards sit side by side in row 0.
        var narrow = e.NewSize.Width < 760;
        Grid.SetColumnSpan(DatabaseCard, narrow ? 3 : 1);
        Grid.SetColumn(ConnectionIcon, narrow ? 0 : 1);
        Grid.SetColumnSpan(ConnectionIcon, narrow ? 3 : 1);
        Grid.SetRow(ConnectionIcon, narrow ? 1 : 0);
        Grid.SetColumn(ServerCard, narrow ? 0 : 2);
        Grid.SetColumnSpan(ServerCard, narrow ? 3 : 1);
        Grid.SetRow(ServerCard, narrow ? 2 : 0);
        ConnectionIcon.Glyph = narrow ? "\uE8CB" : "\uE8AB";
    }

    private async void ActorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by RefreshAsync and any cleared selection, where SelectedItem is
        // not an ActorChoice.
        if (_loadingActor || ActorBox.SelectedItem is not ActorChoice choice) return;
        await PerformAsync(() => Session.SelectActorAsync(choice.Guid));
    }

    private void Bind_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.OpenPage(typeof(BindingWizardPage), null, "settings");
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => Sync.Cancel();

    private void Conflicts_Click(object sender, RoutedEventArgs e)
    {
        MainWindow.Instance?.OpenPage(typeof(SyncConflictsPage), null, "settings");
    }

    private async void Log_Click(object sender, RoutedEventArgs e)
    {
        await AppDialogs.TipAsync(XamlRoot, "Журнал синхронизации", Sync.LogLines.Count == 0
            ? Sync.StatusText : string.Join('\n', Sync.LogLines));
    }

    /// <summary>
    /// Same condition as the button label: resume the initial download when that is the only
    /// option, otherwise run a full sync.
    /// </summary>
    private async void SyncNow_Click(object sender, RoutedEventArgs e)
        => await PerformAsync(async () => { if (!Sync.CanSync && Sync.CanResumeInitial) await Sync.DownloadInitialAsync(); else await Sync.SyncEverythingAsync(); });

    private async void ToggleSync_Click(object sender, RoutedEventArgs e)
    {
        // Captured before the confirmation dialog, so switching files while the dialog is open
        // makes RequireWorkspace throw.
        var generation = _displayedGeneration;
        // A suspended workspace is reattached without confirmation; any other state asks before
        // detaching.
        var detached = _status?.Workspace.State == SyncWorkspaceState.Suspended;
        if (!detached && !await ConfirmAsync("Отключить синхронизацию?", "Отключить",
                "База и записи останутся на этом компьютере. Неотправленные правки сохранятся. Включить обмен снова можно без мастера и без повторного входа, если сохранённый вход ещё действует.")) return;
        await PerformAsync(async () =>
        {
            RequireWorkspace(generation);
            await Sync.RunOperationAsync(async (path, progress, token) =>
            {
                // Each operation opens its own workspace connection on the path supplied by
                // RunOperationAsync and disposes it when done.
                await using var db = SoltedexSyncKit.OpenWorkspace(path);
                if (detached) await SyncWorkspaceStore.ReattachAsync(db, token);
                else await SyncWorkspaceStore.DetachAsync(db, token);
                return true;
            });
            Notice(detached ? "Синхронизация включена" : "Синхронизация отключена",
                detached ? "Нажмите «Синхронизировать», чтобы обменяться изменениями." : "Данные и очередь правок сохранены.");
        });
    }

    private async void SignInOut_Click(object sender, RoutedEventArgs e)
    {
        var generation = _displayedGeneration;
        // With a valid sign-in the button signs out after confirmation; otherwise it shows a login
        // dialog.
        if (!Sync.NeedsSignIn)
        {
            if (!await ConfirmAsync("Выйти из учётной записи?", "Выйти", "Сохранённый пароль и токены этой учётной записи будут удалены с этого компьютера. Данные останутся в базе. Для обмена потребуется войти снова; это касается и других файлов с этим сохранённым входом."))
                return;
            await PerformAsync(() =>
            {
                RequireWorkspace(generation);
                return Sync.SignOutAsync();
            });
            return;
        }

        var login = new TextBox { Header = "Почта", Text = Sync.Credentials.Login ?? "", PlaceholderText = "name@example.com" };
        var password = new PasswordBox { Header = "Пароль" };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = _status?.Workspace.ServerUrl ?? "Soltedex", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Войдите под той же учётной записью, к которой подключена эта база.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(login); panel.Children.Add(password);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = "Вход в Soltedex", Content = panel,
            PrimaryButtonText = "Войти", CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false
        };
        // The primary button starts disabled and is enabled only with a non-blank login and a
        // non-empty password.
        void Validate() => dialog.IsPrimaryButtonEnabled =
            !string.IsNullOrWhiteSpace(login.Text) && !string.IsNullOrEmpty(password.Password);
        login.TextChanged += (_, _) => Validate();
        password.PasswordChanged += (_, _) => Validate();
        if (await AppDialogs.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        var secret = password.Password;
        // The password is copied into a local and the box cleared before the sign-in call runs.
        password.Password = "";
        await PerformAsync(() =>
        {
            RequireWorkspace(generation);
            return Sync.SignInAsync(login.Text.Trim(), secret);
        });
    }

    private async void MakeLocal_Click(object sender, RoutedEventArgs e)
    {
        var generation = _displayedGeneration;
        if (!await ConfirmAsync("Сделать базу личной?", "Сделать личной",
                "Связь с сервером и аккаунтом будет удалена. Записи и ваши правки останутся в файле, но прежняя очередь обмена и ожидающие денежные команды будут сброшены. Данные в Soltedex не изменятся.\n\n" +
                $"Сейчас ожидают отправки: {Sync.PendingChanges}. Перед изменением будет создана проверенная резервная копия. " +
                "Позже базу можно подключить к любой учётной записи через мастер. При следующем подключении данные Soltedex будут загружены целиком заново. Для временной паузы используйте «Отключить синхронизацию»."))
            return;
        // Declared outside the closures so the operation can fill it and PerformAsync's backupPath
        // callback can still report the copy if a later step fails or is cancelled.
        string? backup = null;
        await PerformAsync(async () =>
        {
            RequireWorkspace(generation);
            // The current author is captured first and reselected by the final callback after the
            // conversion.
            var actor = Session.CurrentPersonGuid;
            await Sync.RunOperationAsync(async (path, progress, token) =>
            {
                backup = await DatabaseBackup.CreateAsync(path, "до превращения базы в личную", token);
                await using var db = SoltedexSyncKit.OpenWorkspace(path);
                await SyncWorkspaceStore.MakeLocalAsync(db, token);
                return backup;
            }, true, null, _ => Session.SelectActorAsync(actor));
            Notice("База стала личной", $"Записи сохранены. Резервная копия: {backup}");
        }, () => backup);
    }


    private async void LinkIdentity_Click(object sender, RoutedEventArgs e)
        => await ResolveIdentityAsync(sender, true);

    private async void DismissIdentity_Click(object sender, RoutedEventArgs e)
        => await ResolveIdentityAsync(sender, false);

    private async Task ResolveIdentityAsync(object sender, bool merge)
    {
        // The candidate guid comes from the button's Tag; a blank guid or a non-Button sender does
        // nothing.
        if (sender is not Button { Tag: string guid } || string.IsNullOrWhiteSpace(guid)) return;
        var person = ((Button)sender).DataContext as IdentityChoice;
        var name = person is null || string.IsNullOrWhiteSpace(person.Name) ? "эта карточка" : person.Name;
        var generation = _displayedGeneration;
        if (!await ConfirmAsync(merge ? "Объединить карточки?" : "Оставить отдельной карточкой?",
                merge ? "Да, это я — объединить" : "Да, это другой человек",
                merge
                    ? $"Записи и ссылки карточки «{name}» перейдут на вашу карточку Soltedex «{Session.CurrentPersonName}», а дубль будет удалён. Сначала создадим резервную копию."
                    : $"«{name}» останется отдельным контактом и сможет отправиться в Soltedex как отдельная карточка. Приложение запомнит этот ответ в базе."))
            return;
        await PerformAsync(async () =>
        {
            RequireWorkspace(generation);
            await Sync.RunOperationAsync(async (path, progress, token) =>
            {
                await using var db = SoltedexSyncKit.OpenWorkspace(path);
                // The candidate list is re-read inside the operation. A guid already resolved
                // throws, and PerformAsync shows the message and refreshes the page.
                var workspace = await SyncWorkspaceStore.LoadAsync(db, token) ?? throw SyncException.WorkspaceNotBound();
                var server = workspace.PersonGuid ?? throw SyncException.WorkspaceNotBound();
                var candidates = await SyncBindingApplier.CurrentUserCandidatesAsync(db, server, token);
                if (!candidates.Any(candidate => string.Equals(candidate.Guid, guid, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Эта карточка уже обработана или больше не требует сверки. Настройки будут обновлены.");
                if (merge)
                {
                    // Only merging makes a backup; dismissing just records the answer.
                    await DatabaseBackup.CreateAsync(path, "до объединения карточек", token);
                    await SyncBindingApplier.RelinkCurrentUserAsync(db, guid, server, token);
                }
                else await SyncWorkspaceStore.DismissIdentityCandidateAsync(db, guid, token);
                return true;
            }, true, null, _ => Session.RefreshActorAsync());
            Notice(merge ? "Карточки объединены" : "Карточка оставлена отдельно",
                "Решение сохранено. Когда все вопросы решены, можно синхронизировать базу.");
        });
    }

    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
        => await PerformAsync(WorkspaceController.OpenFolderAsync);

    private async void OpenDatabase_Click(object sender, RoutedEventArgs e)
        => await PerformAsync(async () => { if (MainWindow.Instance is { } window) await WorkspaceController.PickAndOpenAsync(window); });

    private async void NewDatabase_Click(object sender, RoutedEventArgs e)
        => await PerformAsync(async () => { if (MainWindow.Instance is { } window) await WorkspaceController.PickAndCreateAsync(window); });

    /// <summary>
    /// The backup runs through RunOperationAsync like the other file operations, and the resulting
    /// path is shown.
    /// </summary>
    private async void Backup_Click(object sender, RoutedEventArgs e)
        => await PerformAsync(async () => { var copy = await Sync.RunOperationAsync((path, progress, token) => DatabaseBackup.CreateAsync(path, "копия пользователя", token)); Notice("Резервная копия создана", copy); });

    private async void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        await PerformAsync(async () =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaTro", "Backups");
            // Created first so the folder lookup and launch succeed on a first run with no backups
            // yet.
            Directory.CreateDirectory(folder);
            await Windows.System.Launcher.LaunchFolderAsync(
                await StorageFolder.GetFolderFromPathAsync(folder));
        });
    }

    /// <summary>
    /// Cancellation gets a neutral notice and other exceptions an error notice; both append the
    /// backup path when the callback returns one. The page refreshes afterwards whether the action
    /// succeeded or not, if still loaded.
    /// </summary>
    private async Task PerformAsync(Func<Task> action, Func<string?>? backupPath = null)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            Notice("Операция остановлена", WithBackup("Сохранённые данные остались в базе."));
        }
        catch (Exception ex)
        {
            Notice("Не удалось выполнить действие", WithBackup(ex.Message), InfoBarSeverity.Error);
        }
        finally { if (_active) await RefreshAsync(); }

        string WithBackup(string text) =>
            backupPath?.Invoke() is { } path ? $"{text}\nРезервная копия: {path}" : text;
    }

    private void Notice(string title, string text, InfoBarSeverity severity = InfoBarSeverity.Success)
    {
        NoticeBar.Title = title; NoticeBar.Message = text; NoticeBar.Severity = severity; NoticeBar.IsOpen = true;
    }

    private async Task<bool> ConfirmAsync(string title, string verb, string message)
    {
        // Cancel is the default button, so pressing Enter does not confirm a destructive action.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = message,
            PrimaryButtonText = verb, CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close };
        return await AppDialogs.ShowAsync(dialog) == ContentDialogResult.Primary;
    }

    private static void RequireWorkspace(long generation)
    {
        // Compares the generation captured when the action started with the open workspace, so an
        // action never applies to a file opened in the meantime.
        if (generation != LocalWorkspace.Current.Generation)
            throw new InvalidOperationException("Открыта другая база. Повторите действие в её настройках.");
    }
}
