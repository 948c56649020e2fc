// Test double of the WinUI dispatcher for the linked App sources (CS0436: the source type wins):
// on Linux the Windows App SDK runtime that the real one needs does not exist.
namespace Microsoft.UI.Dispatching;

public delegate void DispatcherQueueHandler();

public sealed class DispatcherQueue
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public static DispatcherQueue GetForCurrentThread() => new();

    public bool TryEnqueue(DispatcherQueueHandler callback)
    {
        if (_context is null) lock (this) callback();
        else _context.Post(_ => callback(), null);
        return true;
    }
}
