/*
 * Imported COM interface with one dispatch method that takes an invoke id string and returns a
 * bool.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	[Guid("036D1484-387B-11D4-86E1-00E0987270B9")]
	[ComImport]
	public interface IFdtChannelSubTopology
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		bool ScanRequest([In][MarshalAs(UnmanagedType.BStr)] string invokeId);
	}
}
