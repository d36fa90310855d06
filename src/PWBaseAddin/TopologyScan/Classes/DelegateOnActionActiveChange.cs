/*
 * Event signature giving a sender and a boolean active flag.
 */
namespace PWBaseAddin.TopologyScan.Classes
{
    public delegate void DelegateOnActionActiveChange(object source, bool activeflag);
}
