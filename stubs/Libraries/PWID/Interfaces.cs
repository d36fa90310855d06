// Replacement for the frame application's interface library (PWID.Interfaces): the host interfaces
// that the frame implements and the plug-in calls, declared with the members the plug-in uses.
// The stand-in frame in stubs/Frame implements them.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

using Fdt;
using Fdt.Communication;
using PWID.Classes;
using PWID.Enumerations;
using PWID.EventArgs;

namespace PWID.Interfaces
{
    /// <summary>Identity shared by every host object.</summary>
    public interface IQuaneVelDescriptor
    {
        string Id { get; }
        string Version { get; }
        QuaneVelEnumObjectTyp ObjectTyp { get; }
    }

    /// <summary>
    /// A node of the host project tree. Begin* methods return null when the operation cannot be
    /// started; End* methods return the result or throw.
    /// </summary>
    public interface IQuaneVelProjectNode : IQuaneVelDescriptor
    {
        QuaneVelEnumProjectNodeTyp NodeTyp { get; }
        QuaneVelEnumNodeOnlineState OnlineState { get; }
        ReadOnlyCollection<IQuaneVelProjectNode> Children { get; }
        ReadOnlyCollection<IQuaneVelProjectNode> Parents { get; }
        IQuaneVelCatalogueNode CatalogueObject { get; }
        string Caption { get; }
        string Address { get; }
        string Tagname { get; }
        string DeviceName { get; }
        Icon Icon { get; }

        event EventHandler<QuaneVelEventBaseArgs> AddressEvent;
        event EventHandler<QuaneVelEventBaseArgs> TagnameEvent;

        IAsyncResult BeginGetObjectPointer(string invokeid, AsyncCallback callback, object state);
        object EndGetObjectPointer(IAsyncResult result);
        IAsyncResult BeginReleaseObjectPointer(string invokeid, AsyncCallback callback, object state);
        void EndReleaseObjectPointer(IAsyncResult result);
        IAsyncResult BeginAddObjectCallbackObserver(string invokeid, object observer, AsyncCallback callback, object state);
        bool EndAddObjectCallbackObserver(IAsyncResult result);
        IAsyncResult BeginRemoveObjectCallbackObserver(string invokeid, object observer, AsyncCallback callback, object state);
        IAsyncResult BeginGetMenu(QuaneVelEnumMenuTyp menutyp, AsyncCallback callback, object state);
        ReadOnlyCollection<QuaneVelMenuItem> EndGetMenu(IAsyncResult result);
        IAsyncResult BeginSetTagname(string invokeid, string tagname, AsyncCallback callback, object state);
        void EndSetTagname(IAsyncResult result);
        IAsyncResult BeginSetChildAddress(string childid, FdtList<DeviceAddressInfo> addresslist, AsyncCallback callback, object state);
        bool EndSetChildAddress(IAsyncResult result);

        /// <summary>Connects (Online, OnlineForced) or disconnects (Offline) the node.</summary>
        IAsyncResult BeginSetOnlineState(string invokeid, QuaneVelEnumNodeOnlineState onlinestate, bool verbose, AsyncCallback callback, object state);
        void EndSetOnlineState(IAsyncResult result);
        /// <summary>Loads the data from the device (upload) or stores it to the device.</summary>
        IAsyncResult BeginTransferData(string invokeid, bool upload, AsyncCallback callback, object state);
        void EndTransferData(IAsyncResult result);
    }

    /// <summary>An entry of the host's device catalogue (one DTM device type).</summary>
    public interface IQuaneVelCatalogueNode : IQuaneVelDescriptor
    {
        string Name { get; }
        string Vendor { get; }
        string Description { get; }
        string DeviceTypeVersion { get; }
        string DeviceTypeVersionDate { get; }
        string DeviceTypeId { get; }
        string DTMId { get; }
        bool Visible { get; }
        ReadOnlyCollection<QuaneVelProtocol> SupportedProtocols { get; }
        ReadOnlyCollection<QuaneVelProtocol> RequiredProtocols { get; }
        bool UseCaseSupported(QuaneVelEnumDeviceUseCase usecase);
    }

    public interface IQuaneVelCatalogueNodeInfo
    {
        ReadOnlyCollection<QuaneVelProtocol> SupportedScanProtocols { get; }
        IAsyncResult BeginGetIdentificationInformation(string invokeid, string protocolid, AsyncCallback callback, object state);
        object EndGetIdentificationInformation(IAsyncResult result);
    }

