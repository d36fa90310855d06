/*
 * Adds a device from a clipboard node under a parent project node and then writes the scanned bus
 * address into it. A two-step state machine runs a child clsActionAddDevice and waits for its
 * StateChanged to report Done. It then keeps the new node and sets the address. The address goes
 * through the gateway's SetChildAddress when a DeviceAddress is present. Otherwise it goes through
 * SetChildrenAddresses on the parent channel, and where that path did not run, through the new
 * device's own FDT parameter XML. A failed address write still ends Done, with NewNodeIssue set.
 * While the action runs, its handlers cancel show-window requests from project objects.
 */
using System;
using PWID.EventArgs;
using PWID.Exceptions;
using PWID.Interfaces;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.TopologyScan.Interfaces;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID;
using PWUtil5;
using Jigfdt.Fdt100;
using System.Xml;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    /// <summary>
    /// Callers read NewDevice and NewNodeIssue after the action reaches Done. NewNodeIssue stays
    /// null when the address was written or when there was none to write.
    /// </summary>
    public class clsActionAddClipboardNodeWithAddressInfo : clsBaseAction
    {
        /// <summary>
        /// StateMachine only dispatches Add and SetData.
        /// </summary>
        private enum enumAddState
        {
            Add,
            SetData,
            Done
        }

        private enumAddState m_State;

        private clsTopologyNode m_Node;

        private IQuaneVelProjectNode m_ParentProjectNode;

        private IQuaneVelProjectNode m_NewProjectNode;

        private IQuaneVelClipboardNode m_ClipboardNode;

        private clsIssueBase m_NewNodeIssue;

        /// <summary>
        /// Scan identification data. Its IdAddress item supplies the address value, and
        /// DeviceAddress selects the SetChildAddress path.
        /// </summary>
        private clsSemanticIdList m_SemanticIdList;

        /// <summary>
        /// True while the two UI handlers are attached, so they are removed at most once, whichever
        /// of Dispose and SetState runs first.
        /// </summary>
        private bool m_UIEventsSet;

        /// <summary>
        /// Passed through to clsActionAddDevice; the constructor always overwrites this default.
        /// </summary>
        private bool m_AddDeviceVerbose = true;

        public IQuaneVelProjectNode NewDevice => m_NewProjectNode;

        public clsIssueBase NewNodeIssue => m_NewNodeIssue;

        public IQuaneVelClipboardNode ClipbboardNode => m_ClipboardNode;

        public clsActionAddClipboardNodeWithAddressInfo(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode parentprjnode, IQuaneVelClipboardNode clipnode, clsSemanticIdList idlist, bool adddeviceverbose)
            : base(addin)
        {
            m_Node = node;
            m_ParentProjectNode = parentprjnode;
            m_ClipboardNode = clipnode;
            m_SemanticIdList = idlist;
            m_AddDeviceVerbose = adddeviceverbose;
        }

        /// <summary>
        /// The UI handlers are detached only on explicit disposal. The references are dropped in
        /// both cases.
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
            m_ClipboardNode = null;
            m_SemanticIdList = null;
            return base.Dispose(disposing);
        }

        /// <summary>
        /// The window handlers are attached before the child add starts, so windows raised while
        /// the device is being added are already filtered.
        /// </summary>
        protected override void DoStartAction()
        {
            IQuaneVelUIKernel uikernel = Addin.UIKernel;
            if (uikernel != null)
            {
                uikernel.ShowWindowValidEvent += UI_ShowWindowValidEvent;
                uikernel.ShowModalWindowValidEvent += UI_ShowWindowValidEvent;
                m_UIEventsSet = true;
            }
            m_State = enumAddState.Add;
            StateMachine();
        }

        /// <summary>
        /// Any state at or above Done in enumActionState ends the action, so the UI handlers are
        /// detached before the base class publishes that state.
        /// </summary>
        protected override void SetState(enumActionState state)
        {
            if (state >= enumActionState.Done && m_UIEventsSet)
            {
                ResetUIEvents();
            }
            base.SetState(state);
        }

        private void ResetUIEvents()
        {
            if (m_UIEventsSet)
            {
                // The flag is cleared first, so a second call does nothing even when Addin or
                // UIKernel is already null.
                m_UIEventsSet = false;
                if (Addin != null)
                {
                    IQuaneVelUIKernel uikernel = Addin.UIKernel;
                    if (uikernel != null)
                    {
                        uikernel.ShowWindowValidEvent -= UI_ShowWindowValidEvent;
                        uikernel.ShowModalWindowValidEvent -= UI_ShowWindowValidEvent;
                    }
                }
            }
        }

        private void StateMachine()
        {
            switch (m_State)
            {
                case enumAddState.Add:
                    {
                        // The child reports back only through AddDevice_StateChanged. Subscribing
                        // before StartAction means a state change raised during the start is not
                        // missed.
                        clsBaseAction action = new clsActionAddDevice(Addin, m_ParentProjectNode, m_ClipboardNode, m_AddDeviceVerbose);
                        action.StateChanged += AddDevice_StateChanged;
                        action.StartAction();
                        break;
                    }
                case enumAddState.SetData:
                    StateMachine_SetData();
                    break;
            }
        }

        private void StateMachine_SetData()
        {
            clsSemanticId id = null;
            bool success = false;
            if (m_SemanticIdList != null)
            {
                // Without an id list, id stays null and the node is treated as having no address
                // to write.
                id = m_SemanticIdList.GetItem(enumSemanticId.IdAddress);
            }
            // An address item with an empty value counts as no address, and success is then set
            // directly in the else branch.
            if (id != null && id.Value != "")
            {
                bool done = false;
                if (m_ParentProjectNode != null)
                {
                    // A DeviceAddress selects the SetChildAddress call on the gateway. This branch
                    // leaves done false, so the parameter path below also runs afterwards and its
                    // result replaces success.
                    if (m_SemanticIdList.DeviceAddress != null)
                    {
                        IQuaneVelProjectNode gateway = null;
                        // For a channel node the gateway is its first parent; otherwise the parent
                        // node itself is the gateway.
                        if (m_ParentProjectNode.NodeTyp == PWID.Enumerations.QuaneVelEnumProjectNodeTyp.pacChannel)
                        {
                            gateway = m_ParentProjectNode.Parents[0];
                        }
                        else
                        {
                            _ = m_ParentProjectNode.Children[0].Caption;
                            gateway = m_ParentProjectNode;
                        }
                        Fdt.FdtList<Fdt.Communication.DeviceAddressInfo> addresslist = new Fdt.FdtList<Fdt.Communication.DeviceAddressInfo>();
                        // The address info is keyed by the new device's Id, which must parse as a
                        // Guid.
                        Fdt.Communication.DeviceAddressInfo info = new Fdt.Communication.DeviceAddressInfo(new Guid(m_NewProjectNode.Id))
                        {
                            Address = m_SemanticIdList.DeviceAddress,
                            ProtocolId = m_SemanticIdList.DeviceAddressProtocolId
                        };
                        addresslist.Add(info);
                        // EndSetChildAddress is called right after Begin, so the request completes
                        // here. A null IAsyncResult leaves success false.
                        IAsyncResult asynch = gateway.BeginSetChildAddress(m_NewProjectNode.Id, addresslist, null, null);
                        if (asynch != null)
                        {
                            try
                            {
                                success = gateway.EndSetChildAddress(asynch);
                                // A false return records an error only if none is set yet. The
                                // action still ends Done, with the address issue created below.
                                if (!success && base.Exception == null)
                                {
                                    SetException(new QuaneVelExceptionInternalError("Error set device address: SetChildAddress returned false"));
                                }
                            }
                            catch (Exception exception)
                            {
                                // An exception here fails the whole action at once, with no
                                // address issue and no parameter fallback.
                                SetException(exception);
                                SetState(enumActionState.Failed);
                                return;
                            }
                        }
                    }
                    else
                    {
                        IQuaneVelProjectNode gateway = null;
                        // parentLcn names the parent channel: either the channel node's own
                        // caption or the caption of the gateway's first child.
                        string parentLcn = "";
                        object parentobject = null;
                        if (m_ParentProjectNode.NodeTyp == PWID.Enumerations.QuaneVelEnumProjectNodeTyp.pacChannel)
                        {
                            parentLcn = m_ParentProjectNode.Caption;
                            gateway = m_ParentProjectNode.Parents[0];
                        }
                        else
                        {
                            parentLcn = m_ParentProjectNode.Children[0].Caption;
                            gateway = m_ParentProjectNode;
                        }
                        // The request id pairs this object pointer request with its release
                        // further down.
                        string requestid = clsGuid.GetGuid(false);
                        IAsyncResult asynch = gateway.BeginGetObjectPointer(requestid, null, null);
                        if (asynch != null)
                        {
                            parentobject = gateway.EndGetObjectPointer(asynch);
                        }
                        // Only a parent object that implements IDtmChannel yields a channel
                        // collection. Any other result skips to the release and leaves done false.
                        if (parentobject != null && parentobject is IDtmChannel dtmChannel)
                        {
                            IFdtChannelCollection channels = modFdtCall.GetChannels(m_ParentProjectNode, dtmChannel);
                            if (channels != null)
                            {
                                IFdtChannelSubTopology2 subtopology2 = null;
                                string part = "";
                                string rest = "";
                                // The channel collection is indexed from 1 to Count, and null
                                // entries are skipped.
                                for (int i = 1; i <= channels.Count; i++)
                                {
                                    IFdtChannel childchannel = modFdtCall.get_Item(m_ParentProjectNode, channels, i);
                                    if (childchannel == null)
                                    {
                                        continue;
                                    }
                                    part = modFdtCall.GetChannelPath(m_ParentProjectNode, childchannel);
                                    // The path is cut after its first segment, which is compared
                                    // with the caption of the parent channel.
                                    clsStringUtil.NextString(ref part, "/", ref rest, toLwr: true);
                                    if (part == parentLcn)
                                    {
                                        // The first matching channel ends the search even if it
                                        // does not implement IFdtChannelSubTopology2. In that case
                                        // subtopology2 is null and done stays false.
                                        subtopology2 = childchannel as IFdtChannelSubTopology2;
                                        break;
                                    }
                                }
                                if (subtopology2 != null)
                                {
                                    string devicelist = "";
                                    // done is set before the call, so a failing
                                    // SetChildrenAddresses does not fall back to the parameter
                                    // edit; success stays false unless the reply reports ok.
                                    done = true;
                                    // The request lists the new device with its Id as system tag
                                    // and the address HTML-encoded, so quotes or ampersands in the
                                    // value cannot break the attribute.
                                    devicelist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FDT xmlns=\"x-schema:DTMDeviceListSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">\n<DeviceList>\n<Device fdt:systemTag=\"" + m_NewProjectNode.Id + "\">\n<BusAddressList>\n<BusAddress fdt:busAddress=\"" + System.Web.HttpUtility.HtmlEncode(id.Value) + "\"/>\n</BusAddressList>\n</Device>\n</DeviceList>\n</FDT>\n";
                                    devicelist = modFdtCall.SetChildrenAddresses(m_ParentProjectNode, subtopology2, devicelist);
                                    if (devicelist != "")
                                    {
                                        PWUtil5.clsXml xml = new PWUtil5.clsXml("devList", "x-schema:DTMDeviceListSchema.xml");
                                        xml.XmlStream = devicelist;
                                        // The reply is judged by errorInfo on DeviceList when that
                                        // attribute is present. Otherwise the first Device
                                        // decides, where a missing errorInfo counts as success. An
                                        // empty reply leaves success false.
                                        XmlElement device = xml.GetFirstElement("devList:FDT/devList:DeviceList", null);
                                        if (device != null)
                                        {
                                            if (device.HasAttribute("errorInfo"))
                                            {
                                                success = device.Attributes["errorInfo"].Value == "ok";
                                            }
                                            else
                                            {
                                                device = xml.GetFirstElement("devList:FDT/devList:DeviceList/devList:Device", null);
                                                success = !device.HasAttribute("errorInfo") || device.Attributes["errorInfo"].Value == "ok";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The pointer is released on every path through this branch, including
                        // when no channel matched. The Begin result is not awaited.
                        gateway.BeginReleaseObjectPointer(requestid, null, null);
                    }
                }
                // Fallback, reached with no parent, after the DeviceAddress branch, or when the
                // channel path was not taken. It edits the new device's own FDT parameters.
                if (!done)
                {
                    string requestid = clsGuid.GetGuid(false);
                    IAsyncResult asynch = m_NewProjectNode.BeginGetObjectPointer(requestid, null, null);
                    object devobj = null;
                    if (asynch != null)
                    {
                        devobj = m_NewProjectNode.EndGetObjectPointer(asynch);
                    }
                    if (devobj != null && devobj is IDtmParameter dtmParameter)
                    {
                        string parameters = modFdtCall.GetParameters(m_NewProjectNode, dtmParameter, "FDT");
                        if (parameters != "")
                        {
                            clsXml xml = new clsXml();
                            xml.XmlStream = parameters;
                            // MasterSlaveBus/busAddress is tried first, then
                            // SlaveAddress/slaveAddress. An element without its attribute counts
                            // as not found; for example, a MasterSlaveBus lacking busAddress falls
                            // through to SlaveAddress.
                            XmlElement address = xml.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus", null);
                            if (address != null)
                            {
                                if (address.HasAttribute("busAddress"))
                                {
                                    address.Attributes["busAddress"].Value = id.Value;
                                }
                                else
                                {
                                    address = null;
                                }
                            }
                            if (address == null)
                            {
                                address = xml.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:SlaveAddress", null);
                                if (address != null)
                                {
                                    if (address.HasAttribute("slaveAddress"))
                                    {
                                        address.Attributes["slaveAddress"].Value = id.Value;
                                    }
                                    else
                                    {
                                        address = null;
                                    }
                                }
                            }
                            // Parameters are written back only when one of the two attributes was
                            // changed; otherwise success stays false.
                            if (address != null)
                            {
                                success = modFdtCall.SetParameters(m_NewProjectNode, dtmParameter, "FDT", xml.OuterXml);
                            }
                        }
                    }
                    // Released with the same request id used to obtain the pointer, whatever the
                    // outcome above.
                    m_NewProjectNode.BeginReleaseObjectPointer(requestid, null, null);
                }
            }
            else
            {
                success = true;
            }
            // Both outcomes end Done. A failure only adds clsIssueSetAddress for callers to read,
            // and only when a topology node was given.
            if (!success)
            {
                if (m_Node != null)
                {
                    m_NewNodeIssue = new clsIssueSetAddress(m_Node.Addin);
                }
                SetState(enumActionState.Done);
            }
            else
            {
                SetState(enumActionState.Done);
            }
        }

        /// <summary>
        /// In every terminal case the child is unsubscribed and disposed before this action
        /// continues or fails, so it raises no further events here. Other states are ignored.
        /// </summary>
        private void AddDevice_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDevice action = sender as clsActionAddDevice;
            switch (newstate)
            {
                case enumActionState.Done:
                    m_NewProjectNode = action.NewDevice;
                    action.StateChanged -= AddDevice_StateChanged;
                    action.Dispose();
                    m_State = enumAddState.SetData;
                    StateMachine();
                    break;
                case enumActionState.Cancelled:
                case enumActionState.Failed:
                    // The child's own exception is kept when it has one; otherwise a generic
                    // internal error is set.
                    if (action.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error adding device"));
                    }
                    else
                    {
                        SetException(action.Exception);
                    }
                    action.StateChanged -= AddDevice_StateChanged;
                    action.Dispose();
                    SetState(enumActionState.Failed);
                    break;
            }
        }

        /// <summary>
        /// While attached, the handler cancels every show-window request whose source is of project
        /// object type. Other requests pass unchanged.
        /// </summary>
        private void UI_ShowWindowValidEvent(object sender, QuaneVelEventShowWindowValidArgs e)
        {
            if (e.Source.ObjectTyp == PWID.Enumerations.QuaneVelEnumObjectTyp.pactyProject)
            {
                e.Cancel = true;
            }
        }
    }
}
