namespace EvvaTro.Core.Workspace;

/// <summary>
/// Runs database work off the calling (UI) thread.
/// </summary>
public static class DatabaseWork
{
    public static Task RunAsync(Func<CancellationToken, Task> work, CancellationToken cancellationToken = default) =>
        Task.Run(() => work(cancellationToken), cancellationToken);

    public static Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken = default) =>
        Task.Run(() => work(cancellationToken), cancellationToken);
}
