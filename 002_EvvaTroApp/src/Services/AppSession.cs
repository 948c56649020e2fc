using CommunityToolkit.Mvvm.ComponentModel;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;
using Microsoft.Data.Sqlite;

namespace EvvaTro.App.Services;

public enum AppWorkMode { Local, Synced }

/// <summary>
/// The open workspace as the window sees it: its path, the work mode and the actor, the person on
/// whose behalf records are written. A bound workspace's actor is its Soltedex account's card; a
/// personal one's is the card chosen in the settings. PropertyChanged may be raised from any thread.
/// </summary>
public sealed partial class AppSession : ObservableObject
{
    public static AppSession Current { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(WorkModeLabel))] public partial AppWorkMode WorkMode { get; set; }
    [ObservableProperty] public partial string DatabasePath { get; private set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActor), nameof(HasNoActor), nameof(AuditAuthor))]
    public partial string? CurrentPersonGuid { get; private set; }
    [ObservableProperty] public partial string? CurrentPersonName { get; private set; }
    [ObservableProperty] public partial string ProfileName { get; private set; } = "Автор не выбран";
    [ObservableProperty] public partial string? ProfileAvatarUrl { get; private set; }
    /// <summary>The bound server's address, against which relative avatar addresses resolve.</summary>
    [ObservableProperty] public partial Uri? AssetBaseUri { get; private set; }
    [ObservableProperty] public partial string? SearchQuery { get; set; }

    public bool HasActor => !string.IsNullOrWhiteSpace(CurrentPersonGuid);
    public bool HasNoActor => !HasActor;
    /// <summary>The author recorded on writes: the actor's person guid.</summary>
    public string AuditAuthor => CurrentPersonGuid ?? "";
    public string WorkModeLabel => WorkMode == AppWorkMode.Synced ? "Soltedex" : "Личная база";

    public void ApplyWorkspace(LocalWorkspace workspace) => DatabasePath = workspace.FilePath;

    /// <summary>Reads the actor of the open workspace again.</summary>
    public async Task RefreshActorAsync(CancellationToken cancellationToken = default)
    {
        var path = DatabasePath.Length > 0 ? DatabasePath : LocalWorkspace.Current.FilePath;
        var (guid, name, avatar, server) = await DatabaseWork.RunAsync(async token =>
        {
            await using var connection = WorkspaceSchema.Open(path);
            await connection.OpenAsync(token);
            var workspace = await SyncWorkspaceStore.LoadAsync(connection, token);
            var bound = workspace?.State is SyncWorkspaceState.Bound or SyncWorkspaceState.Suspended;
            var actor = bound ? workspace!.PersonGuid : workspace?.ActorGuid;
            string? fullName = null, avatarUrl = null;
            if (!string.IsNullOrWhiteSpace(actor))
            {
                await using var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT COALESCE(NULLIF(trim(fullName), ''), trim(COALESCE(lastName, '') || ' ' || COALESCE(firstName, '') || ' ' || COALESCE(secondName, ''))),
                           avatarURL, COALESCE(isDeleted, 0)
                      FROM PERSON_DATA WHERE guid = $guid COLLATE NOCASE;
                    """;
                command.Parameters.AddWithValue("$guid", actor);
                await using var reader = await command.ExecuteReaderAsync(token);
                if (await reader.ReadAsync(token))
                {
                    // In a personal file, a card deleted since is no author, as the settings' list shows it.
                    if (!bound && reader.GetInt64(2) != 0) return (null, null, null, workspace?.ServerUrl);
                    fullName = reader.IsDBNull(0) ? null : reader.GetString(0);
                    avatarUrl = reader.IsDBNull(1) ? null : reader.GetString(1);
                }
            }
            return (actor, fullName, avatarUrl, workspace?.ServerUrl);
        }, cancellationToken);
        CurrentPersonGuid = string.IsNullOrWhiteSpace(guid) ? null : guid;
        CurrentPersonName = name;
        ProfileName = CurrentPersonGuid is null ? "Автор не выбран" : string.IsNullOrWhiteSpace(name) ? "Карточка без имени" : name;
        ProfileAvatarUrl = avatar;
        AssetBaseUri = server is not null && Uri.TryCreate(server.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>Chooses the actor of a personal workspace (null: nobody) and keeps it in the file.</summary>
    public async Task SelectActorAsync(string? personGuid, CancellationToken cancellationToken = default)
    {
        var path = DatabasePath.Length > 0 ? DatabasePath : LocalWorkspace.Current.FilePath;
        await DatabaseWork.RunAsync(async token =>
        {
            await using SqliteConnection connection = WorkspaceSchema.Open(path);
            await connection.OpenAsync(token);
            await SyncWorkspaceStore.SetActorAsync(connection, string.IsNullOrWhiteSpace(personGuid) ? null : personGuid, token);
        }, cancellationToken);
        await RefreshActorAsync(cancellationToken);
    }
}
