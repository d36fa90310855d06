using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.x DTM event sink, implemented by the plug-in and registered with the frame as callback
	/// observer. Declared without its COM identity, which is not known here.
	/// </summary>
	public interface IDtmEvents
	{
		void OnApplicationClosed([In][MarshalAs(UnmanagedType.BStr)] string invokeId);

		void OnChannelFunctionChanged([In][MarshalAs(UnmanagedType.BStr)] string systemTag, [In][MarshalAs(UnmanagedType.BStr)] string channelPath);

		/// <summary>
		/// The bool and short arguments here and below have no MarshalAs attribute, so they use the
		/// runtime's default interop marshalling.
		/// </summary>
		void OnDownloadFinished([In][MarshalAs(UnmanagedType.BStr)] string invokeId, bool success);

		void OnErrorMessage([In][MarshalAs(UnmanagedType.BStr)] string systemTag, [In][MarshalAs(UnmanagedType.BStr)] string errorMessage);

		void OnFunctionChanged([In][MarshalAs(UnmanagedType.BStr)] string systemTag);

		void OnInvokedFunctionFinished([In][MarshalAs(UnmanagedType.BStr)] string invokeId, bool success);

		void OnNavigation([In][MarshalAs(UnmanagedType.BStr)] string systemTag);

		void OnOnlineStateChanged([In][MarshalAs(UnmanagedType.BStr)] string systemTag, bool onlineState);

		void OnParameterChanged([In][MarshalAs(UnmanagedType.BStr)] string systemTag, [In][MarshalAs(UnmanagedType.BStr)] string parameter);

		void OnPreparedToRelease([In][MarshalAs(UnmanagedType.BStr)] string systemTag);

		void OnPreparedToReleaseCommunication([In][MarshalAs(UnmanagedType.BStr)] string systemTag);

		void OnPrint([In][MarshalAs(UnmanagedType.BStr)] string systemTag, [In][MarshalAs(UnmanagedType.BStr)] string functionCall);

		/// <summary>percent runs from 0 to 100.</summary>
		void OnProgress([In][MarshalAs(UnmanagedType.BStr)] string systemTag, [In][MarshalAs(UnmanagedType.BStr)] string title, short percent, bool show);

		/// <summary>Answer to IFdtChannelSubTopology.ScanRequest.</summary>
		void OnScanResponse([In][MarshalAs(UnmanagedType.BStr)] string invokeId, [In][MarshalAs(UnmanagedType.BStr)] string response);

		void OnUploadFinished([In][MarshalAs(UnmanagedType.BStr)] string invokeId, bool success);
	}
}
