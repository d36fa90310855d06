/*
 * Identifies a device by temporarily adding a catalogue candidate to the project, connecting it,
 * asking its DTM for a hardware scan and then removing it again. Control passes through child
 * actions and asynchronous callbacks: AddDevice, connect, get the object pointer,
 * ManufacturerIdentDevice, then the scan result arrives either as XML through
 * OnScanHardwareResponse or as DeviceScanInfo through the hardware scan callback. Every path then
 * disconnects and removes the temporary device. After removal the catalogue is rescored against
 * the filled semantic id list, and the action either ends or retries with the next candidate.
 * CancelAction and the callbacks share m_Cancel, m_RefId and m_Result under m_LockObject, so only
 * one side consumes a pending request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Jigfdt.Fdt100;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.BaseClasses;
using Fdt.Dtm;
using IDtm = Fdt.Dtm.IDtm;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    public class clsActionManufacturerIdent : PWBaseAddin.BaseClasses.clsBaseAction, IDtmScanEvents
    {
        /// <summary>
        /// Source of the topology node to add, the semantic id list the scan fills and the full
        /// catalogue list that is rescored after each removal.
        /// </summary>
        private clsHardwareIdentNode m_IdentNode;
        /// <summary>
        /// Candidates still to try, copied from the ident node so that removing entries leaves the
        /// node's own list untouched; index 0 is the candidate currently added.
        /// </summary>
        private List<clsCatalogueMatch> m_MatchList;
        /// <summary>
        /// The temporarily added device; null until adding reports a new device.
        /// </summary>
        private IQuaneVelProjectNode m_Node;
        /// <summary>
        /// Pending BeginHardwareScan handle; whichever of CancelAction or the scan callback takes
        /// it first (setting it to null under the lock) handles the scan's end.
        /// </summary>
        private IAsyncResult m_Result;
        /// <summary>
        /// Set on any failure so that the cleanup chain still runs but the action ends in Error;
        /// the first exception recorded is kept by the later handlers.
        /// </summary>
        private bool m_ErrorOccured;
        private bool m_Cancel;
        /// <summary>
        /// DTM object pointer obtained from the node; it is released through
        /// BeginReleaseObjectPointer and set to null once the scan no longer needs it.
        /// </summary>
        private object m_FdtObject;
        /// <summary>
        /// Uppercased GUID without braces that identifies the outstanding ScanHardwareRequest; an
        /// empty string means no request is pending.
        /// </summary>
        private string m_RefId = "";
        private string m_ProtocolId = "";
        private object m_LockObject = new object();
        /// <summary>
        /// XSL file that converts a scan response into the DevScanId schema read by
        /// ConvertScanResponse.
        /// </summary>
        private string m_XslFile = "";

        /// <summary>
        /// The ident node's CatalogMatchList must hold at least one match, because AddDevice reads
        /// its first entry.
        /// </summary>
        public clsActionManufacturerIdent(PWBaseAddin.BaseClasses.clsPWBaseAddin addin, clsHardwareIdentNode identnode, string xslfile, string protocolid) : base(addin)
        {
            m_MatchList = new List<clsCatalogueMatch>();
            foreach (clsCatalogueMatch catNode in identnode.CatalogMatchList)
            {
                m_MatchList.Add(catNode);
            }
            m_ProtocolId = protocolid;
            m_IdentNode = identnode;
            m_XslFile = xslfile;
        }

        /// <summary>
        /// Only when disposing with a device still present are the outstanding callback observer
        /// and object pointer released; the references are cleared in every case.
        /// </summary>
        protected override bool Dispose(bool disposing)
        {
            if (disposing && m_Node != null)
            {
                if (m_RefId != "")
                {
                    m_Node.BeginRemoveObjectCallbackObserver(clsGuid.GetGuid(false), this, null, null);
                }
                if (m_FdtObject != null)
                {
                    m_Node.BeginReleaseObjectPointer(clsGuid.GetGuid(false), null, null);
                }
            }
            m_Node = null;
            m_FdtObject = null;
            return base.Dispose(disposing);
        }

        protected override void DoStartAction()
        {
            AddDevice();
        }

        /// <summary>
        /// Claims the pending request id and scan handle under the lock, so a late callback finds
        /// them empty and does not process a result. The pending DTM request is then cancelled and
        /// the temporary device disconnected, or, if no device was added yet, the action ends as
        /// cancelled. The return value is false on every path; the outcome is reported through
        /// state changes.
        /// </summary>
        public override bool CancelAction()
        {
            bool ret = false;
            IAsyncResult result = null;
            string refId = "";
            lock (m_LockObject)
            {
                m_Cancel = true;
                refId = m_RefId;
                m_RefId = "";
                result = m_Result;
                m_Result = null;
            }
            if (refId != "")
            {
                m_Node.BeginRemoveObjectCallbackObserver(
                    clsGuid.GetGuid(false), this, null, null);
                if (m_FdtObject != null)
                {
                    IDtmHardwareIdentification dtmHardwareIdentification = m_FdtObject as IDtmHardwareIdentification;
                    if (dtmHardwareIdentification != null)
                    {
                        modFdtCall.CancelAction(m_Node, dtmHardwareIdentification, refId);
                    }
                    m_Node.BeginReleaseObjectPointer(
                        clsGuid.GetGuid(false), null, null);
                    m_FdtObject = null;
                }
            }
            // A hardware scan started through IDtm is cancelled here; the exception is only
            // logged, because the disconnect below must still run.
            if (result != null)
            {
                try
                {
                    ((IDtm)m_FdtObject).HardwareInformation.CancelHardwareScan(result);
                }
                catch (Exception error)
                {
                    PWDebug.ShowData(1,
                        "CancelHardwareScan Exception: " +
                        error.Message);
                }
                m_Node.BeginReleaseObjectPointer(
                    clsGuid.GetGuid(false), null, null);
                m_FdtObject = null;
            }
            // Disconnecting leads on to removal, and RemoveDevice_StateChanged then reports
            // CancelAction because m_Cancel is set.
            if (m_Node != null)
            {
                DisconnectDevice();
            }
            else
            {
                SetState(enumActionState.CancelAction);
            }
            return ret;
        }

        /// <summary>
        /// Once cancel has been requested, any state a handler reports, including Finished or
        /// Error, is turned into CancelAction.
        /// </summary>
        protected override void SetState(enumActionState state)
        {
            if (m_Cancel)
            {
                state = enumActionState.CancelAction;
            }
            base.SetState(state);
        }

        /// <summary>
        /// Returns the transformed text, or an empty string with exception set when no XSL file is
        /// given, the transformation throws or the result is empty; callers test the returned
        /// string and not the exception.
        /// </summary>
        private string TransformXml(string xslfile, string srcxml, out Exception exception)
        {
            string retresponse = "";
            exception = null;
            if (xslfile != "")
            {
                try
                {
                    XslCompiledTransform trans = new XslCompiledTransform();
                    XPathDocument ns = new XPathDocument(new StringReader(
                        srcxml));
                    StringBuilder respbuilder = new StringBuilder();
                    TextWriter w = new StringWriter(respbuilder);
                    trans.Load(xslfile);
                    trans.Transform(ns, null, w);
                    retresponse = respbuilder.ToString();
                    if (retresponse == "")
                    {
                        exception = new QuaneVelExceptionInternalError(
                            "Emty transformation result.");
                    }
                    PWDebug.ShowData(0,
                        " HARDIDENT Transformed Response <" +
                        retresponse + ">");
                }
                catch (Exception transformexception)
                {
                    exception = transformexception;
                }
            }
            else
            {
                exception = new QuaneVelExceptionInternalError(
                    "No xsl transformation available.");
            }
            return retresponse;
        }

        /// <summary>
        /// Starts one attempt with the candidate at the front of m_MatchList; a cancel that arrives
        /// before the attempt ends it without adding anything.
        /// </summary>
        private void AddDevice()
        {
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            if (cancel)
            {
                SetState(enumActionState.CancelAction);
                return;
            }
            // The last argument and the semantic id list are passed to the add action unchanged;
            // the new device is read back in AddDeviceWithParameter_StateChanged.
            clsTopologyNode adddevicenode = m_IdentNode.TopologyNode;
            clsActionAddDeviceWithParameter action =
                new clsActionAddDeviceWithParameter(
                Addin, adddevicenode, adddevicenode.ProjectNode,
                m_MatchList[0].CatalogueNode, m_IdentNode.SemanticIdList,
                true);
            action.StateChanged +=
                new DelgateStateChangedEvent(
                AddDeviceWithParameter_StateChanged);
            action.StartAction();
        }

        private void ConnectDevice()
        {
            clsBaseAction action =
                new clsActionConnectNode(
                Addin, m_Node, false);
            action.StateChanged +=
                new DelgateStateChangedEvent(
                Connect_StateChanged);
            action.StartAction();
        }

        private void DisconnectDevice()
        {
            clsBaseAction action =
                new clsActionDisconnectNode(
                Addin, m_Node, false);
            action.StateChanged +=
                new DelgateStateChangedEvent(
                Disconnect_StateChanged);
            action.StartAction();
        }

        /// <summary>
        /// A null begin result means no callback will come, so the failure is handled here and the
        /// device is disconnected directly.
        /// </summary>
        private void InitializeObjectPointer()
        {
            if (m_Node.BeginGetObjectPointer(
                    PWUtil5.clsGuid.GetGuid(false),
                    Node_GetObjectPointer,
                    null) == null)
            {
                m_ErrorOccured = true;
                SetException(new QuaneVelExceptionInternalError(
                    "GetObjectPointer failed: Begin function returned null"));
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Picks the scan interface that the DTM offers. IDtmHardwareIdentification sends an XML
        /// request whose answer arrives through OnScanHardwareResponse. IDtm starts an asynchronous
        /// hardware scan for m_ProtocolId. Any other object fails the attempt.
        /// </summary>
        private void ManufacturerIdentDevice()
        {
            if (m_FdtObject is IDtmHardwareIdentification)
            {
                IDtmHardwareIdentification dtmHardwareIdentification =
                    m_FdtObject as IDtmHardwareIdentification;
                lock (m_LockObject)
                {
                    // For example, a GUID "{ab12-...}" becomes "AB12-..."; OnScanHardwareResponse
                    // uppercases the incoming invoke id before comparing, so the DTM's casing does
                    // not matter.
                    m_RefId =
                        clsStringUtil.RemoveBraces(
                            PWUtil5.clsGuid.GetGuid(false)).ToUpper();
                }
                // On failure the request id is cleared and the observer removed, because no
                // response for it will arrive.
                if (!modFdtCall.ScanHardwareRequest(
                        m_Node, dtmHardwareIdentification, m_RefId,
                        @"<FDT/>"))
                {
                    m_RefId = "";
                    m_Node.BeginRemoveObjectCallbackObserver(
                        clsGuid.GetGuid(false), this, null, null);
                    m_ErrorOccured = true;
                    if (Exception == null)
                    {
                        SetException(new QuaneVelExceptionInternalError(
                            "Manufacturer Ident: IDtmHardwareIdentification.ScanHardwareRequest returned false!"));
                    }
                    DisconnectDevice();
                }
                // In this branch the object pointer is released right after the request is sent,
                // whether or not it succeeded.
                m_Node.BeginReleaseObjectPointer(
                    clsGuid.GetGuid(false), null, null);
                m_FdtObject = null;
            }
            else if (m_FdtObject is IDtm)
            {
                // m_ProtocolId must be in GUID format, since it is parsed with new Guid here.
                IDtm dtm = m_FdtObject as IDtm;
                if (dtm.HardwareInformation == null)
                {
                    m_ErrorOccured = true;
                    SetException(new QuaneVelExceptionInternalError(
                        "Manufacturer Ident: IHardwareInformation not supported!"));
                    DisconnectDevice();
                }
                else
                {
                    m_Result = dtm.HardwareInformation.BeginHardwareScan(new Guid(m_ProtocolId), null, HardwareInformation_HardwareScanCallback, null);

                    if (m_Result == null)
                    {
                        m_ErrorOccured = true;
                        SetException(new QuaneVelExceptionInternalError(
                            "Manufacturer Ident: BeginHardwareScan returned null!"));
                        DisconnectDevice();
                    }
                }

                // On success the pointer is kept, because HardwareInformation_HardwareScanCallback
                // still needs it for EndHardwareScan.
                if (m_ErrorOccured)
                {
                    m_Node.BeginReleaseObjectPointer(
                            clsGuid.GetGuid(false), null, null);
                    m_FdtObject = null;
                }
            }
            else
            {
                m_ErrorOccured = true;
                SetException(new QuaneVelExceptionInternalError(
                    "Manufacturer Ident: IDtmHardwareIdentification not supported!"));
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Removes the temporary device by its node id; RemoveDevice_StateChanged decides whether
        /// to retry or to end.
        /// </summary>
        private void RemoveDevice()
        {
            clsBaseAction removedevaction =
                new clsActionRemoveDevices(
                Addin, new string[] {m_Node.Id});
            removedevaction.StateChanged +=
                new DelgateStateChangedEvent(RemoveDevice_StateChanged);
            removedevaction.StartAction();
        }

        /// <summary>
        /// Only the first ScanIdentification child under FDT/ScanIdentifications is copied into the
        /// semantic id list; an empty transformation result marks the attempt as failed. Either way
        /// the device is disconnected afterwards.
        /// </summary>
        private void ConvertScanResponse(string response)
        {
            Exception exception;
            response = TransformXml(m_XslFile, response,
                out exception);
            if (response == "")
            {
                SetException(exception);
                m_ErrorOccured = true;
            }
            else
            {
                clsXml xml = new clsXml();
                XmlElement scanIdents = null;
                // The prefix DevScanId is bound to the schema name given here, and the XPath below
                // uses that prefix.
                clsXml scanIdentXml =
                    new clsXml("DevScanId", "x-schema:DTMScanIdentSchema.xml");
                scanIdentXml.XmlStream = response;

                scanIdents = scanIdentXml.GetFirstElement(
                    @"DevScanId:FDT/DevScanId:ScanIdentifications", null);
                if (scanIdents != null)
                {
                    XmlElement scanIdent = null;
                    for (int i = 0;
                        i < scanIdents.ChildNodes.Count;
                        i++)
                    {
                        scanIdent = scanIdents.ChildNodes[i] as XmlElement;
                        if ((scanIdent != null) && (scanIdent.LocalName == "ScanIdentification"))
                        {
                            m_IdentNode.SemanticIdList.FillByScanIdentification(
                                scanIdent, false);
                            break;
                        }
                    }
                }
            }
            DisconnectDevice();
        }

        #region Action Events
        /// <summary>
        /// After a successful connect the object pointer is requested, unless cancel arrived
        /// meanwhile, in which case the device goes straight to disconnect. A failed or cancelled
        /// connect records its exception and also disconnects, so the added device is still
        /// removed.
        /// </summary>
        private void Connect_StateChanged(object sender, enumActionState newstate)
        {
            clsActionConnectNode action = sender as clsActionConnectNode;
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            if (newstate == enumActionState.Finished)
            {
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    Connect_StateChanged);
                action.Dispose();
                if (!cancel)
                {
                    InitializeObjectPointer();
                }
                else
                {
                    DisconnectDevice();
                }
            }
            else if (newstate == enumActionState.Error ||
                newstate == enumActionState.CancelAction)
            {
                m_ErrorOccured = true;
                SetException(action.Exception);
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    Connect_StateChanged);
                action.Dispose();
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Removal follows both a finished and a failed disconnect. The disconnect's exception is
        /// only recorded when no earlier error exists, so the first cause is kept.
        /// </summary>
        private void Disconnect_StateChanged(object sender, enumActionState newstate)
        {
            clsBaseAction action = sender as clsBaseAction;
            if (newstate == enumActionState.Finished)
            {
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    Disconnect_StateChanged);
                action.Dispose();
                RemoveDevice();
            }
            else if (newstate == enumActionState.Error ||
                newstate == enumActionState.CancelAction)
            {
                if (!m_ErrorOccured)
                {
                    m_ErrorOccured = true;
                    SetException(action.Exception);
                }
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    Disconnect_StateChanged);
                action.Dispose();
                RemoveDevice();
            }
        }

        /// <summary>
        /// On success the added device becomes m_Node and is connected, or removed at once if
        /// cancel arrived meanwhile.
        /// </summary>
        private void AddDeviceWithParameter_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDeviceWithParameter action =
                sender as clsActionAddDeviceWithParameter;
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            if (newstate == enumActionState.Finished)
            {
                m_Node = action.NewDevice;
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    AddDeviceWithParameter_StateChanged);
                action.Dispose();
                if (!cancel)
                {
                    ConnectDevice();
                }
                else
                {
                    RemoveDevice();
                }
            }
            else if (newstate == enumActionState.Error ||
                newstate == enumActionState.CancelAction)
            {
                SetException(action.Exception);
                m_Node = action.NewDevice;
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    AddDeviceWithParameter_StateChanged);
                action.Dispose();
                // Adding can fail after the device was added (a refused address), so that device
                // is removed and the action ends after the removal. Otherwise it ends here.
                if (m_Node != null)
                {
                    m_ErrorOccured = true;
                    RemoveDevice();
                }
                else
                {
                    SetState(cancel ?
                        enumActionState.CancelAction : newstate);
                }
            }
        }

        /// <summary>
        /// Ends every attempt. Each catalogue entry in FullList is rescored against the semantic
        /// ids gathered so far. Example: with three candidates, if exactly one entry reaches 100
        /// the list is cleared and the action finishes. If none or two reach 100, the first
        /// candidate is dropped and AddDevice tries the next one, until the list is empty.
        /// </summary>
        private void RemoveDevice_StateChanged(object sender, enumActionState newstate)
        {
            clsBaseAction action = sender as clsBaseAction;
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            if (newstate == enumActionState.Finished)
            {
                int fullmatches = 0;
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    RemoveDevice_StateChanged);
                action.Dispose();
                foreach (clsCatalogueMatch catalogNode in
                    m_IdentNode.FullList)
                {
                    catalogNode.CalculateMatchValue(m_IdentNode.SemanticIdList);
                    if (catalogNode.MatchValue >= 100)
                    {
                        fullmatches++;
                    }
                }
                if (fullmatches == 1)
                {
                    m_MatchList.Clear();
                }
                else if (m_MatchList.Count > 0)
                {
                    m_MatchList.RemoveAt(0);
                }
                // An error stops the retries even when candidates remain.
                if (!m_ErrorOccured)
                {
                    if (m_MatchList.Count != 0)
                    {
                        AddDevice();
                    }
                    else
                    {
                        SetState(!cancel ? enumActionState.Finished :
                            enumActionState.CancelAction);
                    }
                }
                else
                {
                    SetState(!cancel ? enumActionState.Error :
                        enumActionState.CancelAction);
                }
            }
            else if (newstate == enumActionState.Error ||
                newstate == enumActionState.CancelAction)
            {
                // A failed removal ends the action directly with that state, or with CancelAction
                // after a cancel.
                if (!m_ErrorOccured)
                {
                    SetException(action.Exception);
                }
                action.StateChanged -=
                    new DelgateStateChangedEvent(
                    RemoveDevice_StateChanged);
                action.Dispose();
                SetState(!cancel ? newstate :
                    enumActionState.CancelAction);
            }
        }
        #endregion Action Events

        #region FDT Implementation
        /// <summary>
        /// Callback for BeginGetObjectPointer. For a DTM with IDtmHardwareIdentification a callback
        /// observer is registered first, so the scan response can be delivered to this object.
        /// Other DTMs go straight to ManufacturerIdentDevice. Any failure marks the error and
        /// disconnects.
        /// </summary>
        private void Node_GetObjectPointer(IAsyncResult result)
        {
            bool retval = false;
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            // After a cancel the pointer is not fetched, and only the disconnect runs.
            if (!cancel)
            {
                try
                {
                    m_FdtObject = m_Node.EndGetObjectPointer(
                        result);
                    if (m_FdtObject == null)
                    {
                        SetException(new QuaneVelExceptionInternalError(
                            "GetObjectPointer failed"));
                    }
                    else
                    {
                        retval = true;
                    }
                }
                catch (Exception exception)
                {
                    SetException(exception);
                }
                if (retval)
                {
                    if (m_FdtObject is IDtmHardwareIdentification)
                    {
                        if (m_Node.BeginAddObjectCallbackObserver(
                            clsGuid.GetGuid(false),
                            this,
                            Node_AddObjectCallbackObserver,
                            null) == null)
                        {
                            retval = false;
                            SetException(new QuaneVelExceptionInternalError(
                                "AddObjectCallbackObserver failed"));
                        }
                    }
                    else
                    {
                        ManufacturerIdentDevice();
                    }
                }
                if (!retval)
                {
                    m_ErrorOccured = true;
                    DisconnectDevice();
                }
            }
            else
            {
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Continues to the scan only when registering the observer reported true; a false result
        /// or an exception fails the attempt.
        /// </summary>
        private void Node_AddObjectCallbackObserver(IAsyncResult result)
        {
            bool retval = false;
            try
            {
                retval = m_Node.EndAddObjectCallbackObserver(result);
                if (!retval)
                {
                    SetException(new QuaneVelExceptionInternalError(
                        "AddObjectCallbackObserver failed"));
                }
            }
            catch (Exception exception)
            {
                SetException(exception);
            }
            if (retval)
            {
                ManufacturerIdentDevice();
            }
            else
            {
                m_ErrorOccured = true;
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Callback for BeginHardwareScan. Any semantic ids found are added to the list, and the
        /// object pointer is released whether EndHardwareScan succeeded or threw.
        /// </summary>
        private void HardwareInformation_HardwareScanCallback(IAsyncResult result)
        {
            bool retval = false;
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
                // This is the counterpart of the claim in CancelAction. If cancel already took
                // m_Result, this callback skips EndHardwareScan and leaves the disconnect to it.
                if ((!cancel) && (m_Result != null))
                {
                    m_Result = null;
                    retval = true;
                }
            }
            if ((!cancel) && retval)
            {
                retval = false;
                try
                {
                    DeviceScanInfo devInfo =
                        ((IDtm)m_FdtObject).HardwareInformation.EndHardwareScan(result);
                    retval = true;
                    if (devInfo != null)
                    {
                        m_IdentNode.SemanticIdList.FillByScanIdentification(
                            devInfo);
                    }
                }
                catch (Exception exception)
                {
                    SetException(exception);
                }
                if (!retval)
                {
                    m_ErrorOccured = true;
                }
                m_Node.BeginReleaseObjectPointer(
                            clsGuid.GetGuid(false), null, null);
                m_FdtObject = null;
            }
            // After a cancel, CancelAction has already started the disconnect; every other path
            // disconnects here, so the temporary device is always cleaned up.
            if (!cancel)
            {
                DisconnectDevice();
            }
        }

        /// <summary>
        /// Receives the XML answer to ScanHardwareRequest. Only the answer whose invoke id matches
        /// m_RefId is converted, and the id is cleared under the lock so a second answer or a
        /// concurrent cancel cannot use it again. Answers for other ids are ignored.
        /// </summary>
        void IDtmScanEvents.OnScanHardwareResponse(string invokeId, string response)
        {
            PWDebug.ShowData(0,
                "IDtmScanEvents->OnScanHardwareResponse: " + invokeId +
                " <" + response + ">");
            bool cancel = false;
            lock (m_LockObject)
            {
                cancel = m_Cancel;
            }
            if (!cancel)
            {
                bool conversion = false;
                lock (m_LockObject)
                {
                    if (invokeId.ToUpper() == m_RefId)
                    {
                        conversion = true;
                        m_RefId = "";
                    }
                }
                if (conversion)
                {
                    m_Node.BeginRemoveObjectCallbackObserver(
                        clsGuid.GetGuid(false), this, null, null);
                    ConvertScanResponse(response);
                }
            }
            else
            {
                DisconnectDevice();
            }
        }


        /// <summary>
        /// Scan responses other than the hardware identification answer are ignored.
        /// </summary>
        void IDtmScanEvents.OnScanResponse(string invokeId, string response)
        {
        }

        #endregion FDT Implementation
    }
}
