namespace EvvaTro.App.Services;

/// <summary>
/// Исход одного обхода синхронизации. <see cref="Completed"/> — обход закончился;
/// <see cref="Partial"/> — обход прошёл лишь частично; <see cref="Cancelled"/> — обход отменён.
/// </summary>
public enum SyncRunResult
{
    /// <summary>
    /// No explicit values, so the members get 0, 1 and 2 in order; inserting a member renumbers
    /// those after it.
    /// </summary>
    Completed,
    Partial,
    Cancelled,
}
