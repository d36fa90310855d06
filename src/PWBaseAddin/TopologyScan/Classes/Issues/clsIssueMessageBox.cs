using System;
using System.Collections.Generic;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;
using PWID.Enumerations;
using PWID.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>Show message using IAddinGUIInterface.MessageBox</summary>
    public class clsIssueMessageBox:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueMessageBox(clsTopologyNode node, clsMsgBoxData msgboxdata):
            base(enumIssueType.MessageBox, node.Addin, node)
        {
            // add info about result to output (except for scan, add to ProjectTree)
            m_MsgBoxData = msgboxdata;

            // Only in Verify and Lifelist modes is the message logged at creation; in other modes
            // it reaches the log through AddMessage once answered.
            if (node.ScanEngine.ScanMode == enumScanMode.Verify || node.ScanEngine.ScanMode == enumScanMode.Lifelist)
            {
                node.ErrorLogList.Add(new clsErrorLogEntry(enumErrorLogClass.UserMessage, msgboxdata.Message));
            }
        }

        #endregion

        #region properties

        /// <summary>Message box data</summary>
        public clsMsgBoxData MsgBoxData
        {
            get
            {
                return (m_MsgBoxData);
            }
        }

        /// <summary>Apply answer to same device type</summary>
        public bool ApplySameDeviceType
        {
            get
            {
                return (m_ApplySameDeviceType);
            }
            set
            {
                m_ApplySameDeviceType = value;
            }
        }
        #endregion

        #region properties overrid

        /// <summary>Reason text why issue was raised</summary>
        public override String Reason
        {
            get
            {
                return (clsHelper.GetString(Addin, enumLanguageId.IssueTypeReasonMessageBox));
            }
        }


        /// <summary>state change</summary>
        protected override void OnStateChange()
        {
            // The base notifies the node before this issue removes itself from it.
            base.OnStateChange();

            // send result to dtm again
            if (State == enumIssueState.Changed)
            {
                if (Node != null)
                {
                    // write user message into log
                    Node.AddMessage(m_MsgBoxData);

                    // remove message box from list (no need to reexecute, because we just
                    // received the answer)
                    Node.RemoveIssue(this);

                    // same device type
                    if (m_ApplySameDeviceType)
                    {
                        // get catalogue name of node
                        IQuaneVelDescriptor desc = null;
                        // A device node uses its own catalogue entry; otherwise the parent's entry
                        // is used, so channel nodes compare by their device.
                        if (Node.ProjectNode != null && Node.ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                        {
                            desc = Node.ProjectNode.CatalogueObject;
                        }
                        else if (Node.Parent != null && Node.Parent.ProjectNode != null)
                        {
                            desc = Node.Parent.ProjectNode.CatalogueObject;
                        }

                        if (desc != null)
                        {
                            String catalogueid = desc.Id;

                            // update message box data in other message boxes in scan
                            foreach (clsTopologyNode node in Node.ScanEngine.NodeList)
                            {
                                // Skips the answering node, which already received the message
                                // above.
                                if (node != Node)
                                {
                                    desc = null;
                                    if (node.ProjectNode != null && node.ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                                    {
                                        desc = node.ProjectNode.CatalogueObject;
                                    }
                                    else if (node.Parent != null && node.Parent.ProjectNode != null)
                                    {
                                        desc = node.Parent.ProjectNode.CatalogueObject;
                                    }

                                    if (desc != null && desc.Id == catalogueid)
                                    {
                                        node.AddMessage(m_MsgBoxData);

                                        // replace issue; a copy of the list is walked, because
                                        // closing a box removes it from node.IssueList
                                        foreach (clsIssueBase i in new List<clsIssueBase>(node.IssueList))
                                        {
                                            clsIssueMessageBox box = i as clsIssueMessageBox;

                                            if (box != null)
                                            {
                                                // Only boxes whose message data compares equal
                                                // receive the copied answer; other message boxes on
                                                // the same device type stay open.
                                                if (m_MsgBoxData.Compare(box.MsgBoxData) == true)
                                                {
                                                    box.MsgBoxData.MessageReturn = m_MsgBoxData.MessageReturn;

                                                    if (box.State != enumIssueState.Changed)
                                                    {
                                                        box.ApplySameDeviceType = false; // don't ask again!
                                                        // Setting State recurses into OnStateChange, which
                                                        // removes that box from node.IssueList.
                                                        box.State = enumIssueState.Changed;
                                                    }

                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Variables

        /// <summary>Message box data</summary>
        clsMsgBoxData m_MsgBoxData = null;

        /// <summary>Apply same device type in scan automatically</summary>
        bool m_ApplySameDeviceType;

        #endregion
    }
}
