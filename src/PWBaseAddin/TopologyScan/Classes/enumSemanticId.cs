/*
 * Semantic field identifiers; Undefined is 0 and the default value.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
	public enum enumSemanticId
	{
		Undefined,
		Protocol,
		IdAddress,
		IdDeviceTag,
		IdSerialNumber,
		DTMName,
		DTMVendor,
		DTMDescription,
		DTMVersion
	}
}
