/*
 * Tests how workspace files are created, upgraded, switched and reopened through the shared
 * LocalWorkspace.Current, plus what the app session and the UI preferences keep. Each check reads
 * the file through its own short-lived connection, so it sees what was actually written. Because
 * the workspace object is shared by all tests, handlers added to it are removed again in a finally
 * block. The last cases cover refusing to switch while the operation gate is held, and recognising
 * a cloud-synced folder from a path.
 */
using EvvaTro.App.Services;
using EvvaTro.App.ViewModels;
using EvvaTro.Core.Contacts;
using EvvaTro.Core.Dashboard;
using EvvaTro.Core.Monitoring;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EvvaTro.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// Opens, queries and disposes a connection for each call, apart from the connection the
    /// workspace holds.
    /// </summary>
    private static async Task<object?> ScalarAsync(string path, string sql)
    {
        await using var connection = WorkspaceSchema.Open(path);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task NewWorkspaceFileGetsTheSchemaAndReopeningKeepsItsData()
    {
        using var temp = new TempFolder();
        var path = temp.File("new.dat");
        // true creates the file and its schema. false, used further down, only opens a file that
        // exists.
        await LocalWorkspace.Current.SwitchAsync(path, true, LocalCourtMonitoringService.Current, default, () => Task.CompletedTask);

        Assert.Equal(1L, await ScalarAsync(path, "SELECT COUNT(*) FROM SYNC_WORKSPACE WHERE id = 1"));
        // dflt_value comes back from SQLite as text, so the default of retryNotBefore is compared
        // with "0".
        Assert.Equal("0", await ScalarAsync(path, "SELECT dflt_value FROM pragma_table_info('SYNC_OUTBOX') WHERE name = 'retryNotBefore'"));
        Assert.Equal("TEXT", await ScalarAsync(path, "SELECT type FROM pragma_table_info('CASE_PERSON') WHERE name = 'personGuid'"));
        // The insert sets no isChanged, so the 0 read after reopening comes from the column's
        // default.
        await ScalarAsync(path, "INSERT INTO CASE_DATA (guid, title) VALUES ('c1', 'Иванов против Петрова')");

        await LocalWorkspace.Current.SwitchAsync(path, false, LocalCourtMonitoringService.Current, default, () => Task.CompletedTask);
        Assert.Equal("Иванов против Петрова", await ScalarAsync(path, "SELECT title FROM CASE_DATA WHERE guid = 'c1'"));
        Assert.Equal(0L, await ScalarAsync(path, "SELECT isChanged FROM CASE_DATA WHERE guid = 'c1'"));
    }

    [Fact]
    public async Task OlderFileGetsItsMissingColumnsAndAnOpenOfAMissingFileFails()
    {
        using var temp = new TempFolder();
        var path = temp.File("old.dat");
        // Pooling is off so the file is really closed before EnsureAsync upgrades it.
        await using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE CASE_DATA (guid TEXT PRIMARY KEY, title TEXT); INSERT INTO CASE_DATA VALUES ('c1', 'old');";
            await command.ExecuteNonQueryAsync();
        }
        await WorkspaceSchema.EnsureAsync(path);
        // The query only runs if EnsureAsync added isChanged and statusNum to the old table.
        // COALESCE lets it pass whether the new column is null or 0 for the old row.
        Assert.Equal(0L, await ScalarAsync(path, "SELECT COALESCE(isChanged, 0) FROM CASE_DATA WHERE guid = 'c1' AND statusNum IS NULL"));

        // Opening an absent file with create = false throws rather than making a new empty file.
        await Assert.ThrowsAsync<FileNotFoundException>(() => LocalWorkspace.Current.SwitchAsync(temp.File("absent.dat"), false,
            LocalCourtMonitoringService.Current, default, () => Task.CompletedTask));
    }

    [Fact]
    public async Task SwitchingRaisesPathChangedAndAStaleGenerationRaisesNoDataChanged()
    {
        using var temp = new TempFolder();
        var workspace = LocalWorkspace.Current;
        await workspace.SwitchAsync(temp.File("a.dat"), true, LocalCourtMonitoringService.Current, default, () => Task.CompletedTask);
        // The generation taken before the switch is then used as a stale value.
        long before = workspace.Generation;
        int pathChanged = 0, dataChanged = 0, afterSwitch = 0;
        EventHandler onPath = (_, _) => pathChanged++, onData = (_, _) => dataChanged++;
        workspace.PathChanged += onPath;
        workspace.DataChanged += onData;
        try
        {
            await workspace.SwitchAsync(temp.File("b.dat"), true, LocalCourtMonitoringService.Current, default,
                () => { afterSwitch++; return Task.CompletedTask; });
            Assert.Equal(1, pathChanged);
            Assert.Equal(1, afterSwitch);
            Assert.NotEqual(before, workspace.Generation);
            Assert.Equal(temp.File("b.dat"), workspace.FilePath);

            // A change notice that carries the generation of the previous file is dropped. Only
            // the current generation raises DataChanged.
            workspace.NotifyDataChanged(before);
            Assert.Equal(0, dataChanged);
            workspace.NotifyDataChanged(workspace.Generation);
            Assert.Equal(1, dataChanged);

            // The last path is what the next start restores.
            workspace.LoadPreferences();
            Assert.Equal(temp.File("b.dat"), workspace.FilePath);
            // A last file moved away is not made again as an empty one.
            SqliteConnection.ClearAllPools();
            File.Delete(temp.File("b.dat"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => workspace.EnsureReadyAsync(default));
            // The dashboard's read behind the failed start makes no empty file in its place.
            await Assert.ThrowsAsync<SqliteException>(() => LocalDashboardService.Current.LoadAsync(7, default));
            Assert.False(File.Exists(temp.File("b.dat")));
            // A second call fails the same way, so the first failure did not leave the workspace
            // marked ready.
            await Assert.ThrowsAsync<FileNotFoundException>(() => workspace.EnsureReadyAsync(default));
        }
        finally
        {
            // The workspace is shared by every test, so the handlers must go, or later tests would
            // count into this one's variables.
            workspace.PathChanged -= onPath;
            workspace.DataChanged -= onData;
        }
    }

    [Fact]
    public async Task SwitchingIsRefusedWhileASyncOperationHoldsTheGate()
    {
        using var temp = new TempFolder();
        // While the gate is held, a switch throws before the file is made, as the check after the
        // block shows.
        using (WorkspaceOperationGate.Enter())
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => LocalWorkspace.Current.SwitchAsync(temp.File("c.dat"), true,
                LocalCourtMonitoringService.Current, default, () => Task.CompletedTask));
        }
        Assert.False(File.Exists(temp.File("c.dat")));
    }

    [Fact]
    public async Task TheAuthorChosenInSettingsAndTheThemeAreKept()
    {
        using var temp = new TempFolder();
        var contacts = await CasesContactsTests.OpenWithAuthorAsync(temp);
        await contacts.CreateAsync(new Person { Type = PersonType.Natural, LastName = "Волков", FirstName = "Борис" });
        var colleague = contacts.Selected!;

        // As SettingsPage does it, and as the profile reads it back from the file.
        await AppSession.Current.SelectActorAsync(colleague.Guid);
        // The profile name is made from the chosen card, last name first.
        Assert.Equal("Волков Борис", AppSession.Current.ProfileName);
        // A card deleted since is no author of a personal file.
        await contacts.DeleteAsync(colleague);
        // After the card is deleted, refreshing the actor shows the no-author text with an empty
        // audit author.
        await AppSession.Current.RefreshActorAsync();
        Assert.Equal(("Автор не выбран", ""), (AppSession.Current.ProfileName, AppSession.Current.AuditAuthor));

        // As AppearanceSettingsPage sets it, and as the next start loads it from ui.json.
        AppUiPreferences.Current.Theme = "Dark";
        // A new instance that loads from disk sees the theme, so setting Theme saved it.
        var next = new AppUiPreferences();
        next.Load();
        Assert.Equal("Dark", next.Theme);
    }

    [Theory]
    [InlineData("/home/anna/OneDrive - Firm/Дела/base.dat", "OneDrive")]
    [InlineData("/home/anna/Documents/EvvaTro/base.dat", null)]
    [InlineData("/home/anna/Documents/OneDrive.dat", null)]
    public void CloudFolderNameNamesOnlyACloudFolder(string path, string? expected)
    {
        // Only the first path, whose folder name begins with the cloud name, gives a name. A plain
        // documents folder and a file name that merely begins with it give null.
        Assert.Equal(expected, LocalWorkspace.CloudFolderName(path));
    }
}