    /// <summary>A device held in the host clipboard.</summary>
    public interface IQuaneVelClipboardNode
    {
    }

    public interface IQuaneVelSystemInformation
    {
        /// <summary>HKLM sub-key of the host, ending with a backslash.</summary>
        string LocalMachineRegistryPath { get; }
        string Path { get; }
        /// <summary>Folder of the XML schemas, ending with a separator.</summary>
        string XMLSchemaPath { get; }
    }

    public interface IQuaneVelUIKernel
    {
        Control GUIThreadInvoker { get; }
        IQuaneVelSystemInformation SystemInformation { get; }
        IQuaneVelKernel QuaneVelKernel { get; }

        event EventHandler<QuaneVelEventShowWindowValidArgs> ShowWindowValidEvent;
        event EventHandler<QuaneVelEventShowWindowValidArgs> ShowModalWindowValidEvent;
        /// <summary>Raised before a message box is shown; a handler may answer it and cancel it.</summary>
        event EventHandler<QuaneVelEventShowMessageBoxValidArgs> ShowMessageBoxValidEvent;
    }

    public interface IQuaneVelUIKernelAction
    {
        IAsyncResult BeginDoProjectNodeAction(string invokeid, IQuaneVelProjectNode node, QuaneVelEnumUserinterfaceType uityp, string uitypinfo, bool flag, AsyncCallback callback, object state);
        IAsyncResult BeginExchangeProjectNode(string invokeid, IQuaneVelProjectNode node, AsyncCallback callback, object state);
        /// <summary>The new project node, or null when the user cancelled.</summary>
        IQuaneVelProjectNode EndExchangeProjectNode(IAsyncResult result);
        IAsyncResult BeginShowMessageBox(string invokeid, object owner, string text, string title, QuaneVelEnumMessageTypes buttons, AsyncCallback callback, object state);
        QuaneVelEnumMessageReturn EndShowMessageBox(IAsyncResult result);
    }

    public interface IQuaneVelKernel
    {
        IQuaneVelProject Project { get; }
        IQuaneVelErrorHandler ErrorHandler { get; }
        IQuaneVelUpdateManager UpdateManager { get; }
        IQuaneVelCatalogue DeviceCatalogue { get; }
    }

    public interface IQuaneVelAction
    {
        IAsyncResult BeginSaveProject(string invokeid, string path, bool flag, AsyncCallback callback, object state);
    }

    public interface IQuaneVelProject
    {
        ReadOnlyCollection<IQuaneVelProjectNode> Collection { get; }

        event EventHandler<QuaneVelEventActionProjectNodeArgs> AddProjectNodeEvent;
        event EventHandler<QuaneVelEventActionProjectNodeArgs> RemoveProjectNodeEvent;

        IAsyncResult BeginAddProjectNode(string invokeid, IQuaneVelProjectNode parent, IQuaneVelCatalogueNode catnode, bool select, bool verbose, AsyncCallback callback, object state);
        IAsyncResult BeginAddProjectNode(string invokeid, IQuaneVelProjectNode parent, IQuaneVelClipboardNode clipnode, bool verbose, AsyncCallback callback, object state);
        /// <summary>The new project node, or null when the user cancelled.</summary>
        IQuaneVelProjectNode EndAddProjectNode(IAsyncResult result);
        IAsyncResult BeginRemoveProjectNode(string invokeid, IQuaneVelProjectNode node, AsyncCallback callback, object state);
        void EndRemoveProjectNode(IAsyncResult result);
    }

    public interface IQuaneVelErrorHandler
    {
        event EventHandler<QuaneVelEventActionErrorDescriptorArgs> AddEvent;
    }

    public interface IQuaneVelUpdateManager
    {
        IQuaneVelCatalogue UpdateCatalogue { get; }
    }

    public interface IQuaneVelCatalogue
    {
        ReadOnlyCollection<IQuaneVelCatalogueNode> Collection { get; }
    }

    /// <summary>A window is about to be shown; setting Cancel suppresses it.</summary>
    public class QuaneVelEventShowWindowValidArgs : QuaneVelEventBaseArgs
    {
        public QuaneVelEventShowWindowValidArgs(IQuaneVelDescriptor source)
        {
            Source = source;
        }

        public IQuaneVelDescriptor Source { get; private set; }
        public bool Cancel { get; set; }
    }
}
