/*
 * Runs one scan of a topology node as a chain of asynchronous child actions. The states run in
 * order: connect, protocol scan, optional hardware identification, then adding devices. Each state
 * starts a child action, and that action's StateChanged handler moves to the next state and calls
 * StateMachine again, so no state blocks. InterpretScanIdentification sits between the scan and
 * the later states. It matches each scanned identification list against the device catalogue. From
 * the results it verifies existing child nodes, queues entries in m_IdentList for hardware
 * identification, or fills m_DeviceList with devices to add. Progress is a running percentage
 * raised through ScanProgress, but only while someone is subscribed.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PWID.Interfaces;
using PWID.Classes;
using PWBaseAddin.BaseClasses;
using PWUtil5;
using PWID.Enumerations;

namespace PWBaseAddin.TopologyScan.Classes.Actions
{
    /// <summary>
    /// Abstract base for scan actions. Subclasses provide the scan step, and this class provides
    /// connection, catalogue matching, hardware identification and device creation around it.
    /// </summary>
    public abstract class clsActionScanBase : clsBaseAction
    {
        /// <summary>
        /// Source of the system information passed to the XSL transformation lookups; cleared on
        /// Dispose.
        /// </summary>
        protected IQuaneVelSystemInformation m_QuaneVel;
        protected clsPWBaseAddin m_Addin;
        protected clsTopologyNode m_TopologyNode;
        protected IQuaneVelProjectNode m_ScanProjectNode;
        /// <summary>
        /// Running progress percentage. SetScanState adds 15 per state, StateDone adds 10,
        /// SkipState adds CSCANINCR and Done sets it to 100. It changes only while ScanProgress has
        /// subscribers.
        /// </summary>
        protected int m_Progress;
        /// <summary>
        /// Current step of the scan; StateMachine dispatches on it. It is set only through
        /// SetScanState.
        /// </summary>
        private enumScanState m_State;
        protected bool m_ScanSuccess;
        protected bool m_ScanResponseSuccess;
        /// <summary>
        /// Identification lists produced by the scan step, one per scanned device.
        /// InterpretScanIdentification reads them, and DoStartAction replaces the list for each
        /// run.
        /// </summary>
        protected List<clsSemanticIdList> m_ScanList;
        /// <summary>
        /// Devices to create in the AddDevices state. It stays null while nothing is to be added,
        /// and StateMachine_AddDevices uses that null to finish without a child action.
        /// </summary>
        protected List<clsDeviceAssignment> m_DeviceList;
        private clsActionAddDeviceList m_AddDeviceListAction;
        /// <summary>
        /// Queue of scanned devices waiting for hardware identification. Entry 0 is the one in
        /// progress, and the list is set back to null when it empties so the HardwareIdent state
        /// can move on.
        /// </summary>
        protected List<clsHardwareIdentNode> m_IdentList;
        protected clsActionManufacturerIdent m_ManufacturerIdentAction;
        /// <summary>
        /// Protocols used to query the catalogue. The constructor replaces the supported list with
        /// the filtered list it builds from the scan protocols.
        /// </summary>
        protected ReadOnlyCollection<QuaneVelProtocol> m_ProtocolCol;
        protected int m_CurrentProtocolIndex;
        /// <summary>
        /// Controls generic or profile DTMs. DoNotShow keeps only Ident and Specific matches, and
        /// ShowAndUse allows a best generic or profile match to be added when no 100% match exists.
        /// </summary>
        protected Interfaces.enumUseGenericDtm m_UseGenericDTM = Interfaces.enumUseGenericDtm.Show;
        /// <summary>
        /// When true, a single 100% catalogue match is turned into a device assignment. When false,
        /// only configured assignments or hardware identification can produce one.
        /// </summary>
        protected bool m_Add100PercentMatch = true;
        protected bool m_DoHardwareIdent = true;
        /// <summary>
        /// Progress step for a skipped connect state. 25 equals the 15 for entering Connect plus
        /// the 10 for finishing it, so both start paths reach the same value.
        /// </summary>
        private int CSCANINCR = 25;
        protected string m_ProgressText = "";
        protected string m_ChannelName = "";

        /// <summary>
        /// Raised with this action, the scanned topology node, the current percentage and a
        /// localized state text.
        /// </summary>
        public event DelegateScanProgress ScanProgress;
        protected enum enumConfiguredState
        {
            ConfiguredAndAvailable,
            ConfiguredAndNotAvailable,
            NotConfiguredAndAvailable
        }

        protected enum enumScanState
        {
            Connect,
            Scan,
            HardwareIdent,
            AddDevices,
            Done
        };

        /// <summary>
        /// Stores the node context, reads scan options from the addin when it implements
        /// IAddinTopologyExtension, and builds the protocol list. Scan protocols come from the
        /// parent's catalogue object for a channel node, or from this node's own catalogue object
        /// otherwise. If no scan protocols are given, all supported protocols are used. An empty
        /// scan list keeps only the first supported protocol. Otherwise the result is the supported
        /// protocols that are also scan protocols, in scan-list order, or all supported protocols
        /// if none overlap. Example: supported [A,B,C] and scan [C,X] give [C].
        /// </summary>
        public clsActionScanBase(clsPWBaseAddin addin, clsTopologyNode node, IQuaneVelProjectNode scanprojnode): base(addin)
        {
            Interfaces.IAddinTopologyExtension addincfg = addin as Interfaces.IAddinTopologyExtension;
            m_TopologyNode = node;
            m_QuaneVel = addin.UIKernel.SystemInformation;
            m_Addin = node.Addin;
            m_ScanProjectNode = scanprojnode;
            m_ScanList = new List<clsSemanticIdList>();

            if (addincfg != null)
            {
                m_UseGenericDTM = addincfg.UseGenericDTM;
                m_Add100PercentMatch = addincfg.Add100PercentMatch;
                m_DoHardwareIdent = addincfg.DoHardwareIdent;
            }

            IQuaneVelProjectNode parent = m_TopologyNode.ProjectNode;
            IQuaneVelCatalogueNode catnode = parent.CatalogueObject;
            ReadOnlyCollection<QuaneVelProtocol> scanprorcols = null;
                        
            // A channel node takes its caption as the channel name. For other nodes the name comes
            // from the first child of the scan project node, if it has one.
            if (m_TopologyNode.NodeType == enumTopologyNodeType.ProjectChannel) // channel scan, get configured supported protocols
            {
                m_ProtocolCol = catnode.SupportedProtocols;
                m_ChannelName = parent.Caption;

                if ((parent.Parents != null) && (parent.Parents.Count > 0))
                {
                    scanprorcols = ((IQuaneVelCatalogueNodeInfo)parent.Parents[0].CatalogueObject).SupportedScanProtocols;
                }
            }
            else
            {               
                m_ProtocolCol = catnode.SupportedProtocols;
                scanprorcols = ((IQuaneVelCatalogueNodeInfo)catnode).SupportedScanProtocols;

                if (m_ScanProjectNode.Children.Count > 0)
                {
                    m_ChannelName = m_ScanProjectNode.Children[0].Caption;
                }
            }

            List<QuaneVelProtocol> protlist = new List<QuaneVelProtocol>();

            if (scanprorcols != null)
            {
                if (scanprorcols.Count == 0)
                {
                    if (m_ProtocolCol.Count > 0)
                    {
                        protlist.Add(m_ProtocolCol[0]);
                    }
                }
                else
                {
                    foreach (QuaneVelProtocol prot in scanprorcols)
                    {
                        foreach (QuaneVelProtocol prot2 in m_ProtocolCol)
                        {
                            // The first equal supported protocol is taken for each scan protocol,
                            // so a protocol listed twice in the scan list is added twice.
                            if (prot.Equals(prot2))
                            {
                                protlist.Add(prot2);
                                break;
                            }
                        }
                    }

                    if (protlist.Count == 0)
                    {
                        protlist.AddRange(m_ProtocolCol);
                    }
                }
            }
            else
            {
                protlist.AddRange(m_ProtocolCol);
            }

            // From here on, m_ProtocolCol holds the filtered list, not the raw supported list.
            m_ProtocolCol = protlist.AsReadOnly();
        }

        /// <summary>
        /// Unregisters this action as a callback observer of the scan project node, then drops its
        /// references to nodes and the addin. The StateChanged handlers check IsDisposed before
        /// touching these references.
        /// </summary>
        protected override bool Dispose(bool disposing)
        {
            if (disposing && (m_ScanProjectNode != null))
            {
                m_ScanProjectNode.BeginRemoveObjectCallbackObserver(clsGuid.GetGuid(false), this, null, null);
            }

            m_TopologyNode = null; // !!! important
            m_ScanProjectNode = null; // !!! important
            m_QuaneVel = null;
            m_Addin = null;

            return base.Dispose(disposing);
        }

        /// <summary>
        /// Applies only in Verify mode. Any child from GetChildren(false) that the scan never
        /// visited is marked NotVerified, which sets apart devices that were expected but not found
        /// from those that were confirmed.
        /// </summary>
        private void FinishScanTopologyNode() // IDENTITY CHECK
        {
            // !!! Only if ScanMode == Verify --> set all NotScanned to NotVerified
            if (m_TopologyNode.ScanEngine.ScanMode == enumScanMode.Verify)
            {
                List<clsTopologyNode> childnodelist = m_TopologyNode.GetChildren(false);

                foreach (clsTopologyNode childnode in childnodelist)
                {
                    if (childnode.ScanState == enumTopologyNodeScanState.NotScanned)
                    {
                        childnode.SetScanState(enumTopologyNodeScanState.NotVerified);
                    }
                }
            }
        }

        /// <summary>
        /// Resets the per-run scan results and progress, then enters the first state. Only
        /// non-channel nodes can skip Connect, and only when the topology node reports
        /// InitialConnected. SkipState then adds 25, so both paths reach 40 once Scan is entered.
        /// </summary>
        protected override void DoStartAction()
        {
            bool initialconnected = false; // !!! Already connected for topology node with fdt 1.2 gateway support (m_TopologyNode.InitialConnected)

            m_ScanList = new List<clsSemanticIdList>();
            m_CurrentProtocolIndex = 0;
            m_Progress = 0;
            m_ScanSuccess = false;
            m_ScanResponseSuccess = false;

            if (m_TopologyNode.NodeType != enumTopologyNodeType.ProjectChannel)
            {
                initialconnected = m_TopologyNode.InitialConnected;
            }

            if (initialconnected)
            {
                SkipState(); // !!! skip connect state
                SetScanState(enumScanState.Scan);
            }
            else
            {
                SetScanState(enumScanState.Connect);
            }

            // Starts the first child action. Later states are entered from the child actions'
            // StateChanged handlers, not from here.
            StateMachine();
        }
        
        /// <summary>
        /// Cancels whichever child action (device list or manufacturer ident) is running,
        /// unregisters the observer and marks this action CANCELLED. It always returns true.
        /// </summary>
        public override bool CancelAction()
        {
            if (m_AddDeviceListAction != null)
            {
                m_AddDeviceListAction.CancelAction();
            }

            if (m_ManufacturerIdentAction != null)
            {
                m_ManufacturerIdentAction.CancelAction();
            }

            if (m_ScanProjectNode != null)
            {
                m_ScanProjectNode.BeginRemoveObjectCallbackObserver(clsGuid.GetGuid(false), this, null, null);
            }

            SetState(enumActionState.CANCELLED);

            return true;
        }

        /// <summary>
        /// Dispatches on m_State to the handler of the current step. Done has no case, so calling
        /// this after the scan has ended does nothing.
        /// </summary>
        protected void StateMachine()
        {
            switch (m_State)
            {
                case enumScanState.Connect:
                    StateMachine_Connect();
                    break;
                case enumScanState.Scan:
                    StateMachine_Scan();
                     break;
                case enumScanState.HardwareIdent:
                    StateMachine_HardwareIdent();
                    break;
                case enumScanState.AddDevices:
                    StateMachine_AddDevices();
                    break;
            }
        }

        /// <summary>
        /// A channel node is connected through its parent topology node's project node, and any
        /// other node through its own. The connect action runs without waiting, and
        /// Connect_StateChanged continues the scan.
        /// </summary>
        protected void StateMachine_Connect()
        {
            IQuaneVelProjectNode n = null;

            if (m_TopologyNode.NodeType == enumTopologyNodeType.ProjectChannel)
            {
                n = m_TopologyNode.Parent.ProjectNode;
            }
            else
            {
                n = m_TopologyNode.ProjectNode;
            }

            clsBaseAction action = new ActionClasses.clsActionConnectNode(Addin, n, false);
            action.StateChanged += Connect_StateChanged;
            action.StartAction();
        }

        /// <summary>
        /// The protocol scan step, supplied by each subclass. The later states read m_IdentList and
        /// m_DeviceList, which InterpretScanIdentification fills from m_ScanList.
        /// </summary>
        protected abstract void StateMachine_Scan();

        /// <summary>
        /// Starts identification for the first queued node only. ManufacturerIdent_StateChanged
        /// removes that entry and calls StateMachine again while still in HardwareIdent, so the
        /// queue is worked through one entry per round trip. When the queue is null, this moves on
        /// to AddDevices.
        /// </summary>
        private void StateMachine_HardwareIdent()
        {
            if (m_IdentList == null) // nothing to ident --> AddDevices
            {
                StateDone();

                SetScanState(enumScanState.AddDevices);
                StateMachine();
            }
            else
            {
                clsHardwareIdentNode identnode = m_IdentList[0];
                                
                // The XSL file is looked up with the FDT 1.2.1 helper for the protocol stored with
                // the ident node.
                m_ManufacturerIdentAction = new clsActionManufacturerIdent(Addin, identnode, clsActionScanFDT121.GetFDT121XslTransformationFile(identnode.ProtocolId, m_QuaneVel), identnode.ProtocolId);
                m_ManufacturerIdentAction.StateChanged += ManufacturerIdent_StateChanged;
                m_ManufacturerIdentAction.StartAction();
            }
        }

        /// <summary>
        /// With no devices to add, the scan ends here: Verify-mode cleanup runs, then FINISHED.
        /// Otherwise the device list action is started, and AddDeviceList_StateChanged ends the
        /// scan when it completes. Each added device is reported through
        /// AddDeviceListAction_OnDeviceAdded.
        /// </summary>
        protected void StateMachine_AddDevices()
        {
            if (m_DeviceList == null)
            {
                if (!IsDisposed)
                {
                    FinishScanTopologyNode();

                    StateDone();
                    SetState(enumActionState.FINISHED);
                }
            }
            else
            {
                m_AddDeviceListAction = new clsActionAddDeviceList(Addin, m_TopologyNode, m_DeviceList);
                m_AddDeviceListAction.StateChanged += AddDeviceList_StateChanged;
                m_AddDeviceListAction.OnDeviceAdded += AddDeviceListAction_OnDeviceAdded;
                m_AddDeviceListAction.StartAction();
            }
        }

        /// <summary>
        /// Stores the new state. When there are subscribers, it also loads the localized text for
        /// that state, adds 15 to progress (Done sets 100) and raises ScanProgress. Example:
        /// Connect gives 15, StateDone after connecting gives 25, and Scan gives 40.
        /// </summary>
        protected void SetScanState(enumScanState state)
        {
            m_State = state;

            if (this.ScanProgress != null)
            {
                switch (state)
                {
                    case enumScanState.Connect:
                        m_ProgressText = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanConnect);
                        m_Progress += 15;
                        break;
                    case enumScanState.Scan:
                        m_ProgressText = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanScan);
                        m_Progress += 15;
                        break;
                    case enumScanState.HardwareIdent:
                        m_ProgressText = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanHardwareIdent);
                        m_Progress += 15;
                        break;
                    case enumScanState.AddDevices:
                        m_ProgressText = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanAddDevices);
                        m_Progress += 15;
                        break;
                    case enumScanState.Done:
                        m_ProgressText = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanDone);
                        m_Progress = 100;
                        break;
                }

                this.ScanProgress(this, m_TopologyNode, m_Progress, m_ProgressText);
            }
        }

        /// <summary>
        /// Marks the end of the current state by adding 10 to progress and raising ScanProgress
        /// with the unchanged state text.
        /// </summary>
        protected void StateDone()
        {
            if (this.ScanProgress != null)
            {
                m_Progress += 10;
                this.ScanProgress(this, m_TopologyNode, m_Progress, m_ProgressText);
            }
        }

        /// <summary>
        /// Adds the combined 25 of a skipped state so later percentages line up with the
        /// non-skipped path.
        /// </summary>
        protected void SkipState()
        {
            if (this.ScanProgress != null)
            {
                m_Progress += CSCANINCR;
                this.ScanProgress(this, m_TopologyNode, m_Progress, m_ProgressText);
            }
        }

        /// <summary>
        /// Turns each scanned identification list into one outcome: verify an existing child,
        /// report an issue on a child, queue hardware identification, add a new device, or add a
        /// match-issue node. Each list is matched against a fresh SearchCatalogueEntries result. A
        /// catalogue entry counts only if one of its required protocols is among the scanned
        /// device's protocols, and it is scored against the scanned ids.
        /// </summary>
        protected void InterpretScanIdentification()
        {
            clsTopologyNode parentnode = m_TopologyNode;

            if (parentnode != null)
            {
                List<clsDeviceAssignment> deviceassignlist = null;
                // Preconfigured device assignments, when the addin provides them, take priority
                // over catalogue matching later in the loop.
                Interfaces.IAddinTopologyExtension addincfg = m_Addin as Interfaces.IAddinTopologyExtension;
                enumScanMode scanmode = parentnode.ScanEngine.ScanMode;

                if ((addincfg != null) && (addincfg.DeviceAssignmentList != null))
                {
                    deviceassignlist = addincfg.DeviceAssignmentList.List;
                }

                foreach (clsSemanticIdList idlist in m_ScanList)
                {
                    #region loop ident list, search for matches in catalogue

                    List<clsCatalogueMatch> identlist = new List<clsCatalogueMatch>();
                    bool isapproved = false;
                    clsDeviceAssignment devassign = null;
                    List<clsCatalogueMatch> fullmatchlist = new List<clsCatalogueMatch>();
                    List<clsCatalogueMatch> hundretpercentList = new List<clsCatalogueMatch>();

                    // SearchCatalogueEntries queries the catalogue again for every scanned device,
                    // and each returned match is cloned before scoring, so scores for one device
                    // do not carry over to the next.
                    foreach (clsCatalogueMatch catmatch in SearchCatalogueEntries())
                    {
                        isapproved = false;
                        foreach (QuaneVelProtocol reqprot in catmatch.CatalogueNode.RequiredProtocols)
                        {
                            foreach (QuaneVelProtocol scanprot in idlist.ProtocolList)
                            {
                                if (reqprot.Id == scanprot.Id)
                                {
                                    isapproved = true;
                                    break;
                                }
                            }

                            if (isapproved)
                            {
                                break;
                            }
                        }

                        if (isapproved)
                        {
                            clsCatalogueMatch clonedmatch = new clsCatalogueMatch(catmatch);

                            clonedmatch.CalculateMatchValue(idlist);

                            // With DoNotShow, only Ident and Specific support levels remain
                            // candidates. Any other setting keeps every protocol-approved match.
                            if (m_UseGenericDTM != Interfaces.enumUseGenericDtm.DoNotShow)
                            {
                                isapproved = true;
                            }
                            else // show ident and specific only
                            {
                                isapproved = (clonedmatch.SupportLevel == (enumSupportLevel.Ident)) || (clonedmatch.SupportLevel == (enumSupportLevel.Specific));
                            }

                            #region if devid.xml contains MORE THAN ONE devName for the same catalogNode take the devid.xml devname with the HIGHEST matchingvalue

                            // Keeps one match per catalogue node, the one with the highest score,
                            // and an equal score keeps the one already kept. Example: entries for
                            // node N scoring 80 then 100 leave only the 100 in fullmatchlist. The
                            // removal from hundretpercentList happens only when the new match is
                            // at least 100 and Add100PercentMatch is set.
                            if (isapproved)
                            {
                                foreach (clsCatalogueMatch matchlist in fullmatchlist)
                                {
                                    if (matchlist.CatalogueNode == clonedmatch.CatalogueNode)
                                    {
                                        if (matchlist.MatchValue >= clonedmatch.MatchValue)
                                        {
                                            isapproved = false;
                                            break;
                                        }
                                        else
                                        {
                                            // Removing from fullmatchlist while enumerating it is
                                            // followed straight away by break, so the enumeration
                                            // does not continue.
                                            fullmatchlist.Remove(matchlist);

                                            if ((clonedmatch.MatchValue >= 100) && (m_Add100PercentMatch == true))
                                            {
                                                hundretpercentList.Remove(matchlist);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                            #endregion

                            #region build match list, check for approved devname with 100%

                            if (isapproved)
                            {
                                fullmatchlist.Add(clonedmatch);

                                // 100% matches at Ident support level are collected for hardware
                                // identification, which later narrows down which of them is the
                                // device.
                                if ((clonedmatch.MatchValue >= 100) && (clonedmatch.SupportLevel == (enumSupportLevel.Ident)) && (m_DoHardwareIdent))
                                {
                                    identlist.Add(clonedmatch);
                                }

                                // A device assignment is made only while there is exactly one 100%
                                // non-communication match. The first one creates devassign, and a
                                // second one sets it to null because the choice is ambiguous. With
                                // three such matches devassign also stays null, since the list is
                                // no longer empty.
                                if ((clonedmatch.MatchValue >= 100) && ((clonedmatch.CatalogueNode).ObjectTyp != QuaneVelEnumObjectTyp.CT_Communication) && (m_Add100PercentMatch == true))
                                {
                                    if (hundretpercentList.Count == 0)
                                    {
                                        devassign = new clsDeviceAssignment(clonedmatch, idlist, fullmatchlist);
                                    }
                                    else
                                    {
                                        devassign = null;
                                    }

                                    hundretpercentList.Add(clonedmatch);
                                }
                            }
                            #endregion
                        }
                    }

                    // The first configured assignment whose scanned id list equals this one and
                    // that has a catalogue node replaces any assignment from the catalogue
                    // matching.
                    if (deviceassignlist != null) // already configured devices have higher priority
                    {
                        foreach (clsDeviceAssignment devlist in deviceassignlist)
                        {
                            if (devlist.ScanSemanticIdList.IsEqualDevice(idlist, true))
                            {
                                if (devlist.CatalogueMatch.CatalogueNode != null)
                                {
                                    devassign = new clsDeviceAssignment(devlist.CatalogueMatch, idlist, fullmatchlist);
                                    break;
                                }
                            }
                        }
                    }

                    if (devassign == null)
                    {
                        // Without an assignment, hardware identification is queued if there are
                        // Ident-level 100% candidates and the mode is not Lifelist. The first
                        // protocol of the scanned list is stored as the protocol to use.
                        if ((scanmode != enumScanMode.Lifelist) && (identlist.Count > 0))
                        {
                            if (m_IdentList == null)
                            {
                                m_IdentList = new List<clsHardwareIdentNode>();
                            }

                            m_IdentList.Add(new clsHardwareIdentNode(parentnode, fullmatchlist, identlist, idlist, idlist.ProtocolList[0].Id));
                        }
                        else
                        {
                            // A generic or profile fallback is used only when there is no 100%
                            // match at all, the mode is not Lifelist, Add100PercentMatch is set
                            // and UseGenericDTM is ShowAndUse.
                            if ((hundretpercentList.Count == 0)
                                && (scanmode != enumScanMode.Lifelist)
                                && (m_Add100PercentMatch == true) && (m_UseGenericDTM == Interfaces.enumUseGenericDtm.ShowAndUse))
                            {
                                // add device with highest match value (generic dtm or profile)
                                foreach (clsCatalogueMatch fullmatch in fullmatchlist)
                                {
                                    if ((fullmatch.SupportLevel == enumSupportLevel.Generic) || (fullmatch.SupportLevel == enumSupportLevel.BlockSpecificProfile) || (fullmatch.SupportLevel == enumSupportLevel.Profile))
                                    {
                                        // Picks the highest score among the Generic,
                                        // BlockSpecificProfile and Profile matches; on a tie the
                                        // first one found is kept.
                                        if ((devassign == null) || (fullmatch.MatchValue > devassign.CatalogueMatch.MatchValue))
                                        {
                                            devassign = new clsDeviceAssignment(fullmatch, idlist, fullmatchlist);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    #region compare device address with already discovered child nodes --> make verification if addresses are identical

                    // Compares against existing children that are not yet Verified and have a
                    // project node. Only the first child with the same address (or the first such
                    // child at all, when the scan returned no address) is considered, because both
                    // outcomes below break out of the loop.
                    List<clsTopologyNode> devicenodelist = parentnode.GetChildren(false);
                    bool useassign = false;

                    if (devicenodelist.Count > 0)
                    {
                        clsSemanticId semidaddr = idlist.GetItem(enumSemanticId.IdAddress);

                        foreach (clsTopologyNode devnode in devicenodelist)
                        {
                            #region compare every already connected child node with ident result

                            if ((devnode.ScanState != enumTopologyNodeScanState.Verified) && (devnode.ProjectNode != null))
                            {
                                if ((semidaddr == null) || IsSameAddress(devnode, semidaddr.Value))
                                {
                                    foreach (clsCatalogueMatch fullmatch in hundretpercentList)
                                    {
                                        // The child counts as verified when its catalogue object
                                        // id equals that of any 100% match. The scanned id list is
                                        // attached to it and no new device is created.
                                        if (devnode.ProjectNode.CatalogueObject.Id == fullmatch.CatalogueNode.Id)
                                        {
                                            devnode.IdList = idlist; // !!! further changes for exist. project node
                                            devnode.SetScanState(enumTopologyNodeScanState.Verified);

                                            devassign = null; // no new device must be added
                                            useassign = true;
                                            break;
                                        }
                                    }

                                    if (useassign)
                                    {
                                        break;
                                    }

                                    // device identity does not match, but connected already devices hardware address
                                    devnode.AddIssue(new Issues.clsIssueOtherDeviceFound(devnode, hundretpercentList, fullmatchlist, idlist));
                                    devassign = null; // no new device must be added
                                    useassign = true;
                                    break;
                                }
                            }
                            #endregion
                        }
                    }

                    if (useassign == false)
                    {
                        // In Lifelist mode, or when nothing could be chosen and nothing is queued
                        // for identification, the scanned device is shown as a new topology node
                        // with a match issue, not as a device assignment.
                        if ((scanmode == enumScanMode.Lifelist) || ((devassign == null) && (identlist.Count == 0)))
                        {
                            AddMatchIssue("", fullmatchlist, hundretpercentList, idlist);
                            useassign = true; // "use"
                        }
                    }

                    // What remains is a new device to add in the AddDevices state. A device queued
                    // for hardware identification has a null devassign here and is not added
                    // twice.
                    if ((useassign == false) && (devassign != null))
                    {
                        if (m_DeviceList == null)
                        {
                            m_DeviceList = new List<clsDeviceAssignment>();
                        }

                        m_DeviceList.Add(devassign);
                    }
                    #endregion

                    #endregion
                }
            }
        }

        /// <summary>
        /// Compares a child node's device address with a scanned address. For a node whose
        /// catalogue object requires one of two fixed protocol ids (compared ignoring case), the
        /// scanned address is split on '|'. With at least four fields, fields 2 and 3 are joined
        /// with ':', so "a|b|c|d" is compared as "c:d". Fewer fields, or any other protocol, fall
        /// back to an exact string comparison.
        /// </summary>
        protected virtual bool IsSameAddress(clsTopologyNode node, string semanticaddress) // virtual for PACNet
        {
            bool ret = false;
            bool pntpippNet = false;

            foreach (QuaneVelProtocol reqprot in node.ProjectNode.CatalogueObject.RequiredProtocols)
            {
                if ((string.Compare(reqprot.Id, "74D29D22-F752-40EF-A747-ACA72C791155", true) == 0) || (string.Compare(reqprot.Id, "D122D172-F0C7-4B03-965B-512CD4C0871E", true) == 0))
                {
                    pntpippNet = true;
                    break;
                }
            }

            if (pntpippNet)
            {
                string[] list = semanticaddress.Split(new char[] { '|' });

                if (list.Length >= 4)
                {
                    ret = (node.DeviceAddress == list[2] + ":" + list[3]); // PN/PP Anwenderprofile V 1.0 - chapter 3.3.3.4 "IDENT.F3"
                }
                else
                {
                    pntpippNet = false;
                }
            }

            if (pntpippNet == false)
            {
                ret = (node.DeviceAddress == semanticaddress);
            }

            return ret;
        }

        /// <summary>
        /// Forwards a child's progress as a sub-step of the current state. The child percentage is
        /// capped at 100 and divided by 10, then added to m_Progress without storing it. Example:
        /// m_Progress 40 and child progress 55 report 45, and 250 reports 50. The source and node
        /// arguments are ignored; the scanned node is always reported.
        /// </summary>
        protected void OnScanProgress(object source, clsTopologyNode node, int progress, string msg)
        {
            if (this.ScanProgress != null)
            {
                if (progress > 100)
                {
                    progress = 100;
                }

                this.ScanProgress(this, m_TopologyNode, m_Progress + (progress / 10), m_ProgressText);
            }
        }

        /// <summary>
        /// Returns a new list with a copy of each match made by clsCatalogueMatch's copy
        /// constructor, so scoring the copies leaves the originals' match values alone.
        /// </summary>
        protected List<clsCatalogueMatch> CloneCatalogueEntries(List<clsCatalogueMatch> list)
        {
            List<clsCatalogueMatch> ret = new List<clsCatalogueMatch>();

            foreach (clsCatalogueMatch match in list)
            {
                ret.Add(new clsCatalogueMatch(match));
            }

            return ret;
        }

        /// <summary>
        /// Adds a child topology node under the scanned node that carries a device match issue for
        /// the scanned id list. The new node is one tree level deeper, and an error-log entry is
        /// written to it when an error class is given. Callers pass all candidate matches first and
        /// the selected or 100% matches second.
        /// </summary>
        protected void AddMatchIssue(string issuereason, List<clsCatalogueMatch> matchlist, List<clsCatalogueMatch> fullmatchlist, clsSemanticIdList idlist, enumErrorLogClass? errorclass = null, string errormsg = null)
        {
            clsTopologyNode parentnode = m_TopologyNode;

            if (parentnode != null)
            {
                #region add device match issue, but different protocol versions are treated like identical devices

                Issues.clsIssueDeviceMatch issue = new Issues.clsIssueDeviceMatch(Addin, issuereason, matchlist, fullmatchlist, idlist); // no virtual method call in constructor (issueclass uses virtual methods)!
                clsTopologyNode newnode = new clsTopologyNode(Addin, parentnode.ScanEngine, parentnode,
                    parentnode.TreeLevel + 1, idlist, issue);

                if (errorclass != null)
                {
                    newnode.AddErrorLogEntry((enumErrorLogClass)errorclass, errormsg);
                }

                m_TopologyNode.ScanEngine.AddNode(m_TopologyNode, newnode);
                #endregion
            }
        }

        // transform device info acc. specs [3.3.2.1 Verwenden von GetDeviceInformation() im Katalog] for each supported device collection
        // !!! important: a dtm can support more than one device type and more than one vendor
        protected List<clsCatalogueMatch> SearchCatalogueEntries() 
        {
            List<clsCatalogueMatch> retlist = new List<clsCatalogueMatch>();
            clsPWBaseAddin addin = Addin;

            if (addin != null)
            {
                // Copied into a new list so that update-manager entries can be appended without
                // changing the addin's collection.
                List<IQuaneVelCatalogueNode> cataloguelist = new List<IQuaneVelCatalogueNode>(addin.GetDeviceCatalogueCollection());
                IQuaneVelCatalogueNode catalogueobj = null;
                IQuaneVelCatalogueNodeInfo catalogueobjinfo = null;
                bool useprotocol = false;

                #region add update manager DTMs if not already present in QuaneVel main db

                // Update-manager catalogue entries are added only when the scan engine allows it
                // and an update manager exists. An entry is skipped if an entry with the same
                // DTMId is already present, so local catalogue entries take precedence.
                if ((m_TopologyNode.ScanEngine.SupportUpdateManagerCatalog) && (addin.UIKernel.QuaneVelKernel.UpdateManager != null))
                {
                    foreach (IQuaneVelCatalogueNode newdtm in addin.UIKernel.QuaneVelKernel.UpdateManager.UpdateCatalogue.Collection)
                    {
                        bool addtolist = true;

                        foreach (IQuaneVelCatalogueNode origdtm in cataloguelist)
                        {
                            if (origdtm.DTMId == newdtm.DTMId)
                            {
                                addtolist = false; // do not add a FDT 1.2 DTM from update manager an FDT 1.1 DTM from local main db!
                                break;
                            }
                        }

                        if (addtolist)
                        {
                            cataloguelist.Add(newdtm);
                        }
                    }
                }
                #endregion

                for (int i = 0; i < cataloguelist.Count; i++)
                {
                    string identinfo = null;
                    ReadOnlyCollection<Fdt.Dtm.DeviceIdentInfo> identinfolist = null;

                    catalogueobj = cataloguelist[i];

                    if (catalogueobj.Visible)
                    {
                        useprotocol = false;

                        for (int j = 0; j < catalogueobj.RequiredProtocols.Count; j++)
                        {
                            for (int k = 0; k < m_ProtocolCol.Count; k++)
                            {
                                if (catalogueobj.RequiredProtocols[j].Id == m_ProtocolCol[k].Id) // favorite protocol type found
                                {
                                    string trerr = "";
                                    useprotocol = true;

                                    catalogueobjinfo = catalogueobj as IQuaneVelCatalogueNodeInfo;

                                    if (catalogueobjinfo != null)
                                    {
                                        object info = null;
                                        string cid = clsGuid.GetGuid(false);
                                        // The identification request is ended right after it
                                        // begins, so the call waits for its result. An exception
                                        // from EndGetIdentificationInformation is only written to
                                        // the debug output, and the pair produces no matches.
                                        System.IAsyncResult iar = catalogueobjinfo.BeginGetIdentificationInformation(cid, m_ProtocolCol[k].Id, null, null);

                                        if (iar != null)
                                        {
                                            try
                                            {
                                                info = catalogueobjinfo.EndGetIdentificationInformation(iar);
                                            }
                                            catch (Exception ex)
                                            {
                                                PWDebug.ShowData(1, "GetIdentificationInformation Exception: " + ex.Message);
                                            }
                                        }

                                        if (info != null)
                                        {
                                            // A string result is identification XML. A non-empty
                                            // string is transformed with the FDT 1.2.1 stylesheet
                                            // for the protocol. An empty string means only device
                                            // type ids are known, so a minimal DTM information
                                            // document is built around DeviceTypeId and
                                            // transformed with the FDT 1.2 stylesheet.
                                            if (info is string)
                                            {
                                                identinfo = info as string;

                                                if (identinfo != "") // FDT 1.2; indid
                                                {
                                                    string xslname = clsActionScanFDT121.GetFDT121XslTransformationFile(m_ProtocolCol[k].Id, m_QuaneVel);

                                                    if (xslname != "")
                                                    {
                                                        identinfo = clsActionScanFDT121.TransformXml(xslname, identinfo, ref trerr);
                                                    }
                                                    else
                                                    {
                                                        trerr = "FDT 1.2.1 DeviceInformation Transformation not found for protocol: " + m_ProtocolCol[k].Id + ".";
                                                    }
                                                }
                                                else // FDT 1.1; only the devicetypeids are contained in the devicitemheader; build dummy-info with devcietypeids from devicitemheader 
                                                {
                                                    string xslname = clsActionScanFDT121.GetFDT12XslTransformationFile(m_ProtocolCol[k].Id, m_QuaneVel);

                                                    // Without an FDT 1.2 stylesheet for the protocol,
                                                    // identinfo stays empty and no error text is set, so
                                                    // this pair adds nothing and logs nothing.
                                                    if (xslname != "")
                                                    {
                                                        identinfo = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n" +
                                                                    "<FDT xmlns=\"x-schema:DTMInformationSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:fdtappid=\"x-schema:FDTApplicationIdSchema.xml\">\n" +
                                                                    "<DtmInfo>\n" +
                                                                    "<FDTVersion major=\"1\" minor=\"2\"/>\n" +
                                                                    "<fdt:VersionInformation name=\"\" vendor=\"\" version=\"\" date=\"\" descriptor=\"\"/>\n" +
                                                                    "<DtmDeviceTypes>\n" + catalogueobj.DeviceTypeId + "</DtmDeviceTypes>\n" +
                                                                    "</DtmInfo>\n" +
                                                                    "</FDT>\n";
                                                        identinfo = clsActionScanFDT121.TransformXml(xslname, identinfo, ref trerr);
                                                    }
                                                }
                                            }
                                            else if (info is ReadOnlyCollection<Fdt.Dtm.DeviceIdentInfo>) // FDT 1.1; device identification information from DTM; more than one device (FDT 1.2 compatibility)
                                            {
                                                identinfolist = info as ReadOnlyCollection<Fdt.Dtm.DeviceIdentInfo>;
                                                   
                                                if ((identinfolist != null) && (identinfolist.Count == 0)) // invalid
                                                {
                                                    identinfolist = null;
                                                    trerr = "Empty device info";
                                                }
                                            }

                                            #region catalogue scanresult --> clsCatalogueMatch

                                            // The collection result takes precedence. Otherwise
                                            // the transformed XML is read, and otherwise a
                                            // recorded transformation error is logged on the
                                            // scanned node.
                                            if (identinfolist != null)
                                            {
                                                for (int l = 0; l < identinfolist.Count; l++)
                                                {
                                                    clsCatalogueMatch cmatch = null;

                                                    try
                                                    {
                                                        cmatch = new clsCatalogueMatch(catalogueobj, m_ProtocolCol[k], null, identinfolist[l]);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(addin, Interfaces.enumLanguageId.ScanDeviceTransformationError) 
                                                            + ": "  + catalogueobj.Name + " (" + ex.Message + ")");
                                                    }

                                                    if (cmatch != null)
                                                    {
                                                        retlist.Add(cmatch);
                                                    }
                                                }
                                            }
                                            else if (string.IsNullOrEmpty(identinfo) == false) // FDT 1.2
                                            {
                                                XmlElement develement = null;
                                                clsXml xml = new clsXml();
                                                xml = new clsXml("DevId", "x-schema:DTMDeviceTypeIdentSchema.xml");
                                                xml.XmlStream = identinfo;

                                                // Walks each DeviceIdentification element under
                                                // FDT/DeviceIdentifications in the transformed
                                                // document and builds one match per element with the
                                                // current protocol.
                                                develement = xml.GetFirstElement("DevId:FDT/DevId:DeviceIdentifications/DevId:DeviceIdentification", null);

                                                while (develement != null)
                                                {
                                                    clsCatalogueMatch cmatch = null;

                                                    try
                                                    {
                                                        cmatch = new clsCatalogueMatch(catalogueobj, m_ProtocolCol[k], develement, null);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(addin, Interfaces.enumLanguageId.ScanDeviceTransformationError) 
                                                            + ": "  + catalogueobj.Name + " (" + ex.Message + ")");
                                                    }

                                                    if (cmatch != null)
                                                    {
                                                        retlist.Add(cmatch);
                                                    }

                                                    develement = xml.GetNextElement(develement);
                                                }
                                            }
                                            else if (trerr != "")
                                            {
                                                m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(addin, Interfaces.enumLanguageId.ScanDeviceTransformationError) 
                                                    + ": " + catalogueobj.Name + " (" + trerr + ")");
                                            }
                                            #endregion
                                        }
                                    }
                                    else
                                    {
                                        // A catalogue entry that does not implement
                                        // IQuaneVelCatalogueNodeInfo cannot be asked for
                                        // identification information and produces no matches.
                                        identinfo = "";
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retlist;
        }

        /// <summary>
        /// Called by the device list action for each assignment it handles. A created project node
        /// is also put into the topology as a child node carrying the returned issue. A failed
        /// creation becomes a match-issue node marked with the add-device error text.
        /// </summary>
        private void AddDeviceListAction_OnDeviceAdded(object source, clsDeviceAssignment devassign, IQuaneVelProjectNode newnode, Issues.clsIssueBase newissue)
        {
            clsTopologyNode parentnode = m_TopologyNode;

            if (parentnode != null)
            {
                clsScanEngine scanengine = parentnode.ScanEngine;

                if (scanengine != null)
                {
                    // just adding the project node is not sufficient, it must also be added to/updated in the topology
                    if (newnode != null)
                    {
                        scanengine.AddNode(parentnode, new clsTopologyNode(m_Addin, scanengine, newnode, parentnode, parentnode.TreeLevel + 1, (Issues.clsIssueBase) newissue));
                    }
                    else if (devassign != null)
                    { 
                        List<clsCatalogueMatch> matchlist = new List<clsCatalogueMatch>();
                        matchlist.Add(devassign.CatalogueMatch);
                        AddMatchIssue(clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanAddDeviceError), devassign.CatalogueList, matchlist, devassign.ScanSemanticIdList);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the scan when device creation ends. FINISHED runs the Verify-mode cleanup.
        /// CANCELLED and FAILED log any exception on the scanned node and still report this action
        /// as FINISHED, without that cleanup. In every branch the handlers are detached and the
        /// child action is disposed, also when this action has already been disposed.
        /// </summary>
        private void AddDeviceList_StateChanged(object sender, enumActionState newstate)
        {
            clsActionAddDeviceList action = sender as clsActionAddDeviceList;

            if (!IsDisposed)
            {
                switch (newstate)
                {
                    case enumActionState.FINISHED:
                        StateDone();

                        action.StateChanged -= AddDeviceList_StateChanged;
                        action.OnDeviceAdded -= AddDeviceListAction_OnDeviceAdded;
                        action.Dispose();
                        m_AddDeviceListAction = null;

                        FinishScanTopologyNode(); // FINISHED calls StateChanged in PW 6.0.57.13465

                        SetState(enumActionState.FINISHED);
                        break;

                    case enumActionState.CANCELLED:
                    case enumActionState.FAILED:
                        StateDone();

                        if (action.Exception != null)
                        {
                            m_TopologyNode.AddErrorLogEntry(enumErrorLogClass.ScanError, action.Exception.Message);
                        }

                        action.StateChanged -= AddDeviceList_StateChanged;
                        action.OnDeviceAdded -= AddDeviceListAction_OnDeviceAdded;
                        action.Dispose();
                        m_AddDeviceListAction = null;

                        SetState(enumActionState.FINISHED);
                        break;
                }
            }
            else
            {
                action.StateChanged -= AddDeviceList_StateChanged;
                action.OnDeviceAdded -= AddDeviceListAction_OnDeviceAdded;
                action.Dispose();
            }
        }

        /// <summary>
        /// Continues after connecting. On success the scan step normally follows. In New mode, if
        /// the next node in the scan engine's list is a child of this node, this node is not
        /// scanned now and the action finishes with Done; this leaves the scan of a gateway node to
        /// happen after its child scan. A failed or cancelled connection puts a configuration issue
        /// and an error-log entry on the node, then ends as FAILED.
        /// </summary>
        private void Connect_StateChanged(object sender, enumActionState newstate)
        {
            clsBaseAction action = sender as clsBaseAction;

            if (!IsDisposed)
            {
                switch (newstate)
                {
                    case enumActionState.FINISHED:
                        {
                            bool startchildscan = true;
                            int currscanpos;

                            StateDone();

                            action.StateChanged -= Connect_StateChanged;
                            action.Dispose();

                            // gateway protocol support: execute scan only for gateway node if child node scan succeeded
                            currscanpos = m_TopologyNode.ScanEngine.GetNodePosition(m_TopologyNode);

                            if ((currscanpos < m_TopologyNode.ScanEngine.NodeListCount - 1) && (m_TopologyNode.ScanEngine.ScanMode == enumScanMode.New))
                            {
                                startchildscan = !(m_TopologyNode.ScanEngine.GetNode(currscanpos + 1).Parent == m_TopologyNode);
                            }

                            if (startchildscan)
                            {
                                SetScanState(enumScanState.Scan);
                                StateMachine();
                            }
                            else
                            {
                                SetScanState(enumScanState.Done);
                                SetState(enumActionState.FINISHED);
                            }
                        }
                        break;

                    case enumActionState.CANCELLED:
                    case enumActionState.FAILED:
                        {
                            // The node and addin are copied to locals before the child action is
                            // disposed, and the node is checked for null before use.
                            clsTopologyNode node = m_TopologyNode;
                            clsPWBaseAddin addin = m_Addin;

                            StateDone();

                            action.StateChanged -= Connect_StateChanged;
                            action.Dispose();

                            if (node != null)
                            {
                                node.AddIssue(new Issues.clsIssueDTMConfiguration(node, clsHelper.GetString(addin, Interfaces.enumLanguageId.ScanConnectError)));
                                node.AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(addin, Interfaces.enumLanguageId.ScanConnectError));
                            }

                            SetScanState(enumScanState.Done);
                            SetState(enumActionState.FAILED);
                        }
                        break;
                }
            }
            else
            {
                action.StateChanged -= Connect_StateChanged;
                action.Dispose();
            }
        }

        /// <summary>
        /// Finishes hardware identification for queue entry 0 and re-enters the state machine for
        /// the next entry. A failure in Verify or Lifelist mode only shows a message. Otherwise,
        /// after a successful identification, the entry's full match list is re-scored against its
        /// identification list. Exactly one 100% match becomes a device assignment, and two or more
        /// give none. With no 100% match and ShowAndUse, the best generic or profile match is used.
        /// Any exception is only written to the debug output, and the state machine is not
        /// re-entered in that case.
        /// </summary>
        private void ManufacturerIdent_StateChanged(object sender, enumActionState newstate)
        {
            try
            {
                PWDebug.TraceIn();
                PWDebug.ShowData(0, "ActionState: " + newstate.ToString());

                switch (newstate)
                {
                    case enumActionState.FINISHED:
                    case enumActionState.CANCELLED:
                    case enumActionState.FAILED:
                        {
                            StateDone();

                            clsBaseAction action = sender as clsBaseAction;
                            bool isResponseSuccess = false;

                            if (newstate == enumActionState.FAILED) // FAILED
                            {
                                if ((m_TopologyNode.ScanEngine.ScanMode == enumScanMode.Verify) || (m_TopologyNode.ScanEngine.ScanMode == enumScanMode.Lifelist))
                                {
                                    // !!! So in dieser Form an dieser Stelle nicht haltbar
                                    // Mindestens wird hier auch ein GetIdentificationInformation() in FDT 1.0 vorliegen, was im Widerspruch zum aktuellen FDT 1.2.3 steht
                                    clsHelper.ShowMessage(m_Addin,
                                        Interfaces.enumLanguageId.MsgDeviceIdentDuringVerifyNotPossible1,
                                        Interfaces.enumLanguageId.MsgDeviceIdentDuringVerifyNotPossible2,
                                        QuaneVelEnumMessageTypes.Error, new string[] { (action.Exception != null) ? action.Exception.Message : "" });
                                    // Marks the entry as handled, so neither an assignment nor a
                                    // match issue is created for it.
                                    isResponseSuccess = true;
                                }
                            }

                            if (false == isResponseSuccess)
                            {
                                bool devassigncreated = false;
                                clsDeviceAssignment devassign = null;

                                if ((m_Add100PercentMatch) && (newstate == enumActionState.FINISHED))
                                {
                                    int matchcount = 0;

                                    foreach (clsCatalogueMatch fullmatch in m_IdentList[0].FullList)
                                    {
                                        fullmatch.CalculateMatchValue(m_IdentList[0].SemanticIdList);

                                        if (fullmatch.MatchValue >= 100)
                                        {
                                            PWDebug.ShowData(0, "MatchedDevice: " + fullmatch.CatalogueNode.Name + " MatchValue=" + fullmatch.MatchValue.ToString());

                                            if (matchcount == 0)
                                            {
                                                PWDebug.ShowData(0, "First Device");
                                                devassign = new clsDeviceAssignment(fullmatch, m_IdentList[0].SemanticIdList, m_IdentList[0].CatalogMatchList);
                                            }
                                            else if (matchcount == 1)
                                            {
                                                PWDebug.ShowData(0, "More than on device");
                                                devassign = null;
                                            }

                                            matchcount++;
                                        }
                                    }

                                    // The generic or profile fallback applies only when no match
                                    // reached 100%. An ambiguous result with two or more 100%
                                    // matches stays without an assignment.
                                    if (matchcount == 0)
                                    {
                                        if ((devassign == null) && (m_UseGenericDTM == Interfaces.enumUseGenericDtm.ShowAndUse))
                                        {
                                            // add device with highest match value (generic dtm or profile)
                                            foreach (clsCatalogueMatch fullmatch in m_IdentList[0].FullList)
                                            {
                                                if ((fullmatch.SupportLevel == enumSupportLevel.Generic) || (fullmatch.SupportLevel == enumSupportLevel.BlockSpecificProfile) || (fullmatch.SupportLevel == enumSupportLevel.Profile))
                                                {
                                                    if ((devassign == null) || (fullmatch.MatchValue > devassign.CatalogueMatch.MatchValue))
                                                    {
                                                        devassign = new clsDeviceAssignment(fullmatch, m_IdentList[0].SemanticIdList, m_IdentList[0].CatalogMatchList);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (devassign != null)
                                    {
                                        if (m_DeviceList == null)
                                        {
                                            m_DeviceList = new List<clsDeviceAssignment>();
                                        }

                                        m_DeviceList.Add(devassign);
                                        devassigncreated = true;
                                        PWDebug.ShowData(0, "Add new device: " + devassign.CatalogueMatch.CatalogueNode.Name);
                                    }
                                }

                                // When no device was assigned, the entry becomes a match-issue
                                // node. If identification did not finish, the issue gives the
                                // identification error as the reason and the child action's
                                // exception goes to the error log.
                                if ((!IsDisposed) && (!devassigncreated))
                                {
                                    string issuereason = null;
                                    string errormsg = null;
                                    enumErrorLogClass? errorclass = null;

                                    if (newstate != enumActionState.FINISHED)
                                    {
                                        issuereason = clsHelper.GetString(m_Addin, Interfaces.enumLanguageId.ScanHardwareIdentError);

                                        if (action.Exception != null)
                                        {
                                            errorclass = enumErrorLogClass.ScanError;
                                            errormsg = action.Exception.Message;
                                        }
                                    }

                                    List<clsCatalogueMatch> temp = new List<clsCatalogueMatch>();

                                    if (devassign != null)
                                    {
                                        temp.Add(devassign.CatalogueMatch);
                                    }

                                    AddMatchIssue(issuereason, m_IdentList[0].FullList, temp, m_IdentList[0].SemanticIdList, errorclass, errormsg);
                                }
                            }

                            // The head entry is removed whatever the outcome. Setting the list to
                            // null when it empties is the signal StateMachine_HardwareIdent uses
                            // to move to AddDevices.
                            m_IdentList.RemoveAt(0); // we are done, remove node from list
                            if (m_IdentList.Count == 0)
                            {
                                m_IdentList = null; // all done
                            }

                            action.StateChanged -= ManufacturerIdent_StateChanged;
                            action.Dispose();
                            m_ManufacturerIdentAction = null;

                            // Still in the HardwareIdent state, so this starts the next queued
                            // identification, or moves on when the queue is empty.
                            StateMachine();
                        }
                        break;
                }

                PWDebug.TraceOut();
            }
            catch (Exception ex)
            {
                PWDebug.ShowException(ex);
            }
        }
    }
}
