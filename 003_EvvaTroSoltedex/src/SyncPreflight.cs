using Microsoft.Data.Sqlite;

namespace EvvaTro.Soltedex;

/// <summary>
/// Before an exchange: the signed-in account is the one the workspace is bound to, and active;
/// with requireAdministrator, it also has the administrator role.
/// </summary>
public static class SyncPreflight
{
    public static async Task VerifySessionAsync(SqliteConnection connection, SyncHttpClient client, CancellationToken cancellationToken, bool requireAdministrator)
    {
        var account = await client.FetchAccountInfoAsync(cancellationToken).ConfigureAwait(false);
        await SoltedexSyncKit.VerifyBoundAccountAsync(connection, client.ServerUrl, account, cancellationToken).ConfigureAwait(false);
        if (requireAdministrator && !IsAdministrator(account.Role))
            throw SyncException.AccessDenied("для этого действия нужна учётная запись администратора Soltedex");
    }

    private static bool IsAdministrator(string? role) =>
        string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "administrator", StringComparison.OrdinalIgnoreCase);
}
