/*
 * Adds a device below a parent project node, writes its tag name and bus address from a semantic
 * id list, and then may upload its data, all as one asynchronous action. DoStartAction hooks the
 * UI kernel's window-valid events and enters StateMachine, which walks enumAddState from Add to
 * SetData to Upload. Each child action reports back through a StateChanged handler, which moves
 * m_State on and calls StateMachine again. SetData runs synchronously inside that callback. A
 * terminal state or Dispose unhooks the UI events.
 */
using System;


using System.Xml;

using PWBaseAddin.ActionClasses;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;
using Jigfdt.Fdt100;
using PWID.Enumerations;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    /// <summary>
    /// Add a new device using the data of a node.
    /// </summary>
    public class clsActionAddDeviceWithParameter : clsBaseAction
    {

        #region "Private members"

        /// <summary>
        /// Steps that StateMachine dispatches on; Add, SetData and Upload each have a case there,
        /// while the end of the action is signalled through SetState instead.
        /// </summary>
        private enum enumAddState { Add, SetData, Upload, Done };

        /// <summary>
        /// Topology node being added; only its Addin is used here, to build the address issue.
        /// </summary>
        private clsTopologyNode m_Node;

        /// <summary>
        /// Parent under which the device is created; it also decides which node acts as gateway
        /// when the address is set.
        /// </summary>
        private IQuaneVelProjectNode m_ParentProjectNode;

        /// <summary>
        /// Device created by the Add step, taken from the child action when it reports Done; null
        /// until then and after Dispose.
        /// </summary>
        private IQuaneVelProjectNode m_NewProjectNode;

        /// <summary>
        /// Catalogue entry the device is created from; it is also checked for LoadFromDevice
        /// support before the upload step.
        /// </summary>
        private IQuaneVelCatalogueNode m_CatalogueNode;

        /// <summary>
        /// Set only when the address could not be applied outside hardware-ident mode; the action
        /// then still ends Done.
        /// </summary>
        private clsIssueBase m_NewNodeIssue;

        /// <summary>
        /// Source of the tag name (IdDeviceTag), the address (IdAddress) and the optional
        /// DeviceAddress with its protocol id.
        /// </summary>
        private clsSemanticIdList m_SemanticIdList;

        /// <summary>
        /// Current step; it is written before every StateMachine call.
        /// </summary>
        private enumAddState m_State;

        /// <summary>
        /// When true, a failed address ends the action in Error and the upload step is skipped.
        /// </summary>
        private bool m_HardwareIdent;

        /// <summary>
        /// True while UI_ShowWindowValidEvent is subscribed on the UI kernel, so that unsubscribing
        /// happens only once.
        /// </summary>
        private bool m_UIEventsSet;

        /// <summary>
        /// Passed on to the child add action; the shorter constructor keeps it true.
        /// </summary>
        private bool m_AddDeviceVerbose = true;

        #endregion

        #region "Constructors / Destructors"

        /// <summary>
        /// Only stores its arguments; nothing runs until the action is started.
        /// </summary>
        public clsActionAddDeviceWithParameter(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode parentprjnode, IQuaneVelCatalogueNode catnode, clsSemanticIdList idlist, bool hardwareident, bool adddeviceverbose)
            : base(addin)
        {
            m_Node = node;
            m_ParentProjectNode = parentprjnode;
            m_CatalogueNode = catnode;
            m_SemanticIdList = idlist;
            m_HardwareIdent = hardwareident;
            m_AddDeviceVerbose = adddeviceverbose;
        }

        public clsActionAddDeviceWithParameter(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode parentprjnode, IQuaneVelCatalogueNode catnode, clsSemanticIdList idlist, bool hardwareident)
            : this(addin, node, parentprjnode, catnode, idlist, hardwareident, true)
        {
        }

        /// <summary>
        /// UI events are unhooked only on a disposing call, but the node, issue and list references
        /// are cleared in both cases.
        /// </summary>
        protected override bool Dispose(bool disposing)
        {
            if (disposing)
            {
                ResetUIEvents();
            }

            m_Node = null;
            m_NewProjectNode = null;
            m_NewNodeIssue = null;
            m_ParentProjectNode = null;
            m_CatalogueNode = null;
            m_SemanticIdList = null;

            return base.Dispose(disposing);
        }

        #endregion

        #region "Interface IClsBaseClass"

        /// <summary>
        /// Both the modal and the non-modal window-valid events go to the same handler, so export
        /// dialogs are suppressed for the whole run. If the kernel is null, the action runs without
        /// that suppression.
        /// </summary>
        protected override void DoStartAction()
        {
            IQuaneVelUIKernel kernel = this.Addin.UIKernel;

            if (kernel != null)
            {
                kernel.ShowWindowValidEvent += UI_ShowWindowValidEvent;
                kernel.ShowModalWindowValidEvent += UI_ShowWindowValidEvent;
                m_UIEventsSet = true;
            }

            m_State = enumAddState.Add;
            StateMachine();
        }

        /// <summary>
        /// On Done, Error or Canceled the UI handlers are removed before the base class takes the
        /// new state.
        /// </summary>
        protected override void SetState(enumActionState state)
        {
            switch (state)
            {
                case enumActionState.Done:
                case enumActionState.Error:
                case enumActionState.Canceled:

                    if (m_UIEventsSet)
                    {
                        ResetUIEvents();
                    }
                    break;
            }

            base.SetState(state);
        }

        #endregion

        #region "Properties"

        public IQuaneVelProjectNode NewDevice
        {
            get { return m_NewProjectNode; }
        }

        public clsIssueBase NewNodeIssue
        {
            get { return m_NewNodeIssue; }
        }

        public IQuaneVelCatalogueNode CatalogueNode
        {
            get { return m_CatalogueNode; }
        }

        #endregion

        #region "Private methods"

        /// <summary>
        /// The flag is cleared first, so the second of the calls from SetState and Dispose does
        /// nothing. Addin and kernel are null-checked before unsubscribing.
        /// </summary>
        void ResetUIEvents()
        {
            if (m_UIEventsSet)
            {
                m_UIEventsSet = false;

                if (this.Addin != null)
                {
                    IQuaneVelUIKernel kernel = this.Addin.UIKernel;
                    if (kernel != null)
                    {
                        kernel.ShowWindowValidEvent -= UI_ShowWindowValidEvent;
                        kernel.ShowModalWindowValidEvent -= UI_ShowWindowValidEvent;
                    }
                }
            }
        }

        /// <summary>
        /// Each case either starts a child action and returns, leaving the next step to that
        /// child's StateChanged handler, or ends the action directly.
        /// </summary>
        private void StateMachine()
        {
            switch (m_State)
            {
                case enumAddState.Add:
                    {
                        // The handler is subscribed before StartAction, so a state change that the
                        // child raises during its start is not missed.
                        clsActionAddDevice action = new clsActionAddDevice(this.Addin, m_ParentProjectNode, m_CatalogueNode, false, m_AddDeviceVerbose);

                        action.StateChanged += new DelgateStateChangedEvent(AddDevice_StateChanged);
                        action.StartAction();
                    }

                    break;

                case enumAddState.SetData:
                    StateMachine_SetData();
                    break;

                case enumAddState.Upload:

                    // Upload runs only outside hardware-ident mode and only if the catalogue entry
                    // supports LoadFromDevice; otherwise the action finishes Done right here.
                    if (!m_HardwareIdent && m_CatalogueNode.UseCaseSupported(QuaneVelEnumDeviceUseCase.LoadFromDevice))
                    {
                        clsActionUploadNodeWithConnect action = new clsActionUploadNodeWithConnect(this.Addin, m_NewProjectNode);

                        action.StateChanged += new DelgateStateChangedEvent(UploadNodeWithConnect_StateChanged);
                        action.StartAction();
                    }
                    else
                    {
                        SetState(enumActionState.Done);
                    }

                    break;
            }
        }

        /// <summary>
        /// Writes the tag name, then the address by one of three routes, and finally picks the next
        /// step from the error flag. error starts true, so each address route must clear it
        /// explicitly. A missing or empty IdAddress counts as success.
        /// </summary>
        private void StateMachine_SetData()
        {
            clsSemanticId id = null;
            bool error = true;
            string address = "";

            // The tag name is written only when IdDeviceTag is present and non-empty; the outcome
            // of EndSetTagname does not affect error.
            id = m_SemanticIdList.GetItem(enumSemanticId.IdDeviceTag);

            if (id != null)
            {
                if (id.Value != "")
                {
                    IAsyncResult asynch;

                    asynch = m_NewProjectNode.BeginSetTagname(clsGuid.GetGuid(false), id.Value, null, null);

                    if (asynch != null)
                    {
                        m_NewProjectNode.EndSetTagname(asynch);
                    }
                }
            }

            id = m_SemanticIdList.GetItem(enumSemanticId.IdAddress);

            if (id != null)
            {
                if (id.Value != "")
                {
                    bool done = false;

                    // Kept for the hardware-ident error message, where it replaces %s.
                    address = id.Value;

                    if (m_ParentProjectNode != null)
                    {
                        // With an explicit DeviceAddress, the address goes through the gateway's
                        // SetChildAddress; otherwise it goes through the FDT channel sub-topology.
                        // This branch does not set done, so the parameter route below still runs
                        // afterwards and can overwrite error.
                        if (m_SemanticIdList.DeviceAddress != null)
                        {
                            IQuaneVelProjectNode gateway = null;

                            // If the parent is itself a Gateway node, its first parent receives
                            // the call; otherwise the parent does. Parents[0] requires at least
                            // one parent.
                            if (m_ParentProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Gateway)
                            {
                                gateway = m_ParentProjectNode.Parents[0];
                            }
                            else
                            {
                                gateway = m_ParentProjectNode;
                            }

                            // A single DeviceAddressInfo entry, keyed by the new node's id parsed
                            // as a Guid, carries the address and its protocol id.
                            Fdt.FdtList<Fdt.Communication.DeviceAddressInfo> addresslist = new Fdt.FdtList<Fdt.Communication.DeviceAddressInfo>();
                            Fdt.Communication.DeviceAddressInfo info = new Fdt.Communication.DeviceAddressInfo(new Guid(m_NewProjectNode.Id));

                            info.Address = m_SemanticIdList.DeviceAddress;
                            info.ProtocolId = m_SemanticIdList.DeviceAddressProtocolId;

                            addresslist.Add(info);

                            IAsyncResult asynch;

                            asynch = gateway.BeginSetChildAddress(m_NewProjectNode.Id, addresslist, null, null);

                            // A null async result leaves error true.
                            if (asynch != null)
                            {
                                try
                                {
                                    error = !gateway.EndSetChildAddress(asynch);

                                    if (error)
                                    {
                                        // An exception that is already set is kept; the generic
                                        // message is used only when none exists.
                                        if (this.Exception == null)
                                        {
                                            SetException(new QuaneVelExceptionInternalError("Error set device address: SetChildAddress returned false"));
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The exception ends the action in Error here, so the
                                    // hardware-ident or issue branch below is not reached.
                                    SetException(e);
                                    SetState(enumActionState.Error);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            IQuaneVelProjectNode gateway = null;
                            string gatewaycaption = "";
                            object parentObjekt = null;

                            // Same gateway choice as above, plus the caption to match: the Gateway
                            // node's own caption, or else the caption of the parent's first child.
                            if (m_ParentProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Gateway)
                            {
                                gatewaycaption = m_ParentProjectNode.Caption;
                                gateway = m_ParentProjectNode.Parents[0];
                            }
                            else
                            {
                                gatewaycaption = m_ParentProjectNode.Children[0].Caption;
                                gateway = m_ParentProjectNode;
                            }

                            // The same request id is used both to get and to release the gateway's
                            // object pointer.
                            string requestid = clsGuid.GetGuid(false);

                            IAsyncResult asynch;

                            asynch = gateway.BeginGetObjectPointer(requestid, null, null);

                            if (asynch != null)
                            {
                                parentObjekt = gateway.EndGetObjectPointer(asynch);
                            }

                            // Only a gateway object that implements IDtmChannel is searched;
                            // anything else leaves done false, so the parameter route runs.
                            if (parentObjekt != null)
                            {
                                IDtmChannel channel = parentObjekt as IDtmChannel;

                                if (channel != null)
                                {
                                    IFdtChannelCollection childolist = modFdtCall.GetChannels(m_ParentProjectNode, channel);

                                    if (childolist != null)
                                    {
                                        IFdtChannelSubTopology2 subtopology2 = null;
                                        IFdtChannel childchannel = null;
                                        string part = "";
                                        string rest = "";

                                        // Channels are indexed from 1 to Count inclusive. The
                                        // first channel whose path part, after NextString with
                                        // "/", equals gatewaycaption ends the search; if that
                                        // channel is not IFdtChannelSubTopology2, subtopology2
                                        // stays null.
                                        for (int ii = 1; ii <= childolist.Count; ++ii)
                                        {
                                            childchannel = modFdtCall.get_Item(m_ParentProjectNode, childolist, ii);

                                            if (childchannel != null)
                                            {
                                                part = modFdtCall.GetChannelPath(m_ParentProjectNode, childchannel);
                                                clsStringUtil.NextString(ref part, "/", ref rest, true);

                                                if (part == gatewaycaption)
                                                {
                                                    subtopology2 = childchannel as IFdtChannelSubTopology2;
                                                    break;
                                                }
                                            }
                                        }

                                        if (subtopology2 != null)
                                        {
                                            XmlElement device = null;
                                            string devicelist = "";

                                            // Once a sub-topology is found, done is set, so the
                                            // parameter route is skipped even if this call fails.
                                            done = true;

                                            // Builds an FDT device list with one Device whose
                                            // systemTag is the new node id and whose bus address
                                            // is id.Value, HTML-encoded so it fits inside the
                                            // attribute.
                                            devicelist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FDT xmlns=\"x-schema:DTMDeviceListSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">\n<DeviceList>\n<Device fdt:systemTag=\"" + m_NewProjectNode.Id + "\">\n<BusAddressList>\n<BusAddress fdt:busAddress=\"" + System.Web.HttpUtility.HtmlEncode(id.Value) + "\"/>\n</BusAddressList>\n</Device>\n</DeviceList>\n</FDT>\n";

                                            // An empty reply leaves error true.
                                            devicelist = modFdtCall.SetChildrenAddresses(m_ParentProjectNode, subtopology2, devicelist);

                                            if (devicelist != "")
                                            {
                                                clsXml xmllist = new clsXml("devList", "x-schema:DTMDeviceListSchema.xml");

                                                xmllist.XmlStream = devicelist;

                                                device = xmllist.GetFirstElement("devList:FDT/devList:DeviceList", null);

                                                // errorInfo on DeviceList decides first. Without it,
                                                // the first Device's errorInfo decides, and no
                                                // errorInfo at all counts as success. Any value
                                                // other than "ok" is an error.
                                                if (device != null)
                                                {
                                                    if (device.HasAttribute("errorInfo"))
                                                    {
                                                        error = (device.Attributes["errorInfo"].Value != "ok");
                                                    }
                                                    else
                                                    {
                                                        device = xmllist.GetFirstElement("devList:FDT/devList:DeviceList/devList:Device", null);

                                                        if (device.HasAttribute("errorInfo"))
                                                        {
                                                            error = (device.Attributes["errorInfo"].Value != "ok");
                                                        }
                                                        else
                                                        {
                                                            error = false;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Released with the same request id even when no pointer was obtained;
                            // the async result is not awaited.
                            gateway.BeginReleaseObjectPointer(requestid, null, null);
                        }
                    }

                    // Parameter route: it runs when no sub-topology was found, and also after a
                    // SetChildAddress call.
                    if (done == false)
                    {
                        string requestid = clsGuid.GetGuid(false);

                        IAsyncResult asynch;

                        // The device's own DTM object is fetched and, if it implements
                        // IDtmParameter, its "FDT" parameter document is edited and written back.
                        asynch = m_NewProjectNode.BeginGetObjectPointer(requestid, null, null);

                        object devobj = null;

                        if (asynch != null)
                        {
                            devobj = m_NewProjectNode.EndGetObjectPointer(asynch);

                            if (devobj != null)
                            {
                                IDtmParameter param = devobj as IDtmParameter;

                                if (param != null)
                                {
                                    string parameters = modFdtCall.GetParameters(m_NewProjectNode, param, "FDT");

                                    if (parameters != "")
                                    {
                                        clsXml xml = new clsXml();
                                        XmlElement adresse = null;

                                        xml.XmlStream = parameters;

                                        // The busAddress attribute of MasterSlaveBus is tried
                                        // first, then the slaveAddress attribute of SlaveAddress.
                                        // An element that lacks its attribute is treated as not
                                        // found, so only an existing attribute is overwritten and
                                        // none is added.
                                        adresse = xml.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus", null);

                                        if (adresse != null)
                                        {
                                            if (adresse.HasAttribute("busAddress"))
                                            {
                                                adresse.Attributes["busAddress"].Value = id.Value;
                                            }
                                            else
                                            {
                                                adresse = null;
                                            }
                                        }

                                        if (adresse == null)
                                        {
                                            adresse = xml.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:SlaveAddress", null);

                                            if (adresse != null)
                                            {
                                                if (adresse.HasAttribute("slaveAddress"))
                                                {
                                                    adresse.Attributes["slaveAddress"].Value = id.Value;
                                                }
                                                else
                                                {
                                                    adresse = null;
                                                }
                                            }
                                        }

                                        // If neither attribute exists, nothing is written and
                                        // error keeps its earlier value.
                                        if (adresse != null)
                                        {
                                            error = !modFdtCall.SetParameters(m_NewProjectNode, param, "FDT", xml.OuterXml);
                                        }
                                    }
                                }
                            }
                        }

                        // Released with the same request id whether or not the pointer was
                        // obtained.
                        m_NewProjectNode.BeginReleaseObjectPointer(requestid, null, null);
                    }
                }
                else
                {
                    error = false;
                }
            }
            else
            {
                error = false;
            }

            // In hardware-ident mode a failed address is fatal and is reported with the
            // user-language text, with %s replaced. error can only be true here when IdAddress had
            // a value, so address holds that value.
            if (m_HardwareIdent)
            {
                if (error)
                {
                    SetException(new QuaneVelExceptionUserMessage(clsHelper.GetString(this.Addin, enumLanguageId.ScanHardwareIdentDeviceAddressError).Replace("%s", address)));
                    SetState(enumActionState.Error);
                }
                else
                {
                    m_State = enumAddState.Upload;
                    StateMachine();
                }
            }
            else
            {
                // Outside hardware-ident mode, a failure only records a clsIssueSetAddress, which
                // callers read from NewNodeIssue, and ends Done without uploading.
                if (error == true)
                {
                    m_NewNodeIssue = new clsIssueSetAddress(m_Node.Addin);
                    SetState(enumActionState.Done);
                }
                else
                {
                    m_State = enumAddState.Upload;
                    StateMachine();
                }
            }
        }

        /// <summary>
        /// On any terminal state, the child add action is unsubscribed and disposed; removing a new
        /// delegate works because delegates compare equal by target and method. On Done, NewDevice
        /// is read before the child is disposed. On failure, the child's exception or a generic one
        /// is carried over, and this action ends in Error.
        /// </summary>
        private void AddDevice_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDevice action = sender as clsActionAddDevice;

            switch (newstate)
            {
                case enumActionState.Done:
                    m_NewProjectNode = action.NewDevice;
                    action.StateChanged -= new DelgateStateChangedEvent(AddDevice_StateChanged);
                    action.Dispose();
                    m_State = enumAddState.SetData;
                    StateMachine();
                    break;

                case enumActionState.Canceled:
                case enumActionState.Error:

                    if (action.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error adding device"));
                    }
                    else
                    {
                        SetException(action.Exception);
                    }

                    action.StateChanged -= new DelgateStateChangedEvent(AddDevice_StateChanged);
                    action.Dispose();
                    SetState(enumActionState.Error);
                    break;
            }
        }

        /// <summary>
        /// A failed or cancelled upload still ends this action Done, but the child's exception, or
        /// a generic one, is stored in Exception, so callers can tell the two outcomes apart.
        /// </summary>
        private void UploadNodeWithConnect_StateChanged(object sender, enumActionState newstate)
        {
            clsActionUploadNodeWithConnect action = sender as clsActionUploadNodeWithConnect;

            switch (newstate)
            {
                case enumActionState.Done:
                    action.StateChanged -= new DelgateStateChangedEvent(UploadNodeWithConnect_StateChanged);
                    action.Dispose();
                    SetState(enumActionState.Done);
                    break;

                case enumActionState.Canceled:
                case enumActionState.Error:

                    action.StateChanged -= new DelgateStateChangedEvent(UploadNodeWithConnect_StateChanged);

                    if (action.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error uploading device data"));
                    }
                    else
                    {
                        SetException(action.Exception);
                    }

                    action.Dispose();
                    SetState(enumActionState.Done);
                    break;
            }
        }

        /// <summary>
        /// While this action is hooked, any window whose source object type is DialogExport is
        /// cancelled; other windows are left alone.
        /// </summary>
        private void UI_ShowWindowValidEvent(object sender, QuaneVelEventShowWindowValidArgs e)
        {
            if (e.Source.ObjectTyp == QuaneVelEnumObjectTyp.DialogExport)
            {
                e.Cancel = true;
            }
        }

        #endregion
    }
}
