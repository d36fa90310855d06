namespace Jigfdt.Fdt100
{
	/// <summary>
	/// FDT 1.x main DTM interface. The plug-in only tests for it to recognise an FDT 1.2.1 DTM and
	/// calls none of its methods. Declared without its COM identity, which is not known here.
	/// </summary>
	public interface IDtm
	{
	}
}
