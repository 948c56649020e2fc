// Files of the first commit import these namespaces (SyncCoordinator.cs, SyncOutbox.cs, SettingsPage.xaml.cs,
// Forms.CaseForm.cs) without using a type from them; each holds this marker so that it exists.
namespace EvvaTro.Core
{
    internal static class NamespaceMarker { }
}

namespace EvvaTro.Data
{
    internal static class NamespaceMarker { }
}

namespace EvvaTro.Core.Permissions
{
    internal static class NamespaceMarker { }
}
