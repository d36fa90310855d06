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
    /// Adds a device from the clipboard under a parent project node, then writes the scanned bus
    /// address into it.
    /// </summary>
    public class clsActionAddClipboardNodeWithAddressInfo : clsBaseAction
    {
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

        private clsSemanticIdList m_SemanticIdList;

        private bool m_UIEventsSet;

        /// <summary>
        /// When false, the add-device step runs without verbose prompts.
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
        /// While this action runs, requests to show project windows are suppressed. The handlers
        /// are removed when the action reaches Done or any later state.
        /// </summary>
        protected override void DoStartAction()
        {
            IQuaneVelUIKernel uIKernel = Addin.UIKernel;
            if (uIKernel != null)
            {
                uIKernel.ShowWindowValidEvent += UI_ShowWindowValidEvent;
                uIKernel.ShowModalWindowValidEvent += UI_ShowWindowValidEvent;
                m_UIEventsSet = true;
            }
            m_State = enumAddState.Add;
            StateMachine();
        }

        protected override void SetState(enumActionState state)
        {
            // Relies on the ordering of enumActionState, in which Done and every terminal state
            // compare greater than or equal to Done.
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
                m_UIEventsSet = false;
                if (Addin != null)
                {
                    IQuaneVelUIKernel uIKernel = Addin.UIKernel;
                    if (uIKernel != null)
                    {
                        uIKernel.ShowWindowValidEvent -= UI_ShowWindowValidEvent;
                        uIKernel.ShowModalWindowValidEvent -= UI_ShowWindowValidEvent;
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
                        clsBaseAction clsBaseAction = new clsActionAddDevice(Addin, m_ParentProjectNode, m_ClipboardNode, m_AddDeviceVerbose);
                        clsBaseAction.StateChanged += AddDevice_StateChanged;
                        clsBaseAction.StartAction();
                        break;
                    }
                case enumAddState.SetData:
                    StateMachine_SetData();
                    break;
            }
        }

        /// <summary>
        /// Address setting is tried in this order: the FDT 2.0 SetChildAddress when the list has a
        /// DeviceAddress, then the FDT 1.x sub-topology XML, then the device's own bus parameters.
        /// An empty or missing address counts as success with nothing written.
        /// </summary>
        private void StateMachine_SetData()
        {
            clsSemanticId clsSemanticId = null;
            bool flag = false;
            if (m_SemanticIdList != null)
            {
                clsSemanticId = m_SemanticIdList.GetItem(enumSemanticId.IdAddress);
            }
            if (clsSemanticId != null && clsSemanticId.Value != "")
            {
                bool flag2 = false;
                if (m_ParentProjectNode != null)
                {
                    if (m_SemanticIdList.DeviceAddress != null)
                    {
                        IQuaneVelProjectNode iQuaneVelProjectNode = null;
                        // For a channel node, the address is set through its owning device. For a
                        // device node, the node itself is the parent and its first child is the
                        // channel.
                        if (m_ParentProjectNode.NodeTyp == PWID.Enumerations.QuaneVelEnumProjectNodeTyp.pacChannel)
                        {
                            _ = m_ParentProjectNode.Caption;
                            iQuaneVelProjectNode = m_ParentProjectNode.Parents[0];
                        }
                        else
                        {
                            _ = m_ParentProjectNode.Children[0].Caption;
                            iQuaneVelProjectNode = m_ParentProjectNode;
                        }
                        Fdt.FdtList<Fdt.Communication.DeviceAddressInfo> fdtList = new Fdt.FdtList<Fdt.Communication.DeviceAddressInfo>();
                        Fdt.Communication.DeviceAddressInfo item = new Fdt.Communication.DeviceAddressInfo(new Guid(m_NewProjectNode.Id))
                        {
                            Address = m_SemanticIdList.DeviceAddress,
                            ProtocolId = m_SemanticIdList.DeviceAddressProtocolId
                        };
                        fdtList.Add(item);
                        // The parent's completion is awaited synchronously through
                        // EndSetChildAddress.
                        IAsyncResult asyncResult = iQuaneVelProjectNode.BeginSetChildAddress(m_NewProjectNode.Id, fdtList, null, null);
                        if (asyncResult != null)
                        {
                            try
                            {
                                flag = iQuaneVelProjectNode.EndSetChildAddress(asyncResult);
                                if (!flag && base.Exception == null)
                                {
                                    SetException(new QuaneVelExceptionInternalError("Error set device address: SetChildAddress returned false"));
                                }
                            }
                            catch (Exception exception)
                            {
                                SetException(exception);
                                SetState(enumActionState.Failed);
                                return;
                            }
                        }
                    }
                    else
                    {
                        _ = clsSemanticId.Value;
                        IQuaneVelProjectNode iQuaneVelProjectNode2 = null;
                        string parentLcn = "";
                        object obj = null;
                        if (m_ParentProjectNode.NodeTyp == PWID.Enumerations.QuaneVelEnumProjectNodeTyp.pacChannel)
                        {
                            parentLcn = m_ParentProjectNode.Caption;
                            iQuaneVelProjectNode2 = m_ParentProjectNode.Parents[0];
                        }
                        else
                        {
                            parentLcn = m_ParentProjectNode.Children[0].Caption;
                            iQuaneVelProjectNode2 = m_ParentProjectNode;
                        }
                        string guid = clsGuid.GetGuid(false);
                        IAsyncResult asyncResult2 = iQuaneVelProjectNode2.BeginGetObjectPointer(guid, null, null);
                        if (asyncResult2 != null)
                        {
                            obj = iQuaneVelProjectNode2.EndGetObjectPointer(asyncResult2);
                        }
                        if (obj != null && obj is IDtmChannel dtmChannel)
                        {
                            IFdtChannelCollection channels = modFdtCall.GetChannels(m_ParentProjectNode, dtmChannel);
                            if (channels != null)
                            {
                                IFdtChannelSubTopology2 iFdtChannelSubTopology = null;
                                string text = "";
                                string tmp = "";
                                // FDT 1.x channel collections are indexed from 1, so the loop runs
                                // from 1 to Count inclusive.
                                for (int i = 1; i <= channels.Count; i++)
                                {
                                    IFdtChannel iFdtChannel = modFdtCall.get_Item(m_ParentProjectNode, channels, i);
                                    if (iFdtChannel == null)
                                    {
                                        continue;
                                    }
                                    text = modFdtCall.GetChannelPath(m_ParentProjectNode, iFdtChannel);
                                    // The path is cut after its first segment, which is compared
                                    // with the caption of the parent channel.
                                    clsStringUtil.NextString(ref text, "/", ref tmp, toLwr: true);
                                    if (text == parentLcn)
                                    {
                                        iFdtChannelSubTopology = iFdtChannel as IFdtChannelSubTopology2;
                                        break;
                                    }
                                }
                                if (iFdtChannelSubTopology != null)
                                {
                                    string text2 = "";
                                    // Once a sub-topology channel is found, the parameter fallback
                                    // is skipped even if the address reply fails.
                                    flag2 = true;
                                    // The bus address is HTML-encoded because it is placed inside
                                    // an XML attribute value.
                                    text2 = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<FDT xmlns=\"x-schema:DTMDeviceListSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">\n<DeviceList>\n<Device fdt:systemTag=\"" + m_NewProjectNode.Id + "\">\n<BusAddressList>\n<BusAddress fdt:busAddress=\"" + System.Web.HttpUtility.HtmlEncode(clsSemanticId.Value) + "\"/>\n</BusAddressList>\n</Device>\n</DeviceList>\n</FDT>\n";
                                    text2 = modFdtCall.SetChildrenAddresses(m_ParentProjectNode, iFdtChannelSubTopology, text2);
                                    if (text2 != "")
                                    {
                                        PWUtil5.clsXml xml = new PWUtil5.clsXml("devList", "x-schema:DTMDeviceListSchema.xml");
                                        xml.XmlStream = text2;
                                        XmlElement xmlElement = xml.GetFirstElement("devList:FDT/devList:DeviceList", null);
                                        if (xmlElement != null)
                                        {
                                            // An errorInfo attribute on the DeviceList decides the
                                            // result. Without it, the first Device decides, and a
                                            // missing errorInfo there counts as success.
                                            if (xmlElement.HasAttribute("errorInfo"))
                                            {
                                                flag = xmlElement.Attributes["errorInfo"].Value == "ok";
                                            }
                                            else
                                            {
                                                xmlElement = xml.GetFirstElement("devList:FDT/devList:DeviceList/devList:Device", null);
                                                flag = ((!xmlElement.HasAttribute("errorInfo")) ? true : (xmlElement.Attributes["errorInfo"].Value == "ok"));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        iQuaneVelProjectNode2.BeginReleaseObjectPointer(guid, null, null);
                    }
                }
                // Fallback: the address is written into the device's own FDT parameters, into
                // MasterSlaveBus/busAddress if that exists, otherwise into
                // SlaveAddress/slaveAddress.
                if (!flag2)
                {
                    string guid2 = clsGuid.GetGuid(false);
                    IAsyncResult asyncResult3 = m_NewProjectNode.BeginGetObjectPointer(guid2, null, null);
                    object obj2 = null;
                    if (asyncResult3 != null)
                    {
                        obj2 = m_NewProjectNode.EndGetObjectPointer(asyncResult3);
                    }
                    if (obj2 != null && obj2 is IDtmParameter dtmParameter)
                    {
                        string parameters = modFdtCall.GetParameters(m_NewProjectNode, dtmParameter, "FDT");
                        if (parameters != "")
                        {
                            clsXml obj3 = new clsXml();
                            obj3.XmlStream = parameters;
                            XmlElement xmlElement2 = obj3.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:MasterSlaveBus", null);
                            if (xmlElement2 != null)
                            {
                                if (xmlElement2.HasAttribute("busAddress"))
                                {
                                    xmlElement2.Attributes["busAddress"].Value = clsSemanticId.Value;
                                }
                                else
                                {
                                    xmlElement2 = null;
                                }
                            }
                            if (xmlElement2 == null)
                            {
                                xmlElement2 = obj3.GetFirstElement("x:FDT/x:DtmDevice/x:BusInformation/x:SlaveAddress", null);
                                if (xmlElement2 != null)
                                {
                                    if (xmlElement2.HasAttribute("slaveAddress"))
                                    {
                                        xmlElement2.Attributes["slaveAddress"].Value = clsSemanticId.Value;
                                    }
                                    else
                                    {
                                        xmlElement2 = null;
                                    }
                                }
                            }
                            // Parameters are written back only when one of the two address
                            // attributes was found and changed.
                            if (xmlElement2 != null)
                            {
                                flag = modFdtCall.SetParameters(m_NewProjectNode, dtmParameter, "FDT", ((XmlNode)obj3).OuterXml);
                            }
                        }
                    }
                    m_NewProjectNode.BeginReleaseObjectPointer(guid2, null, null);
                }
            }
            else
            {
                flag = true;
            }
            // A failed address write does not fail the action. The action ends as Done, and the
            // failure is exposed as NewNodeIssue when a topology node is known.
            if (!flag)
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

        private void AddDevice_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDevice clsActionAddDevice = sender as clsActionAddDevice;
            switch (newstate)
            {
                case enumActionState.Done:
                    // The child action is unsubscribed and disposed in both outcomes, so its
                    // handler cannot fire again.
                    m_NewProjectNode = clsActionAddDevice.NewDevice;
                    clsActionAddDevice.StateChanged -= AddDevice_StateChanged;
                    clsActionAddDevice.Dispose();
                    m_State = enumAddState.SetData;
                    StateMachine();
                    break;
                case enumActionState.Cancelled:
                case enumActionState.Failed:
                    if (clsActionAddDevice.Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError("Error adding device"));
                    }
                    else
                    {
                        SetException(clsActionAddDevice.Exception);
                    }
                    clsActionAddDevice.StateChanged -= AddDevice_StateChanged;
                    clsActionAddDevice.Dispose();
                    SetState(enumActionState.Failed);
                    break;
            }
        }

        private void UI_ShowWindowValidEvent(object sender, QuaneVelEventShowWindowValidArgs e)
        {
            if (e.Source.ObjectTyp == PWID.Enumerations.QuaneVelEnumObjectTyp.pactyProject)
            {
                e.Cancel = true;
            }
        }
    }
}
