#pragma warning disable 105
using WinRT;
#pragma warning restore 105
using static Kalends.Kalends_WinUI_XamlTypeInfo.XamlTypeInfo.InfoProvider;

namespace WinRT.Kalends_WinUIVtableClasses
{
    /// <summary>
    /// Vtable implementations for classes marked as WinRTExposedType.
    /// </summary>
    internal sealed class Kalends_Kalends_WinUI_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    internal sealed class Kalends_Kalends_WinUI_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
    internal sealed class Kalends_Kalends_WinUI_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
namespace WinRT.Kalends_WinUIVtableClasses
{
    internal sealed class Kalends_KalendsViewWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }
}
