using System.Text.Json;
using EvvaTro.Core.Sync;
using EvvaTro.Core.Workspace;

namespace EvvaTro.App.Services;

/// <summary>
/// Saved Soltedex sign-ins of this computer, one per server: login, password, account and tokens,
/// in credentials.json of the program's settings folder, not in the database file, so every file
/// bound to that server and account shares them. A sign-in counts once it has been verified.
/// </summary>
public sealed class SoltedexCredentialStore
{
    private static readonly object Gate = new();

    public string? Server { get; private set; }
    public string? Login { get; private set; }

    /// <summary>Takes the saved login of this server.</summary>
    public void LoadForServer(string server)
    {
        Server = SyncWorkspaceStore.NormalizeServerUrl(server);
        Login = Server is null ? null : Read().GetValueOrDefault(Server)?.Login;
    }

    /// <summary>A verified sign-in for the workspace's server and account is saved here.</summary>
    public bool IsVerifiedFor(SyncWorkspace workspace)
    {
        var server = SyncWorkspaceStore.NormalizeServerUrl(workspace.ServerUrl);
        return server is not null && Read().GetValueOrDefault(server) is { Verified: true } entry
            && !string.IsNullOrEmpty(entry.Password)
            && string.Equals(entry.AccountGuid, workspace.AccountGuid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>After a refused sign-in: the saved one stops counting until the user signs in again.</summary>
    public void RequireSignIn()
    {
        if (Server is null) return;
        Update(Server, entry => entry.Verified = false);
    }

    /// <summary>
    /// A session for one server. rememberCredentials keeps token changes in the saved sign-in;
    /// forgetPassword lets Forget remove the saved password as well as the tokens.
    /// </summary>
    public static Session CreateSession(string server, string? login, bool rememberCredentials, bool forgetPassword)
    {
        var normalized = SyncWorkspaceStore.NormalizeServerUrl(server) ?? throw new ArgumentException("Неверный адрес сервера.", nameof(server));
        var saved = Read().GetValueOrDefault(normalized);
        return new Session(normalized, login ?? saved?.Login, saved, rememberCredentials, forgetPassword);
    }

    public sealed class Session : ISyncTokenStore
    {
        private readonly string _server;
        private readonly bool _remember, _forgetPassword;
        private readonly Entry? _saved;
        private string? _access, _refresh;
        private long? _expires;

        internal Session(string server, string? login, Entry? saved, bool remember, bool forgetPassword)
        {
            _server = server;
            Login = login;
            _remember = remember;
            _forgetPassword = forgetPassword;
            // Saved tokens belong to the saved login only.
            _saved = saved is not null && string.Equals(saved.Login, login, StringComparison.OrdinalIgnoreCase) ? saved : null;
            (_access, _refresh, _expires) = (_saved?.AccessToken, _saved?.RefreshToken, _saved?.ExpiresAt);
        }

        public string? Login { get; }

        public string? AccessToken { get => _access; set { _access = value; Keep(); } }
        public string? RefreshToken { get => _refresh; set { _refresh = value; Keep(); } }
        public long? AccessTokenExpiresAt { get => _expires; set { _expires = value; Keep(); } }

        public string? ReadPassword() => _saved?.Password;

        public void SaveVerifiedCredentials(string server, string login, string password, string? accountGuid)
        {
            var normalized = SyncWorkspaceStore.NormalizeServerUrl(server) ?? _server;
            Update(normalized, entry =>
            {
                entry.Login = login;
                entry.Password = password;
                entry.AccountGuid = accountGuid;
                entry.Verified = true;
                (entry.AccessToken, entry.RefreshToken, entry.ExpiresAt) = (_access, _refresh, _expires);
            });
        }

        public void Forget()
        {
            (_access, _refresh, _expires) = (null, null, null);
            lock (Gate)
            {
                var all = Read();
                if (!all.TryGetValue(_server, out var entry)) return;
                if (_forgetPassword) all.Remove(_server);
                else (entry.AccessToken, entry.RefreshToken, entry.ExpiresAt) = (null, null, null);
                Write(all);
            }
        }

        private void Keep()
        {
            if (_remember && _saved is not null)
                Update(_server, entry => (entry.AccessToken, entry.RefreshToken, entry.ExpiresAt) = (_access, _refresh, _expires), createMissing: false);
        }
    }

    internal sealed class Entry
    {
        public string? Login { get; set; }
        public string? Password { get; set; }
        public string? AccountGuid { get; set; }
        public bool Verified { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public long? ExpiresAt { get; set; }
    }

    private static string FilePath => AppDataFolder.File("credentials.json");

    private static Dictionary<string, Entry> Read()
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath)) ?? [] : [];
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    private static void Write(Dictionary<string, Entry> all)
    {
        Directory.CreateDirectory(AppDataFolder.Path);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
    }

    private static void Update(string server, Action<Entry> change, bool createMissing = true)
    {
        lock (Gate)
        {
            var all = Read();
            if (!all.TryGetValue(server, out var entry))
            {
                if (!createMissing) return;
                all[server] = entry = new Entry();
            }
            change(entry);
            Write(all);
        }
    }
}
