using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaTro.Tests;

/// <summary>
/// A temporary folder per test, with the program's settings folder pointed into it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evvatro-tests", Guid.NewGuid().ToString("N"));

    public TempFolder()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("EVVATRO_DATA_DIR", System.IO.Path.Combine(Path, "appdata"));
    }

    /// <summary>Waits for a debounced view-model update to land.</summary>
    public static async Task EventuallyAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
