using Microsoft.UI.Xaml.Controls;

namespace EvvaTro.App.Controls;

/// <summary>
/// The slot ContactsPage.xaml keeps for a person filter bar (declared with x:Load="False", so it
/// is never created); an empty host until that bar exists.
/// </summary>
public sealed class PersonFilterBarHost : ContentControl
{
}
