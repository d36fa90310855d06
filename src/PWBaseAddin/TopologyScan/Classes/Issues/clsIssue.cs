/*
 * Two enums with implicit values in declaration order. Issue state is Open 0 or Changed 1, and
 * issue type runs from NoIssue 0 to OtherDeviceFound 10.
 */
namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    public enum enumIssueState
    {
        Open,
        Changed   
    }

    public enum enumIssueType
    {
        NoIssue,
        List,
        ScanActive,
        ScanNotSupported,       
        DTMConfiguration,
        ShowDtmUi,
        DeviceMatch,
        SetAddress,
        MessageBox,
        MasterConfiguration,
        OtherDeviceFound
        
    }
}
