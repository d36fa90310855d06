/*
 * Runs a device scan over each protocol in m_ProtocolCol, one at a time, on a communication
 * channel taken from IChannels. Each protocol starts an asynchronous scan request identified by
 * frame. Progress and completion callbacks report back, and results are merged into m_ScanList,
 * joining entries for the same device. StartNextScan moves to the next protocol on the GUI thread.
 * After the last protocol, the scan identification is interpreted and the base state machine is
 * switched to HardwareIdent. m_ResultScan holds the pending request under lock(this), so
 * CancelAction cancels it at most once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PWID;
using PWID.Interfaces;
using PWID.Exceptions;
using PWUtil5;
using Fdt;
using Fdt.Dtm.Channels;
using Fdt.Communication;
using Fdt.Dtm;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.TopologyScan.Interfaces;
using PWBaseAddin.TopologyScan.Classes.Issues;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    public class clsActionScanFDT20 : clsActionScanBase
    {
        /// <summary>
        /// Pending scan request. It is read and cleared under lock(this), so CancelAction and a
        /// starting request see one consistent value.
        /// </summary>
        private IAsyncResult m_ResultScan;

        /// <summary>
        /// Source of the named communication channels that scans run on.
        /// </summary>
        private IChannels m_Channels;

        public clsActionScanFDT20(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode scanprojnode, IChannels channels)
            : base(addin, node, scanprojnode)
        {
            m_Channels = channels;
        }

        protected override bool Dispose(bool disposing)
        {
            // The object pointer is released only when disposing with both a scan project node and
            // channels present.
            if ((disposing) && (m_ScanProjectNode != null) && (m_Channels != null))
            {
                m_ScanProjectNode.BeginReleaseObjectPointer(clsGuid.GetGuid(false), null, null);
            }
            m_Channels = null;
            return base.Dispose(disposing);
        }

        /// <summary>
        /// Advances to the next protocol, or after the last one hands the collected results on to
        /// hardware identification.
        /// </summary>
        private void StartNextScan()
        {
            clsPWBaseAddin addin = m_Addin;
            if (addin == null)
            {
                return;
            }
            // When called off the GUI thread, the method reposts itself there and returns, so the
            // index only ever advances on the GUI thread.
            if (addin.UIKernel.GUIThreadInvoker.InvokeRequired)
            {
                addin.UIKernel.GUIThreadInvoker.BeginInvoke((Action)StartNextScan);
            }
            else
            {
                // For example, with 3 protocols the index goes 0 to 1 and the second scan starts;
                // going from 2 to 3 leaves the loop.
                m_CurrentProtocolIndex++;
                if (m_CurrentProtocolIndex < m_ProtocolCol.Count)
                {
                    StateMachine_Scan();
                    return;
                }
                InterpretScanIdentification();
                SetScanState(enumScanState.HardwareIdent);
                StateMachine();
            }
        }

        public override bool CancelAction()
        {
            IAsyncResult asyncResult = null;
            lock (this)
            {
                // The result is taken and cleared under the lock, so a second cancel or a late
                // start cannot cancel the same request twice.
                asyncResult = m_ResultScan;
                m_ResultScan = null;
            }
            if (asyncResult != null)
            {
                // The channel was passed as async state when the request began and is recovered
                // here. A failed cancel is only logged, and base cancellation still runs.
                ICommunicationChannel communicationChannel = asyncResult.AsyncState as ICommunicationChannel;
                if (communicationChannel != null)
                {
                    try
                    {
                        communicationChannel.Scanning.CancelScanRequest(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        PWDebug.ShowData(1, "Scanning.CancelScanRequest failed: " + ex.Message);
                    }
                }
            }
            return base.CancelAction();
        }

        protected override void StateMachine_Scan()
        {
            bool issueadded = false;
            string errortext = "";
            ICommunicationChannel channel = null;
            bool started = false;
            foreach (KeyValuePair<string, ICommunicationChannel> entry in m_Channels.CommunicationChannels)
            {
                // With an empty m_ChannelName the first channel is used; otherwise only the
                // channel whose key equals the name is used.
                if (m_ChannelName != "" && m_ChannelName != entry.Key)
                {
                    continue;
                }
                started = true;
                channel = entry.Value;
                break;
            }
            if (!started)
            {
                errortext = "Channel <" + m_ChannelName + "> not found in IChannels.CommunicationChannel.";
            }
            if (started)
            {
                lock (this)
                {
                    // The protocol Id must parse as a Guid. The channel is passed as async state
                    // so the callbacks and CancelAction can find it again, and a null result means
                    // the request did not start.
                    m_ResultScan = channel.Scanning.BeginScanRequest(new ScanRequest(new Guid(m_ProtocolCol[m_CurrentProtocolIndex].Id), ScanMode.IdentifyByFrame), Scanning_ScanRequestProgressCallback, Scanning_ScanRequestCallback, channel);
                    started = m_ResultScan != null;
                }
                if (!started)
                {
                    // A refused start adds a configuration issue, and issueadded then suppresses
                    // the generic not-supported issue below.
                    m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode, clsHelper.GetString(m_Addin, enumLanguageId.ScanStartFailed)));
                    issueadded = true;
                }
            }
            if (!started)
            {
                // A not-supported issue and log entry are added only when the action has not
                // already failed and no start issue was added.
                if (base.State != enumActionState.Failed && !issueadded)
                {
                    m_TopologyNode.AddIssue(new clsIssueScanNotSupported(m_TopologyNode));
                    if (errortext == "")
                    {
                        errortext = clsHelper.GetString(m_Addin, enumLanguageId.ScanStartNotSupportedDeviceType);
                    }
                    m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, errortext);
                }
                // The loop continues while more protocols remain or an earlier protocol started.
                // Only a start failure on the last protocol with no earlier start fails the
                // action; for example, with 2 protocols, failing on both ends Failed.
                if ((m_CurrentProtocolIndex < m_ProtocolCol.Count - 1) || m_ScanSuccess)
                {
                    StartNextScan();
                }
                else if (base.State != enumActionState.Failed)
                {
                    SetState(enumActionState.Failed);
                }
            }
            else
            {
                // Records that at least one request started, which later lets a start failure
                // still finish the protocol loop.
                m_ScanSuccess = true;
            }
        }

        private void Scanning_ScanRequestProgressCallback(ProgressInfo progressInfo, object asyncState)
        {
            clsTopologyNode topologyNode = m_TopologyNode;
            if (topologyNode != null)
            {
                // Overall percent is (index * 100 + percent) / count. For example, with 4
                // protocols, index 1 at 50% gives (100 + 50) / 4 = 37.5, cast to 37.
                OnScanProgress(this, m_TopologyNode, (int)((float)(m_CurrentProtocolIndex * 100 + progressInfo.PercentComplete) / (float)m_ProtocolCol.Count), m_ProgressText);
                topologyNode.TriggerScanActive();
            }
        }

        private void Scanning_ScanRequestCallback(IAsyncResult result)
        {
            ICommunicationChannel communicationChannel = result.AsyncState as ICommunicationChannel;
            StateDone();
            m_TopologyNode?.TriggerScanActive();
            if (communicationChannel == null)
            {
                // Without the channel as async state the result cannot be ended, so the scan fails
                // with an invalid-response issue.
                m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid));
                m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode, clsHelper.GetString(m_Addin, enumLanguageId.ScanResponseInvalid)));
                SetState(enumActionState.Failed);
                return;
            }
            try
            {
                // A null device list skips merging and does not set m_ScanResponseSuccess, but the
                // next protocol still starts.
                FdtList<DeviceScanInfo> devices = communicationChannel.Scanning.EndScanRequest(result);
                if (devices != null)
                {
                    m_ScanResponseSuccess = true;
                    foreach (DeviceScanInfo device in devices)
                    {
                        clsSemanticIdList idlist = new clsSemanticIdList(m_ProtocolCol[m_CurrentProtocolIndex]);
                        clsSemanticId address = idlist.GetItem(enumSemanticId.IdAddress);
                        bool isnew = true;
                        idlist.SetData(enumSemanticId.Protocol, m_ProtocolCol[m_CurrentProtocolIndex].Name);
                        idlist.FillByScanIdentification(device);
                        // A device matches an existing entry when both lack an address item or
                        // both address values are equal, and IsEqualDevice agrees. The existing
                        // entry then gains the current protocol instead of a duplicate being
                        // added.
                        foreach (clsSemanticIdList scanList in m_ScanList)
                        {
                            clsSemanticId scanaddress = scanList.GetItem(enumSemanticId.IdAddress);
                            bool sameaddress = false;
                            if (scanaddress == null && address == null)
                            {
                                sameaddress = true;
                            }
                            else if (scanaddress != null && address != null)
                            {
                                sameaddress = address.Value == scanaddress.Value;
                            }
                            if (sameaddress && scanList.IsEqualDevice(idlist, false))
                            {
                                scanList.SetData(enumSemanticId.Protocol, m_ProtocolCol[m_CurrentProtocolIndex].Name);
                                scanList.AddProtocol(m_ProtocolCol[m_CurrentProtocolIndex]);
                                isnew = false;
                                break;
                            }
                        }
                        if (isnew)
                        {
                            m_ScanList.Add(idlist);
                        }
                    }
                }
                // Continues with the next protocol only after this one's devices are merged.
                StartNextScan();
            }
            catch (Exception ex)
            {
                // Any exception while ending or merging fails the action, and no later protocol is
                // scanned.
                m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, "ScanRequest Exception: " + ex.Message);
                m_TopologyNode.AddIssue(new clsIssueDTMConfiguration(m_TopologyNode, "ScanRequest Exception: " + ex.Message));
                SetState(enumActionState.Failed);
            }
        }
    }
}
