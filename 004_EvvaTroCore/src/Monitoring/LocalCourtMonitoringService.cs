namespace EvvaTro.Core.Monitoring;

/// <summary>
/// Court-case monitoring of the open workspace. Only what switching the workspace needs is here
/// yet; the checks themselves belong to the monitoring service's own work.
/// </summary>
public sealed class LocalCourtMonitoringService
{
    public static LocalCourtMonitoringService Current { get; } = new();

    private readonly SemaphoreSlim _database = new(1, 1);

    /// <summary>
    /// Runs the action while no monitoring work touches the database at path.
    /// </summary>
    public async Task<T> WithExclusiveDatabaseAsync<T>(string path, Func<Task<T>> action, CancellationToken cancellationToken)
    {
        await _database.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await action().ConfigureAwait(false);
        }
        finally
        {
            _database.Release();
        }
    }

    public Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
