/*
 * Imported COM collection of channels. It can be enumerated, and its indexer takes the index as a
 * VARIANT and returns an IFdtChannel; dispatch id 1 is the indexer and 2 is Count.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	[Guid("E4F31A10-45BF-11D4-BBB3-0060080993FF")]
	[ComImport]
	public interface IFdtChannelCollection : IEnumerable
	{
		[DispId(1)]
		IFdtChannel this[[In][MarshalAs(UnmanagedType.Struct)] in object pvarIndex]
		{
			[DispId(1)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(2)]
		int Count
		{
			[DispId(2)]
			[MethodImpl(MethodImplOptions.InternalCall)]
			get;
		}
	}
}
