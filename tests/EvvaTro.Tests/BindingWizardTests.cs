/*
 * Runs the binding wizard end to end against a local test server started for each test. A second
 * account first seeds a firm on the server; a fresh workspace then gets a matching firm, case and
 * participant by plain SQL, and the wizard scans, offers the link and applies it. The checks read
 * back both the workspace file and the server through the seeding client. OpenWorkspaceAsync,
 * which other test classes share, points the process-wide LocalWorkspace and AppSession at a new
 * file in the temp folder, so each test starts from its own file.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using EvvaTro.Soltedex;
using Xunit;

namespace EvvaTro.Tests;

public class BindingWizardTests
{
    /// <summary>
    /// The order matters: the global workspace switches to the new file first, then the session
    /// takes that workspace and refreshes its actor, so view models created afterwards work on this
    /// file. The path is returned so a test can also open the file directly.
    /// </summary>
    internal static async Task<string> OpenWorkspaceAsync(TempFolder temp, string name = "firm.dat")
    {
        var path = temp.File(name);
        await LocalWorkspace.Current.SwitchAsync(path, true, LocalCourtMonitoringService.Current, default, () => Task.CompletedTask);
        AppSession.Current.ApplyWorkspace(LocalWorkspace.Current);
        await AppSession.Current.RefreshActorAsync();
        return path;
    }

    [Fact]
    public async Task TheWizardBindsAFileWithLocalDataAndRunsTheFirstExchange()
    {
        using var temp = new TempFolder();
        await using var server = await StandInServer.StartAsync(temp);
        // The seeder signs in with the second account, so the server holds a firm before the
        // wizard's account arrives, and the test can later check server state independently of the
        // wizard.
        var seeder = SoltedexSyncKit.CreateClient(server.Url, StandInServer.OtherLogin, "secret-2", new InMemorySyncTokenStore());
        // The INN here is the same as the local firm's below; the single choice asserted after the
        // scan pairs exactly these two records.
        var (_, serverFirm) = await seeder.SaveAsync(SyncResource.Person, new Dictionary<string, object?>
            { ["guid"] = Guid.NewGuid().ToString(), ["type_num"] = 2L, ["public_name"] = "ООО Ромашка", ["inn"] = "7701000001" }, Guid.NewGuid().ToString());
        var serverFirmGuid = (string)serverFirm!["guid"]!;

        var path = await OpenWorkspaceAsync(temp);
        // Rows go straight into the file with isChanged = 1, bypassing the view models. The
        // participant points at 'local-firm', so relinking can be checked after the firm takes the
        // server's guid.
        await using (var db = SoltedexSyncKit.OpenWorkspace(path))
            await SyncTests.ScalarAsync(db, """
                INSERT INTO PERSON_DATA (guid, typeNum, publicName, fullName, inn, isChanged) VALUES ('local-firm', 2, 'Ромашка', 'Ромашка', '7701000001', 1);
                INSERT INTO CASE_DATA (guid, title, isChanged) VALUES ('local-case', 'Ромашка: взыскание', 1);
                INSERT INTO CASE_PERSON (guid, caseGuid, personGuid, typeName, isChanged) VALUES ('local-cp', 'local-case', 'local-firm', 'Клиент', 1);
                """);

        var wizard = new BindingWizardViewModel { Server = server.Url, Login = StandInServer.Login, Password = StandInServer.Password };
        await wizard.ScanAsync();
        Assert.Equal(BindingWizardViewModel.StageKind.Decisions, wizard.Stage);
        Assert.Equal("Смирнова Анна Петровна", wizard.AccountName);
        // ToLink is 1 for contacts: the one local firm that the server also has.
        Assert.Equal(1, wizard.Summaries.Single(summary => summary.Kind == "Контакты").ToLink);
        var choice = Assert.Single(wizard.Choices);
        Assert.Equal(("local-firm", serverFirmGuid), (choice.LocalGuid, choice.SelectedServerGuid));
        Assert.True(wizard.CanApply);

        // Apply binds the file and runs the first exchange; the later asserts check both the
        // stored state and the live coordinator and session.
        await wizard.ApplyAsync();
        Assert.Equal(BindingWizardViewModel.StageKind.Done, wizard.Stage);
        Assert.Equal(SyncWorkspaceState.Bound, (await SyncWorkspaceStore.LoadAsync(path))!.State);
        Assert.True(SyncCoordinator.Current.IsBound);
        Assert.False(SyncCoordinator.Current.NeedsSignIn);
        Assert.True(AppSession.Current.HasActor);
        Assert.Equal("Смирнова Анна Петровна", AppSession.Current.ProfileName);

        await using var workspace = SoltedexSyncKit.OpenWorkspace(path);
        // The local firm now carries the server's guid, and the case's participant follows it.
        Assert.Equal(serverFirmGuid, await SyncTests.ScalarAsync(workspace, "SELECT personGuid FROM CASE_PERSON WHERE guid = 'local-cp'"));
        // The case went up in the first exchange.
        Assert.NotNull(await seeder.FetchItemAsync(SyncResource.Case, "local-case"));
        // The linked firm has no shared baseline with the server's newer revision, so its local
        // edits wait as a conflict instead of overwriting the server's fields.
        Assert.Equal(serverFirmGuid, Assert.Single(await SyncConflictResolver.ListOpenAsync(workspace)).EntityGuid);
        Assert.Equal("ООО Ромашка", (await seeder.FetchItemAsync(SyncResource.Person, serverFirmGuid))!.Dictionary["public_name"]);
        // The conflicted firm stays as the one pending change, which matches the one conflict in
        // the result text.
        Assert.Equal(1, SyncCoordinator.Current.PendingChanges);
        Assert.EndsWith("Конфликтов: 1. Отклонено: 0.", wizard.ResultText);
    }

    [Fact]
    public async Task AWrongPasswordLeavesTheWizardFailedWithTheServersMessage()
    {
        using var temp = new TempFolder();
        await using var server = await StandInServer.StartAsync(temp);
        await OpenWorkspaceAsync(temp);
        // The failure is expected from ScanAsync itself, before any decisions stage, and CanApply
        // must stay false so nothing can be bound.
        var wizard = new BindingWizardViewModel { Server = server.Url, Login = StandInServer.Login, Password = "wrong" };

        await wizard.ScanAsync();

        Assert.Equal(BindingWizardViewModel.StageKind.Failed, wizard.Stage);
        Assert.Equal("неверная почта или пароль", wizard.ResultText);
        Assert.False(wizard.CanApply);
    }
}
