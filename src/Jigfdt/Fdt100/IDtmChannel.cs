/*
 * Imports a COM interface by its GUID that has one dispatch method, GetChannels, which returns the
 * channel collection as a COM interface.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Jigfdt.Fdt100 {
[ComImport]
[Guid("036D1489-387B-11D4-86E1-00E0987270B9")]
public interface IDtmChannel
{
	[DispId(1)]
	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IFdtChannelCollection GetChannels();
}
}
