using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.2.1 channel scan. The response arrives through IDtmScanEvents.OnScanResponse of the
	/// registered callback observer. Declared without its COM identity, which is not known here.
	/// </summary>
	public interface IFdtChannelScan
	{
		/// <summary>
		/// scanRequest is an FDTTopologyScanRequestSchema document; false means the channel refused
		/// the request.
		/// </summary>
		bool ScanRequest([In][MarshalAs(UnmanagedType.BStr)] string invokeId, [In][MarshalAs(UnmanagedType.BStr)] string scanRequest);

		bool CancelAction([In][MarshalAs(UnmanagedType.BStr)] string invokeId);
	}
}
