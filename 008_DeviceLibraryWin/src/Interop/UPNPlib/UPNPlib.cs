/*
 * Declares the Windows UPnP device finder API from upnp.dll for use through COM interop. A search
 * starts with CreateAsyncFind, which takes a type URI and a callback object and returns an int
 * handle; StartAsyncFind with that handle begins reporting, and CancelAsyncFind with it ends the
 * search. While it runs, the finder calls DeviceAdded, DeviceRemoved and SearchComplete on the
 * callback, passing the handle back as lFindData. FindByUDN and FindByType look devices up
 * synchronously instead. All strings cross the boundary as BSTRs.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.UPNPlib
{
    /// <summary>
    /// Being IUnknown-based, these methods are bound purely by vtable position, so their order must
    /// not change; the managed object implementing it is what gets passed as
    /// punkDeviceFinderCallback.
    /// </summary>
    [ComImport, Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUPnPDeviceFinderCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeviceAdded([In] int lFindData, [In, MarshalAs(UnmanagedType.Interface)] UPnPDevice pDevice);
        /// <summary>
        /// bstrUDN is the lost device's unique device name, the same form FindByUDN accepts, such
        /// as uuid: followed by the identifier.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeviceRemoved([In] int lFindData, [In, MarshalAs(UnmanagedType.BStr)] string bstrUDN);
        /// <summary>
        /// Marks the end of the initial search; an async find that is not cancelled keeps reporting
        /// adds and removes afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SearchComplete([In] int lFindData);
    }

    /// <summary>
    /// The full upnp.dll interface in vtable order (the members are called through the vtable).
    /// </summary>
    [ComImport, Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221")]
    public interface IUPnPDevice
    {
        [DispId(0x60020fa1)]
        bool IsRootDevice { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa1)] get; }

        [DispId(0x60020fa2)]
        UPnPDevice RootDevice { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa2)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020fa3)]
        UPnPDevice ParentDevice { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa3)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020fa4)]
        bool HasChildren { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa4)] get; }

        [DispId(0x60020fa5)]
        UPnPDevices Children { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa5)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(0x60020fa6)]
        string UniqueDeviceName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa6)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fa7)]
        string FriendlyName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa7)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fa8)]
        string Type { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa8)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fa9)]
        string PresentationURL { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fa9)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020faa)]
        string ManufacturerName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020faa)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fab)]
        string ManufacturerURL { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fab)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fac)]
        string ModelName { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fac)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// The discoverer reads ModelNumber to decide whether a found device is supported and which
        /// interaction class to build for it.
        /// </summary>
        [DispId(0x60020fad)]
        string ModelNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fad)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fae)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fae)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020faf)]
        string ModelURL { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020faf)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fb0)]
        string UPC { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fb0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(0x60020fb1)]
        string SerialNumber { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fb1)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Returns the URL of an icon chosen by encoding format, such as a MIME type, and by width,
        /// height and bit depth.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fb2)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string IconURL([In, MarshalAs(UnmanagedType.BStr)] string bstrEncodingFormat, [In] int lSizeX, [In] int lSizeY, [In] int lBitDepth);

        /// <summary>
        /// IUPnPServices, which nothing here reads, so it is handed out as its IDispatch.
        /// </summary>
        [DispId(0x60020fb3)]
        object Services { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x60020fb3)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    /// <summary>
    /// The collection FindByType and Children hand out; foreach walks it through _NewEnum.
    /// </summary>
    [ComImport, Guid("FDBC0C73-BDA3-4C66-AC4F-F2D96FDAD68C")]
    public interface IUPnPDevices : IEnumerable
    {
        int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// The custom marshaler turns the COM enumerator returned here into a managed IEnumerator,
        /// and new hides IEnumerable.GetEnumerator so this slot is the one called.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        /// <summary>
        /// DispId 0 makes this indexer the collection's default member, looking a device up by its
        /// UDN.
        /// </summary>
        [DispId(0)]
        UPnPDevice this[[In, MarshalAs(UnmanagedType.BStr)] string bstrUDN] { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10")]
    public interface IUPnPDeviceFinder
    {
        /// <summary>
        /// Blocks until the search ends and returns every matching device as one collection.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600203e9)]
        UPnPDevices FindByType([In, MarshalAs(UnmanagedType.BStr)] string bstrTypeURI, [In] uint dwFlags);
        /// <summary>
        /// The returned handle must be kept: StartAsyncFind and CancelAsyncFind need it, and each
        /// callback receives it as lFindData. Nothing is reported before StartAsyncFind.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600203ec)]
        int CreateAsyncFind([In, MarshalAs(UnmanagedType.BStr)] string bstrTypeURI, [In] uint dwFlags, [In, MarshalAs(UnmanagedType.IUnknown)] object punkDeviceFinderCallback);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x600203ed)]
        void StartAsyncFind([In] int lFindData);
        [DispId(0x600203ee), MethodImpl(MethodImplOptions.InternalCall)]
        void CancelAsyncFind([In] int lFindData);
        /// <summary>
        /// Returns null when no device answers for the UDN; the discoverer takes that as the device
        /// having left the network.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(0x600203eb), MethodImpl(MethodImplOptions.InternalCall)]
        UPnPDevice FindByUDN([In, MarshalAs(UnmanagedType.BStr)] string bstrUDN);
    }

    // The coclasses of upnp.dll: each interface names its class, so `new UPnPDeviceFinder()`
    // creates the COM object from the CLSID.

    [ComImport, Guid("3D44D0D1-98C9-4889-ACD1-F9D674BF2221"), CoClass(typeof(UPnPDeviceClass))]
    public interface UPnPDevice : IUPnPDevice
    {
    }

    /// <summary>
    /// ClassInterfaceType.None means the runtime generates no class interface, so the object is
    /// used only through the interfaces above.
    /// </summary>
    [ComImport, Guid("A32552C5-BA61-457A-B59A-A2561E125E33"), ClassInterface(ClassInterfaceType.None)]
    public class UPnPDeviceClass
    {
    }

    /// <summary>
    /// Carries the same IID as IUPnPDevices, so it is that COM interface under a name linked to its
    /// coclass.
    /// </summary>
    [ComImport, Guid("FDBC0C73-BDA3-4C66-AC4F-F2D96FDAD68C"), CoClass(typeof(UPnPDevicesClass))]
    public interface UPnPDevices : IUPnPDevices
    {
    }

    [ComImport, Guid("B9E84FFD-AD3C-40A4-B835-0882EBCBAAA8"), ClassInterface(ClassInterfaceType.None)]
    public class UPnPDevicesClass
    {
    }

    [ComImport, Guid("ADDA3D55-6F72-4319-BFF9-18600A539B10"), CoClass(typeof(UPnPDeviceFinderClass))]
    public interface UPnPDeviceFinder : IUPnPDeviceFinder
    {
    }

    [ComImport, Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02"), ClassInterface(ClassInterfaceType.None)]
    public class UPnPDeviceFinderClass
    {
    }
}
