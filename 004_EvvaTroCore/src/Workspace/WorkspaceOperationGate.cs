namespace EvvaTro.Core.Workspace;

/// <summary>
/// Marks an exclusive operation on the open workspace (a sync run); while one is open, the
/// workspace cannot be switched and monitoring does not start scheduled checks.
/// </summary>
public static class WorkspaceOperationGate
{
    private static int _open;

    public static bool IsOpen => Volatile.Read(ref _open) > 0;

    public static IDisposable Enter()
    {
        Interlocked.Increment(ref _open);
        return new Exit();
    }

    private sealed class Exit : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref _open);
        }
    }
}
