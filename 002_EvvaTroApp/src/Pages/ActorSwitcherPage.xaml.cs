using Microsoft.UI.Xaml;

namespace EvvaTro.App.Pages;

/// <summary>
/// An identity shown on the chooser page.
/// </summary>
public sealed record IdentityChoice(string Guid, string Name, string Reason);

/// <summary>
/// A seat shown on the publishing card.
/// </summary>
public sealed record ActorChoice(string Guid, string Name, string? AvatarUrl = null)
{
    /// <summary>
    /// Visibility follows Guid, not AvatarUrl, so a seat with an id shows the avatar slot even when
    /// no URL is set.
    /// </summary>
    public Visibility AvatarVisibility =>
        string.IsNullOrWhiteSpace(Guid) ? Visibility.Collapsed : Visibility.Visible;
}
