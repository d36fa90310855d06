/*
 * Defines what an add-in supplies to topology scanning: a text lookup keyed by enumLanguageId, a
 * device assignment list, and read-only setting values. The enumLanguageId members carry
 * Description attributes holding default English wording. Some of these texts hold %s or %s1
 * placeholders where a value is inserted. Two further enums give the choices for master
 * configuration and generic DTM use.
 */
using System.ComponentModel;
using PWBaseAddin.TopologyScan.Classes;

namespace PWBaseAddin.TopologyScan.Interfaces
{
    public interface IAddinTopologyExtension
    {
        /// <summary>
        /// Looks up text for a key of enumLanguageId, whose Description attributes below give the
        /// English wording.
        /// </summary>
        string GetString(enumLanguageId langid);

        /// <summary>
        /// Every property on this interface is get-only, so callers read settings but cannot change
        /// them through it.
        /// </summary>
        clsDeviceAssignmentList DeviceAssignmentList { get;}

        /// <summary>
        /// Value comes from enumMasterConfiguration: Plugged 0, Configured 1 or Issue 2.
        /// </summary>
        enumMasterConfiguration MasterConfiguration {get;}

        /// <summary>
        /// Value comes from enumUseGenericDtm: DoNotShow 0, Show 1 or ShowAndUse 2.
        /// </summary>
        enumUseGenericDtm UseGenericDTM { get;}

        /// <summary>
        /// These flags are plain booleans; the interface fixes no default, so each implementer
        /// chooses the values.
        /// </summary>
        bool ShowAllDevices { get; }

        bool Add100PercentMatch { get; }

        bool DoHardwareIdent { get; }

        bool AutoDisconnectAfterScan { get; }

        bool DoSafeCopy { get; }
    }

    /// <summary>
    /// Values follow declaration order from None at 0, so inserting or moving a member renumbers
    /// every later key. For example, MenuScanChannel is 1 and MenuScanDevice is 2.
    /// </summary>
    public enum enumLanguageId
	{
        /// <summary>
        /// None carries an empty description.
        /// </summary>
        [Description("")]
        None,

        // context menu items
        [Description("Start scan for this channel")]
        MenuScanChannel,
        [Description("Start scan for this device")]
        MenuScanDevice,
        [Description("Exchange device")]
        MenuExchangeDevice,
        [Description("Mark as not scanned")]
        MenuMarkAsNotScanned,
        [Description("DTM functions")]
        MenuDTMFunctions,
        [Description("Load from device")]
        MenuUploadDevice,
        [Description("Store to device")]
        MenuDownloadDevice,

        [Description("Unknown Device")]
        UnkownDevice,
        [Description("Device")]
        Device,
        [Description("Device (ambiguous match)")]
        UncertainDevice,

        // texts for issues
        [Description("Issue:")]
        IssuePrefix,
        [Description("Channel does not support Scan")]
        IssueTypeScanNotSupported,
        [Description("Configure DTM")]
        IssueTypeDTMConfiguration,
        [Description("Issue List")]
        IssueTypeList,
        [Description("Matching issue")]
        IssueTypeDeviceMatch,
        [Description("Set dtm address")]
        IssueTypeSetAddress,
        [Description("User dialog")]
        IssueTypeMessageBox,
        /// <summary>
        /// %s1 marks where a value is inserted into this text.
        /// </summary>
        [Description("Other matching device (%s1) found")]
        IssueTypeOtherDeviceFound,
        [Description("Other device with no catalogue match found")]
        IssueTypeOtherDeviceFoundNoCatalogueMatch,

        // texts for issues reasons
        [Description("Automatic setting of dtm address was not possible")]
        IssueTypeReasonSetAddress,
        [Description("Message provided by DTM during scan process.")]
        IssueTypeReasonMessageBox,
                
        // messages scan process
        [Description("Connect device")]
        ScanConnect,
        [Description("Scan requested")]
        ScanScan,
        [Description("Hardware identification started")]
        ScanHardwareIdent,
        [Description("Adding of found devices started")]
        ScanAddDevices,
        [Description("Done.")]
        ScanDone,

        // error messages
        [Description("Online error")]
        ScanConnectError,
        [Description("Scan request not accepted.")]
        ScanStartFailed,
        [Description("Not supported communication dtm. Scan request not startet.")]
        ScanStartNotSupportedDeviceType,
        [Description("No xml transformation available.")]
        ScanNoTransformationAvailable,
        [Description("Scan transformation error.")]
        ScanTransformationError,
        [Description("Invalid or empty scan response.")]
        ScanResponseInvalid,
        [Description("Device transformation error.")]
        ScanDeviceTransformationError,
        [Description("Error adding valid device to project.")]
        ScanAddDeviceError,
        [Description("Error occured during hardware ident.")]
        ScanHardwareIdentDeviceAddressError,
        [Description("Error setting device address %s.")]
        ScanHardwareIdentError,
        [Description("No valid device found in device catalogue.")]
        ScanDeviceNoValidDeviceFound,
        /// <summary>
        /// %s1 again marks an inserted value, here within the multiple-match message.
        /// </summary>
        [Description("More than one valid device (%s1) found in device catalogue.")]
        ScanDevicMultipleValidDevicesFound,
        [Description("Mark node as not scanned? All devices below this node will be removed.")]
        MsgMarkNodeAsNotScanned,
        /// <summary>
        /// %s1 is where the error text reported by the device goes, between angle brackets.
        /// </summary>
        [Description("A necessary device identification for the project item was not possible. The device reported the following error: <%s1>.")]
        MsgDeviceIdentDuringVerifyNotPossible1,
        [Description("Pobably the scanned device does not support more than one added sub device. For solving this problem remove the already added sub device and repeat the scan.")]
        MsgDeviceIdentDuringVerifyNotPossible2,
    }

    /// <summary>
    /// Master configuration choices, valued Plugged 0, Configured 1, Issue 2.
    /// </summary>
    public enum enumMasterConfiguration
    {
        Plugged,
        Configured,
        Issue
    }

    /// <summary>
    /// Generic DTM choices, valued DoNotShow 0, Show 1, ShowAndUse 2.
    /// </summary>
    public enum enumUseGenericDtm
    {
        DoNotShow,
        Show,
        ShowAndUse
    }
}
