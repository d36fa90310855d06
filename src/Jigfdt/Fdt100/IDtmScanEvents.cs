using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.2.1 scan callbacks, implemented by the plug-in and registered with the frame as callback
	/// observer. Declared without its COM identity, which is not known here.
	/// </summary>
	public interface IDtmScanEvents
	{
		/// <summary>The response may be provisional (resultState) and then be followed by a final one.</summary>
		void OnScanResponse([In][MarshalAs(UnmanagedType.BStr)] string invokeId, [In][MarshalAs(UnmanagedType.BStr)] string response);

		void OnScanHardwareResponse([In][MarshalAs(UnmanagedType.BStr)] string invokeId, [In][MarshalAs(UnmanagedType.BStr)] string response);
	}
}
