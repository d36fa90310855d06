using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.2.1 hardware identification of a device DTM. The response arrives through
	/// IDtmScanEvents.OnScanHardwareResponse. Declared without its COM identity, which is not known
	/// here.
	/// </summary>
	public interface IDtmHardwareIdentification
	{
		bool ScanHardwareRequest([In][MarshalAs(UnmanagedType.BStr)] string invokeId, [In][MarshalAs(UnmanagedType.BStr)] string scanRequest);

		bool CancelAction([In][MarshalAs(UnmanagedType.BStr)] string invokeId);
	}
}
