namespace EvvaTro.App.Pages;

/// <summary>
/// Строка ленты мониторинга с устойчивой подписью.
/// </summary>
public interface IMonitoringRow
{
    /// <summary>
    /// The signature is meant to stay stable for the same row, so it can identify that row across
    /// refreshes of the feed.
    /// </summary>
    string Signature { get; }
}
