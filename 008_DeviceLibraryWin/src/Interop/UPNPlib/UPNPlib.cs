using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.UPNPlib
{
    /// <summary>
    /// ComImport binds this interface to the COM GUID; the method order must match the native
    /// vtable because it is IUnknown-based.
    /// </summary>
    [ComImport, Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IUPnPDeviceFinderCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeviceAdded([In] int lFindData, [In, MarshalAs(UnmanagedType.Interface)] UPnPDevice pDevice);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeviceRemoved([In] int lFindData, [In, MarshalAs(UnmanagedType.BStr)] string bstrUDN);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SearchComplete([In] int lFindData);
    }

    [ComImport, Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221"), TypeIdentifier]
    public interface IUPnPDevice
    {
        /// <summary>
        /// The DispIds must match the UPnP type library exactly; any change breaks dispatch calls.
        /// </summary>
        [DispId(0x60020fa6)]
        string UniqueDeviceName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa6)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fa9)]
        string PresentationURL { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa9)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fad)]
        string ModelNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fad)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fb1)]
        string SerialNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fb1)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, TypeIdentifier, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    public interface IUPnPDeviceFinder
    {
        /// <summary>
        /// Returns the find code that Start, Cancel and callbacks use; the callback is passed as
        /// IUnknown.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600203ec)]
        int CreateAsyncFind([In, MarshalAs(UnmanagedType.BStr)] string bstrTypeURI, [In] uint dwFlags, [In, MarshalAs(UnmanagedType.IUnknown)] object punkDeviceFinderCallback);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600203ed)]
        void StartAsyncFind([In] int lFindData);
        [DispId(0x600203ee), MethodImpl(MethodImplOptions.InternalCall)]
        void CancelAsyncFind([In] int lFindData);
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x600203eb), MethodImpl(MethodImplOptions.InternalCall)]
        UPnPDevice FindByUDN([In, MarshalAs(UnmanagedType.BStr)] string bstrUDN);
    }
}
