/*
 * Drives the wizard that binds the local workspace to a Soltedex server, in two phases. ScanAsync
 * checks the credentials, reads the binding plan and fills the Decisions stage with summaries and
 * per-record choices. ApplyAsync then runs backup and binding inside the sync coordinator, saves
 * the verified credentials and starts the first exchange. Stage, IsBusy and the identity flags
 * together gate CanApply, and the account and local-data flag stored by the scan are read again by
 * the apply step. The helper classes turn each plan choice into a selectable row and collect the
 * chosen local-to-server links.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.App.Services;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;

namespace EvvaTro.App.ViewModels;

/// <summary>
/// The Soltedex binding wizard: signs in and reads the server's contacts and cases, shows which
/// local records will be linked or created, then backs the file up, binds it and runs the first
/// exchange through the sync coordinator.
/// </summary>
public sealed partial class BindingWizardViewModel : ObservableObject
{
    public enum StageKind { Intro, Decisions, Applying, Resume, Done, Failed }

    /// <summary>
    /// Set only by a successful ScanAsync; ApplyAsync refuses to run while it is null.
    /// </summary>
    private SyncAccountInfo? _account;
    private bool _hasLocalData;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApply))] public partial StageKind Stage { get; set; }
    [ObservableProperty] public partial string Server { get; set; } = "";
    [ObservableProperty] public partial string Login { get; set; } = "";
    /// <summary>
    /// Not observable, so typing a password never re-evaluates CanApply or raises a change.
    /// </summary>
    public string Password { get; set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApply))] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string ProgressText { get; set; } = "";
    [ObservableProperty] public partial string AccountName { get; set; } = "";
    [ObservableProperty] public partial string LocalAuthorName { get; set; } = "";
    [ObservableProperty] public partial IReadOnlyList<BindingSummary> Summaries { get; set; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApply))] public partial bool NeedsIdentityConfirmation { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanApply))] public partial bool IdentityConfirmed { get; set; }
    [ObservableProperty] public partial string OtherAuthorsNotice { get; set; } = "";
    [ObservableProperty] public partial string ResultText { get; set; } = "";
    public ObservableCollection<BindingProgressStep> Steps { get; } = [];
    public ObservableChoiceList Choices { get; } = [];

    /// <summary>
    /// Binding needs the plan read and, when the file has its own author, the user's word that
    /// the author and the Soltedex user are the same person.
    /// </summary>
    public bool CanApply => Stage == StageKind.Decisions && !IsBusy && (!NeedsIdentityConfirmation || IdentityConfirmed);

    public async Task ScanAsync()
    {
        // A failed check has already switched Stage to Failed with a message, so nothing is
        // scanned.
        if (!Validate()) return;
        IsBusy = true;
        ProgressText = "Проверяем учётную запись Soltedex…";
        try
        {
            var path = LocalWorkspace.Current.FilePath;
            // Both flags false: nothing is remembered or forgotten while only scanning.
            var session = SoltedexCredentialStore.CreateSession(Server, Login.Trim(), rememberCredentials: false, forgetPassword: false);
            var account = await SoltedexSyncKit.SignInAsync(Server, Login.Trim(), Password, session);
            if (!account.IsActive) throw SyncException.Authentication("Учётная запись Soltedex отключена.");
            var me = AppSession.Current;
            // Progress of the plan comes from a worker thread; Progress posts it back to the page's.
            IProgress<string> report = new Progress<string>(text => ProgressText = text);
            var (hasLocal, plan, others) = await DatabaseWork.RunAsync(async token =>
            {
                await using var db = SoltedexSyncKit.OpenWorkspace(path);
                var local = await SoltedexSyncKit.HasLocalCrmDataAsync(db, token);
                // Without local CRM data there is nothing to match, so no plan is built and the
                // Decisions stage shows empty summaries and choices.
                var found = local
                    ? await SoltedexSyncKit.PlanBindingAsync(db, Server, Login.Trim(), Password, session, onProgress: progress => report.Report(progress.Text), cancellationToken: token)
                    : null;
                return (local, found, await SoltedexSyncKit.OtherAuthorCountAsync(db, me.CurrentPersonGuid, token));
            });
            _account = account;
            _hasLocalData = hasLocal;
            AccountName = string.IsNullOrWhiteSpace(account.FullName) ? Login.Trim() : account.FullName;
            LocalAuthorName = me.CurrentPersonName ?? "";
            Summaries = plan?.Summaries ?? [];
            Choices.Reset(plan?.Choices ?? []);
            // Confirmation is only required when local records exist and the session already has
            // its own author card.
            NeedsIdentityConfirmation = hasLocal && me.HasActor;
            // Reset on every scan so an earlier confirmation does not carry over to a new plan.
            IdentityConfirmed = false;
            OtherAuthorsNotice = others > 0
                ? $"В базе есть записи других авторов: {others}. После подключения они останутся с прежним автором."
                : "";
            Stage = StageKind.Decisions;
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ApplyAsync()
    {
        // Validate is repeated because the fields stay editable after the scan; a server that
        // passes it makes NormalizeServerUrl non-null below.
        if (!CanApply || _account is not { } account || !Validate()) return;
        var server = SyncWorkspaceStore.NormalizeServerUrl(Server)!;
        var login = Login.Trim();
        var password = Password;
        var links = Choices.SelectedLinks();
        // The file's own author card waits for the settings' "is this also you?" answer.
        var pendingIdentity = NeedsIdentityConfirmation ? AppSession.Current.CurrentPersonGuid : null;
        // Inputs are copied into locals here so the operation callback uses this snapshot and not
        // fields that may change later.
        var hasLocal = _hasLocalData;
        Steps.Clear();
        // Three steps with fixed indexes: 0 backup, 1 binding, 2 first exchange; the callbacks
        // below report by these indexes.
        foreach (var title in new[] { "Резервная копия", "Привязка базы", "Первый обмен" }) Steps.Add(new BindingProgressStep(title));
        Stage = StageKind.Applying;
        IsBusy = true;
        var sync = SyncCoordinator.Current;
        IProgress<(int Step, string Status)> step = new Progress<(int Step, string Status)>(item => Steps[item.Step].Status = item.Status);
        try
        {
            await sync.RunOperationAsync(async (path, progress, token) =>
            {
                step.Report((0, "Выполняется"));
                var backup = await DatabaseBackup.CreateAsync(path, "до подключения Soltedex", token);
                step.Report((0, "Готово"));
                step.Report((1, "Выполняется"));
                await using var db = SoltedexSyncKit.OpenWorkspace(path);
                // With local data the chosen links and the pending identity are applied; an empty
                // file is just bound to the account.
                if (hasLocal) await SoltedexSyncKit.ApplyBindingAsync(db, links, server, account.Guid, pendingIdentity, token);
                else await SoltedexSyncKit.BindEmptyAsync(db, server, account.Guid, token);
                // Credentials are saved only after the binding call returns without throwing.
                SoltedexCredentialStore.CreateSession(server, login, false, false).SaveVerifiedCredentials(server, login, password, account.Guid);
                step.Report((1, "Готово"));
                return backup;
            }, binding: true, onProgress: progress => ProgressText = progress.Text, completed: _ => AppSession.Current.RefreshActorAsync());
        }
        catch (Exception ex)
        {
            IsBusy = false;
            Fail(ex);
            return;
        }
        // The credentials just saved must be loaded before the coordinator can exchange with the
        // server.
        sync.Credentials.LoadForServer(server);
        Steps[2].Status = "Выполняется";
        try
        {
            // With an unconfirmed identity only the initial download runs; otherwise a full sync
            // runs in binding mode.
            if (pendingIdentity is not null) await sync.DownloadInitialAsync();
            else await sync.SyncEverythingAsync(binding: true);
            Steps[2].Status = "Готово";
            Finish("База подключена к Soltedex. " + sync.StatusText);
        }
        catch (SyncException ex) when (ex.Kind == SyncErrorKind.IdentityUnresolved)
        {
            Steps[2].Status = "Ждёт ответа";
            Finish("База подключена к Soltedex. " + ex.Message);
        }
        catch (Exception ex)
        {
            Steps[2].Status = "Не завершён";
            Finish("База подключена к Soltedex, но первый обмен не завершён: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Continues an interrupted first download of the bound file.</summary>
    public async Task ResumeAsync()
    {
        Stage = StageKind.Applying;
        IsBusy = true;
        try
        {
            await SyncCoordinator.Current.ResumeInitialAsync();
            Finish(SyncCoordinator.Current.StatusText);
        }
        catch (Exception ex)
        {
            Finish(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Finish(string text)
    {
        ResultText = text;
        // An interrupted first download sends the user to the Resume stage, which calls
        // ResumeAsync.
        Stage = SyncCoordinator.Current.NeedsResume ? StageKind.Resume : StageKind.Done;
    }

    private void Fail(Exception ex)
    {
        // Cancellation gets a fixed short message instead of the exception text.
        ResultText = ex is OperationCanceledException ? "Операция остановлена." : ex.Message;
        Stage = StageKind.Failed;
    }

    private bool Validate()
    {
        if (SyncWorkspaceStore.NormalizeServerUrl(Server) is null) ResultText = "Укажите адрес сервера Soltedex.";
        else if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password)) ResultText = "Введите почту и пароль.";
        else return true;
        Stage = StageKind.Failed;
        return false;
    }
}

public sealed partial class BindingProgressStep : ObservableObject
{
    public BindingProgressStep(string title)
    {
        Title = title;
        // Every step starts in the waiting status until a progress report changes it.
        Status = "Далее";
    }

    public string Title { get; }

    [ObservableProperty] public partial string Status { get; set; }
}

public sealed class ObservableChoiceList : ObservableCollection<BindingChoiceRow>
{
    public void Reset(IEnumerable<BindingChoice> choices)
    {
        Clear();
        foreach (BindingChoice choice in choices)
            Add(new BindingChoiceRow(choice));
    }

    /// <summary>
    /// Rows left on the empty "keep separate" option are omitted, so only real links are sent; keys
    /// compare case-insensitively, and ToDictionary throws if two rows share a local GUID that way.
    /// </summary>
    public Dictionary<string, string> SelectedLinks() =>
        this.Where(row => !string.IsNullOrWhiteSpace(row.SelectedServerGuid))
            .ToDictionary(
                row => row.LocalGuid,
                row => row.SelectedServerGuid,
                StringComparer.OrdinalIgnoreCase);
}

public sealed partial class BindingChoiceRow : ObservableObject
{
    public BindingChoiceRow(BindingChoice choice)
    {
        LocalGuid = choice.LocalGuid;
        Kind = choice.Kind;
        LocalTitle = choice.LocalTitle;
        Options = new List<BindingOption>
        {
            new("", "Оставить отдельно — отправить как новую запись")
        };
        Options.AddRange(choice.Candidates.Select(item => new BindingOption(
            item.ServerGuid,
            $"{item.Title} ({item.Reason})")));
        // An ambiguous match defaults to keeping the record separate; otherwise the first
        // candidate is preselected, or keep-separate when there are no candidates.
        SelectedServerGuid = choice.IsAmbiguous
            ? ""
            : choice.Candidates.FirstOrDefault()?.ServerGuid ?? "";
    }

    public string LocalGuid { get; }
    public string Kind { get; }
    public string LocalTitle { get; }
    public List<BindingOption> Options { get; }

    [ObservableProperty] public partial string SelectedServerGuid { get; set; } = "";
}

public sealed record BindingOption(string ServerGuid, string Label);
