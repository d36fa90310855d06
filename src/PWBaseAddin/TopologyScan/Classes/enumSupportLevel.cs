/*
 * Support levels valued 0 (UserAdded) to 5 (Generic) by declaration order.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
    public enum enumSupportLevel
	{  
        UserAdded, 
		Ident,
		Specific,
		BlockSpecificProfile,
		Profile,
        Generic
    }
}
