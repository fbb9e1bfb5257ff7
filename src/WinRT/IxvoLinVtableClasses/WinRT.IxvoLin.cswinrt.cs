/*
 * Lists, for each managed type named below, the WinRT interfaces that its COM-callable wrapper
 * exposes to native code. Each class implements the CsWinRT IWinRTExposedTypeDetails contract with
 * a single method. That method returns ComWrappers interface entries, and each entry pairs an
 * interface IID with the projection vtable that forwards native calls into the managed object. The
 * classes share no state. Every call builds a fresh array, so a caller that keeps or alters the
 * result does not affect later calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
namespace WinRT.IxvoLinVtableClasses
{
    using global::System.Runtime.InteropServices;
    using global::Microsoft.UI.Xaml.Interop;
    using global::System;

    /// <summary>
    /// Member metadata objects are exposed only as IXamlMember, so native XAML reads and writes a
    /// member's value through that one interface.
    /// </summary>
    internal sealed class IxvoLin_IxvoLin_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    // IID is the key that QueryInterface matches, and Vtable is the function table
                    // that native callers then invoke through.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// The application object exposes two interfaces. IApplicationOverrides lets the framework call
    /// back into the app's overridable launch handlers, and IXamlMetadataProvider lets XAML ask the
    /// app for type information.
    /// </summary>
    internal sealed class IxvoLin_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// The window exposes IComponentConnector, which XAML loading uses to connect named elements
    /// and event handlers from markup to this object.
    /// </summary>
    internal sealed class IxvoLin_OverlayWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            };
        }
    }

    /// <summary>
    /// The standalone metadata provider exposes the same IXamlMetadataProvider lookup interface
    /// that the application object also offers.
    /// </summary>
    internal sealed class IxvoLin_IxvoLin_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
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

    /// <summary>
    /// User type metadata is exposed as IXamlType, which lets XAML create instances of app-defined
    /// types and look up their members.
    /// </summary>
    internal sealed class IxvoLin_IxvoLin_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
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
