/*
 * Imported COM interface with one dispatch method, SetChildrenAdresses, that takes a device-list
 * string and returns a string, both marshalled as BSTR.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


namespace Jigfdt.Fdt100
{
	[Guid("6359FBF1-D373-4202-90E8-E696C37739D4")]
	[ComImport]
	public interface IFdtChannelSubTopology2
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string SetChildrenAdresses([In][MarshalAs(UnmanagedType.BStr)] string dtmDeviceList);
	}
}
