/*
 * Declares the UPnP device finder callback COM interface, with methods for a device added, a
 * device removed and a search completed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Interop.UPNPlib
{
	/// <summary>
	/// With TypeIdentifier and the Guid, the runtime treats this declaration as equivalent to other
	/// declarations carrying the same Guid.
	/// </summary>
	[TypeIdentifier, Guid("415A984A-88B3-49F3-92AF-0508BEDF0D6C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComImport]
	public interface IUPnPDeviceFinderCallback
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void DeviceAdded([In] int lFindData, [In, MarshalAs(UnmanagedType.Interface)] UPnPDevice pDevice);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void DeviceRemoved([In] int lFindData, [In, MarshalAs(UnmanagedType.BStr)] string bstrUDN);
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void SearchComplete([In] int lFindData);
	}
}
