namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.2 extended DTM interface. The plug-in only tests for it and calls none of its methods.
	/// Declared without its COM identity, which is not known here.
	/// </summary>
	public interface IDtm2
	{
	}
}
