using System.Runtime.InteropServices;

namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.x DTM parameter access: the parameter document at parameterPath ("FDT" for the whole
	/// device) is read and written as XML. Declared without its COM identity, which is not known
	/// here.
	/// </summary>
	public interface IDtmParameter
	{
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetParameters([In][MarshalAs(UnmanagedType.BStr)] string parameterPath);

		/// <summary>false means the DTM did not accept the document.</summary>
		bool SetParameters([In][MarshalAs(UnmanagedType.BStr)] string parameterPath, [In][MarshalAs(UnmanagedType.BStr)] string xmlDocument);
	}
}
