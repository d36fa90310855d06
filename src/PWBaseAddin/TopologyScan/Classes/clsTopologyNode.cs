/*
 * Represents one row of a scan engine's flat node list: a host PC, a project device, gateway or
 * channel, or a placeholder for something a scan found. Parent and child relations come from the
 * row's TreeLevel and its position in the engine's list. The node keeps its own issue list, error
 * log, stored message box answers and scan state. A scan runs as follows: StartScan asks the
 * project node for its DTM object, the callback builds an FDT121 or FDT20 scan action, and that
 * action's state handler sets the final scan state and raises OnScanFinished. BeginSetNotScanned
 * resets a subtree, chaining disconnect and remove actions that finish its async result.
 * ShowContextMenu offers these operations and others, based on node type and scan state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Forms;

using PWID.Exceptions;
using PWID.Interfaces;
using Jigfdt.Fdt100;
using PWID.EventArgs;
using PWUtil5;
using PWID.Enumerations;
using Fdt.Dtm;
using PWID.Classes;
using PWUtil;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Classes.Actions;


namespace PWBaseAddin.TopologyScan.Classes
{
public class clsTopologyNode : clsPWBaseClass
    {
    #region Destructor
    /// <summary>
    /// Runs once for the type, before its first use, and registers the type with PWDebug.
    /// </summary>
    static clsTopologyNode()
        {
        PWDebug.AddDescriptorType(MethodInfo.GetCurrentMethod().DeclaringType, "");
        }
    /// <summary>
    /// Managed cleanup (scan action, device event handlers, lists) runs only when disposing. The
    /// references are nulled in both paths, so the node no longer holds the addin, the engine or
    /// its neighbours.
    /// </summary>
    protected override bool Dispose(bool disposing)
        {
        if(disposing)
            {
            if(m_ScanAction != null)
                m_ScanAction.Dispose();
            // Handlers are attached only to Device project nodes (see SetProjectNodeInfo), so only
            // those are detached. This must happen before m_ProjectNode is nulled below.
            if(m_ProjectNode != null && m_ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                {
                m_ProjectNode.AddressEvent -= m_CBProjectNode_AddressEvent;
                m_ProjectNode.TagnameEvent -= m_CBProjectNode_TagnameEvent;
                }
            m_IssueList.Clear();
            m_MsgBoxList.Clear();
            }
        m_ProjectNode = null;
        m_Parent = null;
        m_ParentDevice = null;
        m_DeviceIcon = null;
        m_Addin = null;
        m_ScanEngine = null;
        m_ScanAction = null;
        return base.Dispose(disposing);
        }

    #endregion

    #region Public Events
    /// <summary>
    /// Raised by OnOnScanState. SetScanState calls it on every call, whether or not the state
    /// changed, and TriggerScanActive calls it while a scan runs.
    /// </summary>
    public event DelegateOnTopologyNodePropertyChange OnScanState;
    private void OnOnScanState()
        {
        if(OnScanState != null)
            OnScanState(this);
        }
    /// <summary>
    /// Raised by the DeviceAddress and DeviceTag setters on every assignment, including assignments
    /// that do not change the value.
    /// </summary>
    public event DelegateOnTopologyNodePropertyChange OnDeviceAddressChange;
    public event DelegateOnTopologyNodePropertyChange OnDeviceTagChange;
    /// <summary>
    /// OnScanFinished is raised when a scan action reaches a terminal state or when a scan cannot
    /// start. ScanProgress relays the scan action's progress with this node as the source.
    /// </summary>
    public event DelegateOnScanFinished OnScanFinished;
    public event DelegateScanProgress ScanProgress;
    #endregion

    #region Private Variables
    private clsPWBaseAddin m_Addin;
    /// <summary>
    /// Locked on itself wherever it is changed. Adding an issue forces the Issue state, and
    /// entering NotScanned or ScanActive clears the list.
    /// </summary>
    private List<clsIssueBase> m_IssueList = new List<clsIssueBase>();
    /// <summary>
    /// Holds a copy of the issues while SetNewDevice's add action runs. It is restored on cancel or
    /// failure and dropped on success.
    /// </summary>
    private List<clsIssueBase> m_IssueListSave;
    /// <summary>
    /// Guards only the swap of m_ScanState and m_PrevState in SetScanState.
    /// </summary>
    private object m_LockObject = new object();
    /// <summary>
    /// Stored message box answers, matched through clsMsgBoxData.Compare and locked on itself.
    /// </summary>
    private List<clsMsgBoxData> m_MsgBoxList = new List<clsMsgBoxData>();
    private clsScanEngine m_ScanEngine;
    /// <summary>
    /// Stays ScanPlaceholder until SetProjectNodeInfo derives a type from a project node.
    /// </summary>
    private enumTopologyNodeType m_NodeType = enumTopologyNodeType.ScanPlaceholder;
    private IQuaneVelProjectNode m_ProjectNode;
    private clsTopologyNode m_Parent;
    private clsTopologyNode m_ParentDevice;
    private clsActionScanBase m_ScanAction;
    /// <summary>
    /// Captured once, at construction. Both stay empty for a node without a parent.
    /// </summary>
    private string m_ParentSystemTag = "";
    private string m_ParentDeviceSystemTag = "";
    /// <summary>
    /// Depth in the engine's list. A subtree is the run of following rows that are deeper than this
    /// value.
    /// </summary>
    private int m_TreeLevel;
    private enumTopologyNodeScanState m_ScanState = enumTopologyNodeScanState.NotScanned;
    /// <summary>
    /// The state before the most recent real change. ActionScan_StateChanged uses it to restore the
    /// state that was in place before the scan.
    /// </summary>
    private enumTopologyNodeScanState m_PrevState = enumTopologyNodeScanState.NotScanned;

    private string m_DeviceTag = "";
    private string m_DeviceName = "";
    private string m_DeviceAddress = "";
    private Icon m_DeviceIcon;
    private string m_SystemTag = "";
    private ObservableCollection<clsErrorLogEntry> m_ErrorLogList = new ObservableCollection<clsErrorLogEntry>();
    /// <summary>
    /// Set for device and gateway project nodes when the project node is online or forced online at
    /// the moment it is assigned.
    /// </summary>
    private bool m_InitialConnected;
    /// <summary>
    /// A new GUID on each StartScan, passed as the invoke id to BeginGetObjectPointer.
    /// </summary>
    private string m_InvokeId = "";
    private enumMasterConfiguration m_MasterConfiguration;
    #endregion

    #region Event Handler
    /// <summary>
    /// Each delegate is created once in the constructor. The same instance is used for every
    /// subscribe and unsubscribe on actions and project nodes.
    /// </summary>
    private clsBaseAction.DelgateStateChangedEvent m_CBActionDisconnectNodes_StateChanged;
    private clsBaseAction.DelgateStateChangedEvent m_CBActionRemoveDevices_StateChanged;
    private clsBaseAction.DelgateStateChangedEvent m_CBAddDeviceWithParameter_StateChanged_SetNewDevice;
    private EventHandler<QuaneVelEventBaseArgs> m_CBProjectNode_AddressEvent;
    private EventHandler<QuaneVelEventBaseArgs> m_CBProjectNode_TagnameEvent;
    #endregion
    #region Private constructor
    /// <summary>
    /// Shared setup for all public constructors. The parent device is the parent itself when the
    /// parent's project node is a Device; otherwise it is the grandparent, for example a channel's
    /// owning gateway. The parent therefore needs a project node, and in the second case a parent
    /// of its own.
    /// </summary>
    private clsTopologyNode(clsPWBaseAddin addin, clsScanEngine scanengine, clsTopologyNode parent, int treelevel)
        {
        IAddinTopologyExtension tscvAddIn = addin as IAddinTopologyExtension;

        m_Addin = addin;
        m_ScanEngine = scanengine;
        m_Parent = parent;
        if(m_Parent != null)
            {
            m_ParentSystemTag = m_Parent.SystemTag;
            if(m_Parent.ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                {
                m_ParentDevice = m_Parent;
                m_ParentDeviceSystemTag = m_ParentSystemTag;
                }
            else
                {
                m_ParentDevice = m_Parent.Parent;
                m_ParentDeviceSystemTag = m_Parent.Parent.SystemTag;
                }
            }
        m_TreeLevel = treelevel;

        // MasterConfiguration is copied only from addins that implement IAddinTopologyExtension;
        // otherwise it keeps the enum's default value.
        if (tscvAddIn != null)
            {
            m_MasterConfiguration = tscvAddIn.MasterConfiguration;
            }
        // This default applies to nodes wrapping existing project nodes. The scan-result
        // constructors set the flag to true afterwards.
        NodeAddedByLastScan = false;

        m_CBActionDisconnectNodes_StateChanged = ActionDisconnectNodes_StateChanged;
        m_CBActionRemoveDevices_StateChanged = ActionRemoveDevices_StateChanged;
        m_CBAddDeviceWithParameter_StateChanged_SetNewDevice = AddDeviceWithParameter_StateChanged_SetNewDevice;

        m_CBProjectNode_AddressEvent = ProjectNode_AddressEvent;
        m_CBProjectNode_TagnameEvent = ProjectNode_TagnameEvent;

        }
    /// <summary>
    /// Constructor for placeholder nodes.
    /// </summary>
    public clsTopologyNode(clsPWBaseAddin addin, clsScanEngine scanengine, clsTopologyNode parent, int treelevel, clsSemanticIdList idlist, clsIssueBase issue)
        : this(addin, scanengine, parent, treelevel)
        {
        // A placeholder has no project node, so a new GUID serves as its system tag. Its address
        // comes from the IdAddress entry of the id list, when the list and the entry exist.
        m_NodeType = enumTopologyNodeType.ScanPlaceholder;
        m_SystemTag = clsGuid.GetGuid(false);
        IdList = idlist;
        if(idlist != null)
            {
            clsSemanticId item = idlist.GetItem(enumSemanticId.IdAddress);
            if(item != null)
                m_DeviceAddress = item.Value;
            }
        // Needs a non-null scan engine. In Lifelist mode the generic Device text is used.
        // Otherwise the name is UnkownDevice, raised to UncertainDevice when the issue is a device
        // match with at least one full catalogue match.
        if(scanengine.ScanMode == enumScanMode.Lifelist)
            m_DeviceName = clsHelper.GetString(addin, enumLanguageId.Device);
        else
            {
            m_DeviceName = clsHelper.GetString(addin, enumLanguageId.UnkownDevice);
            if(issue != null)
                {
                // AddIssue switches the placeholder to the Issue state through SetScanState.
                AddIssue(issue);
                if(issue.IssueType == enumIssueType.DeviceMatch)
                    {
                    clsIssueDeviceMatch dmatch = issue as clsIssueDeviceMatch;
                    if(dmatch.FullCatalogueMatchList.Count > 0)
                        m_DeviceName = clsHelper.GetString(addin, enumLanguageId.UncertainDevice);
                    }
                }
            }
        // The tag starts as the chosen display name.
        m_DeviceTag = m_DeviceName;
        NodeAddedByLastScan = true;
        }
    /// <summary>
    /// Wraps an existing project node. SetProjectNodeInfo overwrites the default name with the
    /// node's DeviceName, so the default remains only for a null node (host PC). With
    /// addchannelflag false, no child channel rows are added.
    /// </summary>
    public clsTopologyNode(clsPWBaseAddin addin, clsScanEngine scanengine, IQuaneVelProjectNode node, clsTopologyNode parent, int treelevel)
        : this(addin, scanengine, parent, treelevel)
        {
        m_DeviceName = clsHelper.GetString(addin, enumLanguageId.UnkownDevice);
        SetProjectNodeInfo(node, false);
        }
    public clsTopologyNode(clsPWBaseAddin addin, clsScanEngine scanengine, IQuaneVelProjectNode node, clsTopologyNode parent, int treelevel, clsIssueBase issue)
        : this(addin, scanengine, parent, treelevel)
        {
        m_DeviceName = clsHelper.GetString(addin, enumLanguageId.UnkownDevice);
        SetProjectNodeInfo(node, false);
        // The state is assigned directly, so no event fires here. A following AddIssue moves the
        // node to Issue through SetScanState, which records Scanned as the previous state.
        m_ScanState = enumTopologyNodeScanState.Scanned;
        NodeAddedByLastScan = true;
        if(issue != null)
            AddIssue(issue);
        }
    #endregion

    #region Public Properties
    public clsPWBaseAddin Addin
        {
        get
            {
            return m_Addin;
            }
        }
    /// <summary>
    /// Set by the placeholder constructor; null for the other constructors unless assigned later.
    /// </summary>
    public clsSemanticIdList IdList
        {
        get;set;
        }
    /// <summary>
    /// True for nodes created from scan results. SetScanState resets it when the node goes to
    /// NotScanned.
    /// </summary>
    public bool NodeAddedByLastScan
        {
        get;private set;
        }
    public bool InitialConnected
        {
        get { return m_InitialConnected; }
        }
    public enumTopologyNodeType NodeType
        {
        get
            {
            return m_NodeType;
            }
        }
    public IQuaneVelProjectNode ProjectNode
        {
        get
            {
            return m_ProjectNode;
            }
        }
    public clsTopologyNode Parent
        {
        get
            {
            return m_Parent;
            }
        }
    public string ParentSystemTag
        {
        get
            {
            return m_ParentSystemTag;
            }
        }
    public clsTopologyNode ParentDevice
        {
        get
            {
            return m_ParentDevice;
            }
        }
    public string ParentDeviceSystemTag
        {
        get
            {
            return m_ParentDeviceSystemTag;
            }
        }
    public int TreeLevel
        {
        get
            {
            return m_TreeLevel;
            }
        }

    public string DeviceTag
        {
        get
            {
            return m_DeviceTag;
            }
        // The event fires even when the value is unchanged.
        set
            {
            m_DeviceTag = value;
            if(OnDeviceTagChange != null)
                OnDeviceTagChange(this);
            }
        }
    public string DeviceName
        {
        get
            {
            return m_DeviceName;
            }
        }
    /// <summary>
    /// Returns the IdDeviceTag value of the first device match issue. Only that first device match
    /// issue is examined, because of the outer break. The result is empty when no such issue or
    /// entry exists.
    /// </summary>
    public string Tag
        {
        get
            {
            string f = "";

            lock(m_IssueList)
                {
                foreach(clsIssueBase issue in m_IssueList)
                    {
                    if(issue is clsIssueDeviceMatch)
                        {
                        foreach(clsSemanticId id in ((clsIssueDeviceMatch)issue).SemanticIdList.List)
                            {
                            if(id.SemanticId == enumSemanticId.IdDeviceTag)
                                {
                                f = id.Value;
                                break;
                                }
                            }
                        break;
                        }
                    }
                }
            return f;
            }
        }
    /// <summary>
    /// The name is extended only while it equals the localized UnkownDevice text. Values come from
    /// the first device match issue. For example, type "TT", manufacturer "MM", serial "12" and tag
    /// "T1" give "TT/MM Seral-Num: 12 Tag: T1". Without a type id, the unknown-device text is kept
    /// as the prefix.
    /// </summary>
    public string ExtendedDeviceName
        {
        get
            {
            string setname = m_DeviceName;
            
            if(setname == clsHelper.GetString(m_Addin, enumLanguageId.UnkownDevice))
                {
                lock(m_IssueList)
                    {
                    foreach(clsIssueBase issue in m_IssueList)
                        {
                        if(issue is clsIssueDeviceMatch)
                            {
                            string idname = "";
                            string manufacturername = "";
                            string serialnumber = "";
                            string tagname = "";
                            clsIssueDeviceMatch issuedevicematch = issue as clsIssueDeviceMatch;
                            foreach(clsSemanticId id in issuedevicematch.SemanticIdList.List)
                                {
                                // The device tag is matched by enum value; the other fields are
                                // matched by their semantic name strings.
                                if(id.SemanticId == enumSemanticId.IdDeviceTag)
                                    tagname = id.Value;
                                else
                                    {
                                    switch(id.SemanticName)
                                        {
                                        case "IdManufacturer":
                                            manufacturername = id.Value;
                                            break;
                                        case "IdTypeID":
                                            idname = id.Value;
                                            break;
                                        case "IdSerialNumber":
                                            serialnumber = id.Value;
                                            break;
                                        }
                                    }
                                }
                            if(idname != "")
                                setname = idname;
                            if(manufacturername != "")
                                setname = setname + "/" + manufacturername;
                            if(serialnumber != "")
                                setname = setname + " Seral-Num: " + serialnumber;
                            if(tagname != "")
                                setname = setname + " Tag: " + tagname;
                            break;
                            }
                        }
                    }
                }
            return setname;
            }
        }
    public string DeviceAddress
        {
        get
            {
            return m_DeviceAddress;
            }
        // The event fires on every assignment, including from ProjectNode_AddressEvent.
        set
            {
            m_DeviceAddress = value;
            if(OnDeviceAddressChange != null)
                OnDeviceAddressChange(this);
            }
        }
    public Icon DeviceIcon
        {
        get
            {
            return m_DeviceIcon;
            }
        }
    public enumTopologyNodeScanState ScanState
        {
        get
            {
            return m_ScanState;
            }
        }
    public string SystemTag
        {
        get
            {
            return m_SystemTag;
            }
        }
    /// <summary>
    /// AsReadOnly returns a wrapper over the live list, not a copy. Later additions and clears show
    /// through the wrapper, and the lock covers only its creation.
    /// </summary>
    public ReadOnlyCollection<clsIssueBase> IssueList
        {
        get
            {
            ReadOnlyCollection<clsIssueBase> list;

            lock(m_IssueList)
                {
                list = m_IssueList.AsReadOnly();
                }
            return list;
            }
        }
    /// <summary>
    /// The live collection. AddErroLogEntry and ClearErrorLog change it on the GUI thread whenever
    /// an addin is present.
    /// </summary>
    public ObservableCollection<clsErrorLogEntry> ErrorLogList
        {
        get
            {
            return m_ErrorLogList;
            }
        }
    public clsScanEngine ScanEngine
        {
        get
            {
            return m_ScanEngine;
            }
        }
    public enumMasterConfiguration MasterConfiguration
        {
        get
            {
            return m_MasterConfiguration;
            }
        set
            {
            m_MasterConfiguration = value;
            }
        }
    #endregion

    #region Public Methods
    /// <summary>
    /// Worker for BeginSetNotScanned. It first finds this node's subtree in the engine list.
    /// maxindex is the row before the first following row with TreeLevel at or below this node's
    /// level. For example, own index 3 at level 1 and rows 4 (level 2), 5 (level 3), 6 (level 1)
    /// give maxindex 5. If the node is not in the list, index is negative and nothing is reset.
    /// </summary>
    private void ActionSetNotScanned(object state)
        {
        try
            {
            PWDebug.TraceIn();
            ActionParameterResult3<bool, enumScanMode, bool> par = (ActionParameterResult3<bool, enumScanMode, bool>)state;
            AsyncResultNoResult aresult = (AsyncResultNoResult)par.AsyncResult;
            bool verbose = par.Result1;
            enumScanMode scanmode = par.Result2;
            bool updatescanstate = par.Result3;
            Exception exception = null;

            try
                {
                bool startaction = true;
                int index = m_ScanEngine.GetNodePosition(this);
                int maxindex = 0;

                if(index >= 0)
                    {
                    maxindex = m_ScanEngine.NodeListCount - 1;
                    for(int n = index + 1; n < m_ScanEngine.NodeListCount; n++)
                        {
                        if(m_ScanEngine.GetNode(n).TreeLevel <= m_TreeLevel)
                            {
                            maxindex = n - 1;
                            break;
                            }
                        }
                    }
                // In Scan mode, a subtree that holds project devices or gateways needs
                // confirmation. Verbose calls ask the user; non-verbose calls proceed without
                // asking.
                if(scanmode == enumScanMode.Scan)
                    {
                    if(index >= 0)
                        {
                        clsTopologyNode thenode = null;
                        for(int n = index + 1; n <= maxindex; n++)
                            {
                            thenode = m_ScanEngine.GetNode(n);
                            if(thenode.NodeType == enumTopologyNodeType.ProjectDevice || thenode.NodeType == enumTopologyNodeType.ProjectGateway)
                                {
                                startaction = false;
                                break;
                                }
                            }
                        }
                    if(!startaction)
                        {
                        if(verbose)
                            startaction = clsHelper.ShowMessage(m_Addin, enumLanguageId.MsgMarkNodeAsNotScanned, QuaneVelEnumMessageTypes.YesNo, new string[] { "" }) == QuaneVelEnumMessageReturn.Yes;
                        else
                            startaction = true;
                        }
                    }
                if(startaction)
                    {
                    if(index >= 0)
                        {
                        clsTopologyNode thenode = null;
                        List<clsTopologyNode> shutdownlist = new List<clsTopologyNode>();
                        // The walk goes backwards, so RemoveNode(n) only shifts rows that were
                        // already visited.
                        for(int n = maxindex; n > index; n--)
                            {
                            thenode = m_ScanEngine.GetNode(n);
                            if(thenode.NodeType == enumTopologyNodeType.ScanPlaceholder)
                                {
                                ScanEngine.RemoveNode(n);
                                continue;
                                }
                            if(thenode.ProjectNode == null)
                                continue;
                            // In Scan mode, non-gateway project nodes are collected for removal
                            // and gateway nodes are only reset. In other modes, every project node
                            // in the subtree is reset when updatescanstate is set.
                            if(scanmode == enumScanMode.Scan)
                                {
                                if(thenode.ProjectNode.NodeTyp != QuaneVelEnumProjectNodeTyp.Gateway)
                                    shutdownlist.Add(thenode);
                                else
                                    {
                                    if(updatescanstate)
                                        thenode.SetScanState(enumTopologyNodeScanState.NotScanned);
                                    }
                                continue;
                                }
                            if(updatescanstate)
                                thenode.SetScanState(enumTopologyNodeScanState.NotScanned);
                            }
                        // Removal needs an action chain, so aresult is completed later by the
                        // state handlers through action.Tag. If any node is online, the nodes are
                        // disconnected first and the removal follows in
                        // ActionDisconnectNodes_StateChanged. Otherwise the devices are removed
                        // directly.
                        if(shutdownlist.Count > 0)
                            {
                            bool testonline = false;
                            List<string> tagnames = new List<string>();
                            foreach(clsTopologyNode node in shutdownlist)
                                {
                                tagnames.Add(node.SystemTag);
                                if(node.ProjectNode.OnlineState == QuaneVelEnumNodeOnlineState.Online ||
                                    node.ProjectNode.OnlineState == QuaneVelEnumNodeOnlineState.OnlineForced)
                                    {
                                    testonline = true;
                                    }
                                }
                            if(testonline)
                                {
                                clsActionDisconnectNodes action = new clsActionDisconnectNodes(m_Addin, tagnames.ToArray());
                                action.Tag = aresult;
                                action.StateChanged += m_CBActionDisconnectNodes_StateChanged;
                                // If the engine refuses the action, the handler is detached and an
                                // exception is recorded, so that aresult completes with an error
                                // below.
                                if(!m_ScanEngine.StartAction(action))
                                    {
                                    action.StateChanged -= m_CBActionDisconnectNodes_StateChanged;
                                    exception = new QuaneVelException("clsScanEngine->StartAction failed.");
                                    }
                                }
                            else
                                {
                                clsActionRemoveDevices action = new clsActionRemoveDevices(m_Addin, tagnames.ToArray());
                                action.Tag = aresult;
                                action.StateChanged += m_CBActionRemoveDevices_StateChanged;
                                if(!m_ScanEngine.StartAction(action))
                                    {
                                    action.StateChanged -= m_CBActionRemoveDevices_StateChanged;
                                    exception = new QuaneVelException("clsScanEngine->StartAction failed.");
                                    }
                                }
                            }
                        else
                            {
                            // With nothing to remove, in Scan mode only a channel, or a project
                            // node with exactly one child, resets its own state. In other modes
                            // the node always resets when updatescanstate is set.
                            bool setnotscanned = true;

                            if(scanmode == enumScanMode.Scan)
                                {
                                setnotscanned = m_NodeType == enumTopologyNodeType.ProjectChannel;
                                if(!setnotscanned && m_ProjectNode != null && m_ProjectNode.Children != null)
                                    setnotscanned = (m_ProjectNode.Children.Count == 1);
                                }
                            if(setnotscanned && updatescanstate)
                                SetScanState(enumTopologyNodeScanState.NotScanned);
                            aresult.SetAsCompleted(null, false);
                            }
                        }
                    else
                        aresult.SetAsCompleted(null, false);
                    }
                else
                    aresult.SetAsCompleted(null, false);
                }
            catch(Exception ex)
                {
                exception = ex;
                }
            // Any failure recorded above, or thrown, completes the async result with that
            // exception.
            if(exception != null)
                aresult.SetAsCompleted(exception);

            PWDebug.TraceOut();
            }
        catch(Exception exc)
            {
            PWDebug.ShowException(exc);
            }
        }
    /// <summary>
    /// Packs the three options with a new AsyncResultNoResult and hands them to AsyncResultFactory,
    /// which runs ActionSetNotScanned. Callers pair this with EndSetNotScanned and the returned
    /// IAsyncResult.
    /// </summary>
    public IAsyncResult BeginSetNotScanned(
        bool verbose,
        enumScanMode scanmode,
        bool updatescanstate,
        AsyncCallback callback, object state)
        {
        return AsyncResultFactory.StartAction(
            new ActionParameterResult3<bool, enumScanMode, bool>(
                new AsyncResultNoResult(callback, state), "" ,
                verbose, scanmode, updatescanstate),
            ActionSetNotScanned);
        }
    /// <summary>
    /// Passes the result to AsyncResultFactory.EndAction to collect the outcome of the not-scanned
    /// run.
    /// </summary>
    public void EndSetNotScanned(IAsyncResult ar)
        {
        AsyncResultFactory.EndAction(ar);
        }
    public void AddErrorLogEntry(enumErrorLogClass errorlogclass, string text)
        {
        AddErroLogEntry(new clsErrorLogEntry(errorlogclass, text));
        }
    /// <summary>
    /// When called off the GUI thread, the method queues itself on the GUI thread and returns, so
    /// the entry is added later. When the first entry arrives on a Scanned node, SetScanState is
    /// called with the unchanged state. The only effect is an OnScanState event that refreshes
    /// listeners.
    /// </summary>
    private void AddErroLogEntry(clsErrorLogEntry logentry)
        {
        if(m_Addin != null)
            {
            if(m_Addin.UIKernel.GUIThreadInvoker.InvokeRequired)
                {
                m_Addin.UIKernel.GUIThreadInvoker.BeginInvoke(new Action<clsErrorLogEntry>(AddErroLogEntry), new object[] { logentry });
                return;
                }
            }

        PWDebug.ShowData(1, "Topology Scan: " + logentry.ErrorLogClass.ToString() + " <" + logentry.ErrorText + ">");

        m_ErrorLogList.Add(logentry);
        if(m_ErrorLogList.Count == 1)
            {
            if(m_ScanState == enumTopologyNodeScanState.Scanned)
                SetScanState(m_ScanState);
            }
    }
/// <summary>
/// Uses the same GUI-thread marshalling as AddErroLogEntry. Off the GUI thread, the clear happens
/// after this call returns.
/// </summary>
private void ClearErrorLog()
    {
    if(m_Addin != null)
        {
        if(m_Addin.UIKernel.GUIThreadInvoker.InvokeRequired)
            {
            m_Addin.UIKernel.GUIThreadInvoker.BeginInvoke(new Action(ClearErrorLog));
            return;
            }
        }
    m_ErrorLogList.Clear();
    }
    /// <summary>
    /// Issues without a node are claimed by this node. Duplicates are not checked, and the node
    /// moves to Issue only when it is not already in that state.
    /// </summary>
    public void AddIssue(clsIssueBase issue)
        {
        lock(m_IssueList)
            {
            if(issue.Node == null)
                issue.Node = this;
            m_IssueList.Add(issue);
            if(m_ScanState != enumTopologyNodeScanState.Issue)
                SetScanState(enumTopologyNodeScanState.Issue);
            }
        }
    /// <summary>
    /// If an entry that compares equal exists, only its MessageReturn is updated; otherwise the
    /// message is stored. GetMessage takes the same lock again, which Monitor allows on the same
    /// thread.
    /// </summary>
    public void AddMessage(clsMsgBoxData msg)
        {
        lock(m_MsgBoxList)
            {
            clsMsgBoxData data = GetMessage(msg);
            if(data != null)
                {
                data.MessageReturn = msg.MessageReturn;
                }
            else
                {
                m_MsgBoxList.Add(msg);
                }
            }
        }
    public clsMsgBoxData GetMessage(clsMsgBoxData msgdata)
        {
        clsMsgBoxData retdata = null;
        lock(m_MsgBoxList)
            {
            foreach(clsMsgBoxData data in m_MsgBoxList)
                {
                if(data.Compare(msgdata))
                    {
                    retdata = data;
                    break;
                    }
                }
            }
        return retdata;  
        }
    /// <summary>
    /// Finds this node by SystemTag and scans the following rows. Rows at level+1 whose parent is
    /// this node are children; other rows at or above this level end the subtree. Deeper rows are
    /// skipped while their ancestor at this level is this node. Channels are replaced by their own
    /// children unless onlydirectchildren is set. For example, with self at level 1, the rows
    /// channel(2), device(3), device(1) return the channel's device and stop at the level-1 row.
    /// </summary>
    public List<clsTopologyNode> GetChildren(bool onlydirectchildren = false) 
        {
        List<clsTopologyNode> childlist = new List<clsTopologyNode>();

        if(ScanEngine != null)
            {
            int index = -1;
            for (int i = 0; i < ScanEngine.NodeList.Count; i++) 
                {
                if (ScanEngine.NodeList[i].SystemTag == SystemTag) 
                    {
                    index = i;
                    break;
                    }
                }
            if(index >= 0)
                {
                for (int i = index + 1; i < ScanEngine.NodeList.Count; i++) 
                    {
                    clsTopologyNode node = ScanEngine.NodeList[i];
                    // Climbs the Parent chain to this node's level. A different ancestor there, or
                    // a chain that ends, means the row is outside the subtree.
                    if(node.TreeLevel > TreeLevel + 1)
                        {
                        clsTopologyNode parentnode = node.Parent;
                        while(parentnode != null)
                            {
                            if(parentnode.TreeLevel > TreeLevel)
                                parentnode = parentnode.Parent;
                            else
                                {
                                if(parentnode.SystemTag != SystemTag)
                                    parentnode = null;
                                break;
                                }
                            }
                        if(parentnode != null)
                            continue;
                        break;
                        }
                    else
                        if(node.TreeLevel != TreeLevel + 1)
                            break;
                        else
                            if(node.Parent.SystemTag == SystemTag)
                                {
                                if(!onlydirectchildren && node.NodeType == enumTopologyNodeType.ProjectChannel)
                                    childlist.AddRange(node.GetChildren(false));
                                else
                                    childlist.Add(node);
                                }
                    }
                }
            }
        return childlist;
        }
    /// <summary>
    /// Removing an issue that is not in the list does nothing. Removing the last issue resets an
    /// Issue or Changed node to NotScanned, which also clears the error log and notifies the
    /// engine.
    /// </summary>
    public void RemoveIssue(clsIssueBase issue) 
        {
        lock(m_IssueList)
            {
            if(m_IssueList.Contains(issue)) 
                {
                m_IssueList.Remove(issue);
                if(m_IssueList.Count == 0)
                    {
                    if(m_ScanState == enumTopologyNodeScanState.Issue || m_ScanState == enumTopologyNodeScanState.Changed)
                        SetScanState(enumTopologyNodeScanState.NotScanned);
                    }
                }
            }
        }
    /// <summary>
    /// Replaces what this node shows with a catalogue device, added under the parent's project
    /// node, so m_Parent and its project node must exist. Issues are set aside first and engine
    /// updates on node addition are blocked. If the action fails to start, the issues come back
    /// only if none were added meanwhile. Completion is handled in
    /// AddDeviceWithParameter_StateChanged_SetNewDevice.
    /// </summary>
    public void SetNewDevice(IQuaneVelCatalogueNode catnod, clsSemanticIdList idlist)
        {
        lock(m_IssueList)
            {
            m_IssueListSave = new List<clsIssueBase>(m_IssueList);
            m_IssueList.Clear();
            }
        ClearErrorLog();
        clsActionAddDeviceWithParameter action = new clsActionAddDeviceWithParameter(m_Addin, this, m_Parent.ProjectNode, catnod, idlist, false);
        action.StateChanged += m_CBAddDeviceWithParameter_StateChanged_SetNewDevice;
        m_ScanEngine.BlockUpdateOnAddNode = true;
        if(!action.StartAction())
            {
            action.StateChanged -= m_CBAddDeviceWithParameter_StateChanged_SetNewDevice;
            action.Dispose();
            m_ScanEngine.BlockUpdateOnAddNode = false;
            lock(m_IssueList)
                {
                if(m_IssueList.Count == 0 && m_IssueListSave != null)
                    {
                    m_IssueList.AddRange(m_IssueListSave);
                    m_ScanEngine.StartIssue(null);
                    }
                m_IssueListSave = null;
                }
            }
        }
    /// <summary>
    /// Device handlers move from the old project node to the new one. A null node becomes the host
    /// PC row with an empty system tag. A Device becomes ProjectDevice with no children, otherwise
    /// ProjectGateway. A Gateway becomes ProjectChannel. Any other project node type keeps the
    /// current node type. Scan states here are assigned directly, without events.
    /// </summary>
    public void SetProjectNodeInfo(IQuaneVelProjectNode node, bool addchannelflag)
        {
        if(m_ProjectNode != null && m_ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
            {
            m_ProjectNode.AddressEvent -= m_CBProjectNode_AddressEvent;
            m_ProjectNode.TagnameEvent -= m_CBProjectNode_TagnameEvent;
            }

        m_ProjectNode = node;
        if(node == null)
            {
            m_NodeType = enumTopologyNodeType.HostPc;
            m_DeviceTag = "HOST PC";
            m_SystemTag = "";
            }
        else
            {
            if(node != null)
                {
                m_SystemTag = node.Id;
                switch(node.NodeTyp)
                    {
                    case QuaneVelEnumProjectNodeTyp.Device:
                        {
                        m_ProjectNode.AddressEvent += m_CBProjectNode_AddressEvent;
                        m_ProjectNode.TagnameEvent += m_CBProjectNode_TagnameEvent;

                        m_InitialConnected = node.OnlineState == QuaneVelEnumNodeOnlineState.Online || 
                                node.OnlineState == QuaneVelEnumNodeOnlineState.OnlineForced;

                        if(node.Children.Count == 0)
                            m_NodeType = enumTopologyNodeType.ProjectDevice;
                        else
                            {
                            // For a single child, the gateway row itself stands for that child,
                            // and it is NotScanned while the child has no children.
                            if(node.Children.Count == 1)
                                {
                                IQuaneVelProjectNode childnode = node.Children[0];
                                m_NodeType = enumTopologyNodeType.ProjectGateway;
                                if(childnode.Children.Count == 0)
                                    m_ScanState = enumTopologyNodeScanState.NotScanned;
                                }
                            else
                                {
                                m_NodeType = enumTopologyNodeType.ProjectGateway;
                                // With several children, one topology row per child is added at
                                // the next level only when addchannelflag is set, as it is after
                                // SetNewDevice.
                                if(addchannelflag)
                                    {
                                    for(int n = 0; n < node.Children.Count; n++)
                                        m_ScanEngine.AddNode(this, new clsTopologyNode(m_Addin, m_ScanEngine, node.Children[n], this, m_TreeLevel + 1));
                                    }
                                }
                            }
                        break;
                        }
                    case QuaneVelEnumProjectNodeTyp.Gateway:
                        {
                        m_InitialConnected = node.OnlineState == QuaneVelEnumNodeOnlineState.Online ||
                                node.OnlineState == QuaneVelEnumNodeOnlineState.OnlineForced;
                        m_NodeType = enumTopologyNodeType.ProjectChannel;
                        if(node.Children.Count == 0)
                            m_ScanState = enumTopologyNodeScanState.NotScanned;
                        break;
                        }
                    }

                // The display fields are copied for every non-null node, whatever its type.
                m_DeviceAddress = node.Address;
                m_DeviceTag = node.Tagname;
                m_DeviceName = node.DeviceName;
                m_DeviceIcon = node.Icon;
                }
            }
        }
    /// <summary>
    /// Re-raises OnScanState only while a scan is active, so each progress report refreshes
    /// listeners.
    /// </summary>
    public void TriggerScanActive()
        {
        if(m_ScanState == enumTopologyNodeScanState.ScanActive)
            OnOnScanState();
        }
    #endregion

    #region Internal Methods
    /// <summary>
    /// The state changes to ScanActive first, which clears issues and the log, so issues added
    /// below survive. A previous scan action is disposed. A channel scans through its parent's
    /// project node. If BeginGetObjectPointer returns null, the scan ends at once with a
    /// ScanNotSupported issue, a log entry and OnScanFinished.
    /// </summary>
    internal void StartScan()
        {
        SetScanState(enumTopologyNodeScanState.ScanActive);
        if(m_ScanAction != null)
            {
            m_ScanAction.Dispose();
            m_ScanAction = null;
            }

        IQuaneVelProjectNode projnode = null;
        if(m_NodeType == enumTopologyNodeType.ProjectChannel)
            projnode = m_Parent.ProjectNode;
        else
            projnode = m_ProjectNode;

        if(projnode != null)
            {
            m_InvokeId = clsGuid.GetGuid(false);
            if(projnode.BeginGetObjectPointer(m_InvokeId, ProjectNode_GetObjectPointer, projnode) == null)
                {
                AddIssue(new clsIssueScanNotSupported(this));
                AddErrorLogEntry(enumErrorLogClass.ScanError, "IQuaneVelProjectNode->BeginGetObjectPointer returned null for DTM <" + projnode.Caption + ">");
                if(OnScanFinished != null)
                    OnScanFinished(this);
                }
            }
        }
    /// <summary>
    /// Only requests cancellation; ActionScan_StateChanged performs the cleanup and sets the final
    /// state.
    /// </summary>
    public void StopScan()
        {
        if(m_ScanAction != null)
            m_ScanAction.CancelAction();
        }
    #endregion

    #region Action Handling
    /// <summary>
    /// Shows a menu only while the engine runs neither an action nor a scan. Mark as not scanned is
    /// enabled for nodes with a project node that have been scanned, except Scanned devices and
    /// placeholders. Scan channel is offered for channels and single-child nodes while they are
    /// NotScanned. Scan device is offered for multi-child nodes when any child row is NotScanned.
    /// </summary>
    public void ShowContextMenu(Control parent, Point pos)
        {
        if(!m_ScanEngine.ActionActive && !m_ScanEngine.ScanActive)
            {
            ContextMenu conmenu = new ContextMenu();
            MenuItem subm;
            bool enabled = false;
            bool transferenabled = false;

        subm = new MenuItem(
            clsHelper.GetString(m_Addin, enumLanguageId.MenuMarkAsNotScanned));
        enabled = m_ScanState != enumTopologyNodeScanState.NotScanned && m_ProjectNode != null;
        if(enabled && m_ScanState == enumTopologyNodeScanState.Scanned)
            enabled = (m_NodeType != enumTopologyNodeType.ProjectDevice && m_NodeType != enumTopologyNodeType.ScanPlaceholder);
        subm.Enabled = enabled;
        subm.Click += NotScanned_Click;
        conmenu.MenuItems.Add(subm);

        // Scan channel item
        enabled = m_NodeType == enumTopologyNodeType.ProjectChannel;
        if(!enabled && m_ProjectNode != null)
            enabled = m_ProjectNode.Children.Count == 1;
        if(enabled)
            {
            subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuScanChannel));
            subm.Enabled = (m_ScanState == enumTopologyNodeScanState.NotScanned);
            subm.Click += ScanChannelNode_Click;
            conmenu.MenuItems.Add(subm);
            }
        else
            if(m_ProjectNode != null && m_ProjectNode.Children.Count > 1)
                {
                enabled = false;
                for(int n = 0; n < m_ProjectNode.Children.Count; n++)
                    {
                    clsTopologyNode node = m_ScanEngine.GetNode(m_ProjectNode.Children[n]);
                    if(node != null)
                        {
                        enabled = node.ScanState == enumTopologyNodeScanState.NotScanned;
                        if(enabled)
                            break;
                        }
                    }
                subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuScanDevice));
                subm.Enabled = enabled;
                subm.Click += ScanDeviceNode_Click;
                conmenu.MenuItems.Add(subm);
                }

            // Add a menu seperator
            subm = new MenuItem("-");
            conmenu.MenuItems.Add(subm);

            // check if the current node is a dtm
            enabled = m_ProjectNode != null && m_ProjectNode.NodeTyp != QuaneVelEnumProjectNodeTyp.Channel;
            transferenabled = enabled;
            if(transferenabled)
                transferenabled = m_ProjectNode.CatalogueObject.UseCaseSupported(QuaneVelEnumDeviceUseCase.Commissioning);
            // check if the current node is a device
            if(m_ProjectNode != null && m_ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                {
                // check if the node is replacable
                enabled = m_ProjectNode.CatalogueObject.UseCaseSupported(QuaneVelEnumDeviceUseCase.Replacing);
                if(enabled)
                    {
                    enabled = (m_ProjectNode.Children.Count) < 1;
                    if (enabled == false)
                        { 
                        //view whether donnodes are replacable
                        int pos1 = m_ScanEngine.GetNodePosition(this);
                        clsTopologyNode tempNode = null; 
                        enabled = true;
                        for (int n = pos1 + 1; n < m_ScanEngine.NodeListCount; n++)
                        {
                            tempNode = m_ScanEngine.NodeList[n];
                            if (tempNode.ProjectNode == null || tempNode.ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
                            {
                                enabled = false;
                                break;
                            }                                    
                            if (tempNode.TreeLevel <= m_TreeLevel)
                                break;

                        }
                    }

                }

                subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuExchangeDevice));
                subm.Click += ExchangeDevice_Click;
                subm.Enabled = enabled;
                conmenu.MenuItems.Add(subm);
                }
            subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuUploadDevice));
            subm.Click += UploadDevice_Click;
            subm.Enabled = transferenabled;
            conmenu.MenuItems.Add(subm);

            subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuDownloadDevice));
            subm.Click += DownloadDevice_Click;
            subm.Enabled = transferenabled;
            conmenu.MenuItems.Add(subm);

            // DTM functions
            enabled = m_ProjectNode != null && m_ProjectNode.NodeTyp != QuaneVelEnumProjectNodeTyp.Channel;
            subm = new MenuItem(clsHelper.GetString(m_Addin, enumLanguageId.MenuDTMFunctions));
            subm.Enabled = enabled;
            conmenu.MenuItems.Add(subm);
            if(enabled)
                {
                ReadOnlyCollection<QuaneVelMenuItem> col = null;
                QuaneVelMenuItem dtmmenu = null;
                IAsyncResult ar = m_ProjectNode.BeginGetMenu(QuaneVelEnumMenuTyp.Diagnosis, null, null);
                if(ar != null)
                    col = m_ProjectNode.EndGetMenu(ar);
                if(col != null && col.Count > 0)
                    {
                    Hashtable tab = new Hashtable();
                    for(int n = 0; n < col.Count; n++)
                        {
                        dtmmenu = col[n];
                        MenuItem menuitem = new MenuItem(dtmmenu.Caption);
                        menuitem.Checked = dtmmenu.Checked;
                        menuitem.Enabled = dtmmenu.Enabled;
                        menuitem.Tag = dtmmenu;
                        menuitem.Click += DTMMenu_Click;
                        if(dtmmenu.Parent == null)
                            subm.MenuItems.Add(menuitem);
                        else
                            {
                            if(tab.ContainsKey(dtmmenu.Parent.Id))
                                ((MenuItem)tab[dtmmenu.Parent.Id]).MenuItems.Add(menuitem);
                            }
                        tab.Add(dtmmenu.Id, menuitem);
                        }
                    }

                col = null;
                ar = m_ProjectNode.BeginGetMenu(QuaneVelEnumMenuTyp.Assets, null, null);
                if(ar != null)
                    col = m_ProjectNode.EndGetMenu(ar);
                if(col != null && col.Count > 0)
                    {
                    Hashtable tab = new Hashtable();
                    for(int n = 0; n < col.Count; n++)
                        {
                        dtmmenu = col[n];
                        MenuItem menuitem = new MenuItem(dtmmenu.Caption);
                        menuitem.Checked = dtmmenu.Checked;
                        menuitem.Enabled = dtmmenu.Enabled;
                        menuitem.Tag = dtmmenu;
                        menuitem.Click += DTMMenu_Click;
                        if(dtmmenu.Parent == null)
                            subm.MenuItems.Add(menuitem);
                        else
                            {
                            if(tab.ContainsKey(dtmmenu.Parent.Id))
                                ((MenuItem)tab[dtmmenu.Parent.Id]).MenuItems.Add(menuitem);
                            }
                        tab.Add(dtmmenu.Id, menuitem);
                        }
                    }
                }

            conmenu.Show(parent, pos);
            }
        }
    /// <summary>
    /// If the action does not start, the handler is detached and the action is disposed here;
    /// otherwise ActionExchangeNode_StateChanged does this.
    /// </summary>
    private void ExchangeDevice_Click(object sender, EventArgs e)
        {
        clsActionExchangeNode action = new clsActionExchangeNode(Addin, m_ProjectNode, m_ScanEngine, m_Parent);
        action.StateChanged += ActionExchangeNode_StateChanged;
        if(!action.StartAction())
            {
            action.StateChanged -= ActionExchangeNode_StateChanged;
            action.Dispose();
            }
        }
    private void UploadDevice_Click(object sender, EventArgs e)
        {
        clsActionUploadNodeWithConnect action = new clsActionUploadNodeWithConnect(Addin, m_ProjectNode);
        action.StateChanged += ActionUploadDownload_StateChanged;
        if (!action.StartAction())
            {
            action.StateChanged -= ActionUploadDownload_StateChanged;
            action.Dispose();
            }
        }
    private void DownloadDevice_Click(object sender, EventArgs e)
        {
        clsActionDownloadNodeWithConnect action = new clsActionDownloadNodeWithConnect(Addin, m_ProjectNode);
        action.StateChanged += ActionUploadDownload_StateChanged;
        if(!action.StartAction())
            {
            action.StateChanged -= ActionUploadDownload_StateChanged;
            action.Dispose();
            }
        }
    /// <summary>
    /// The channel item and the device item both start an engine scan rooted at this node.
    /// </summary>
    private void ScanChannelNode_Click(object sender, EventArgs e)
        {
        m_ScanEngine.StartScan(this, true);
        }
    private void ScanDeviceNode_Click(object sender, EventArgs e)
        {
        m_ScanEngine.StartScan(this, true);
        }
    /// <summary>
    /// Runs a verbose Scan-mode reset with a state update. No callback is passed, so the outcome is
    /// not collected.
    /// </summary>
    private void NotScanned_Click(object sender, EventArgs e)
        {
        BeginSetNotScanned(true, enumScanMode.Scan, true, null, null);
        }
    /// <summary>
    /// Items with a UI go through the engine as a ShowDtmUi issue. Items without a UI run directly
    /// as a project node action on the UI kernel.
    /// </summary>
    private void DTMMenu_Click(object sender, EventArgs e)
        {
        QuaneVelMenuItem dtmmenu = ((MenuItem)sender).Tag as QuaneVelMenuItem;
        if(dtmmenu != null)
            {
            if(dtmmenu.HasUi)
                m_ScanEngine.StartIssue(new clsIssueShowDtmUi(this, m_ProjectNode, dtmmenu.UiTyp, dtmmenu.UiTypInfo));
            else
                {
                ((IQuaneVelUIKernelAction)m_Addin.UIKernel).BeginDoProjectNodeAction(clsGuid.GetGuid(false), m_ProjectNode, dtmmenu.UiTyp, dtmmenu.UiTypInfo, true, null, null);
                }
            }
        }
    /// <summary>
    /// On any terminal state, the action is detached and disposed.
    /// </summary>
    private void ActionUploadDownload_StateChanged(object sender, enumActionState newstate)
        {
        switch(newstate)
            {
            case enumActionState.Done:
            case enumActionState.Canceled:
            case enumActionState.Failed:
                clsBaseAction action = sender as clsBaseAction;
                if(action != null)
                    {
                    action.StateChanged -= ActionUploadDownload_StateChanged;
                    action.Dispose();
                    }
                break;
            }
        }
    /// <summary>
    /// Done starts the removal of the disconnected devices and passes along the same async result
    /// in Tag. Cancel becomes a user-cancel exception, and Failed uses the action's own exception.
    /// The async result completes here only when there is an error; otherwise the remove handler
    /// completes it.
    /// </summary>
    private void ActionDisconnectNodes_StateChanged(object sender, enumActionState newstate)
        {
        clsActionDisconnectNodes action = (clsActionDisconnectNodes)sender;
        Exception exception = null;
        switch(newstate)
            {
            case enumActionState.Done:
                {
                clsActionRemoveDevices remact = new clsActionRemoveDevices(m_Addin, action.DeviceList.ToArray());
                remact.Tag = action.Tag;
                remact.StateChanged += m_CBActionRemoveDevices_StateChanged;
                if(!m_ScanEngine.StartAction(remact))
                    {
                    remact.StateChanged -= m_CBActionRemoveDevices_StateChanged;
                    exception = new QuaneVelException("clsScanEngine->StartAction failed.");
                    }
                break;
                }
            case enumActionState.Canceled:
                exception = new QuaneVelExceptionUserCancel("Disconnect devices canceled");
                break;
            case enumActionState.Failed:
                exception = action.Exception;
                break;
            }
        if(exception != null)
            {
            AsyncResultNoResult ar = (AsyncResultNoResult)action.Tag;
            action.StateChanged -= m_CBActionDisconnectNodes_StateChanged;
            ar.SetAsCompleted(exception, false);
            }
        }
    /// <summary>
    /// On Done, a non-channel node resets the channel rows that directly follow it (stopping at the
    /// first non-channel row) and then resets itself. Every terminal state completes the async
    /// result carried in Tag, with an exception on cancel or failure.
    /// </summary>
    private void ActionRemoveDevices_StateChanged(object sender, enumActionState newstate)
        {
        clsActionRemoveDevices action = (clsActionRemoveDevices)sender;
        bool complete = false;
        Exception exception = null;
        switch(newstate)
            {
            case enumActionState.Done:
                if(m_NodeType != enumTopologyNodeType.ProjectChannel)
                    {
                    int index = m_ScanEngine.GetNodePosition(this);
                    if(index >= 0)
                        {
                        for(int n = index + 1; n < m_ScanEngine.NodeListCount; n++)
                            {
                            clsTopologyNode childnode = m_ScanEngine.GetNode(n);
                            if(childnode.NodeType != enumTopologyNodeType.ProjectChannel)
                                break;
                            childnode.SetScanState(enumTopologyNodeScanState.NotScanned);
                            }
                        }
                    }
                SetScanState(enumTopologyNodeScanState.NotScanned);
                complete = true;
                break;
            case enumActionState.Canceled:
                exception = new QuaneVelExceptionUserCancel("Remove devices canceled");
                complete = true;
                break;
            case enumActionState.Failed:
                exception = action.Exception;
                complete = true;
                break;
            }
        if(complete)
            {
            AsyncResultNoResult ar = (AsyncResultNoResult)action.Tag;
            action.StateChanged -= m_CBActionRemoveDevices_StateChanged;
            ar.SetAsCompleted(exception, false);
            }
        }
    /// <summary>
    /// On a terminal state, the action reference is cleared and the action is detached and
    /// disposed. Cancel gives NotScanned, and recorded issues give Issue. Otherwise the state
    /// before the scan is restored, with NotScanned becoming Scanned. For example, a Scanned node
    /// rescanned without issues returns to Scanned.
    /// </summary>
    private void ActionScan_StateChanged(object sender, enumActionState newstate)
        {
        switch(newstate)
            {
            case enumActionState.Done:
            case enumActionState.Canceled:
            case enumActionState.Failed:
                clsActionScanBase action = sender as clsActionScanBase;
                if(action != null)
                    {
                    m_ScanAction = null;
                    action.StateChanged -= ActionScan_StateChanged;
                    action.ScanProgress -= ActionScan_OnScanProgress;
                    action.Dispose();
                    }
                if(newstate == enumActionState.Canceled)
                    SetScanState(enumTopologyNodeScanState.NotScanned);
                else
                    {
                    if(m_IssueList.Count > 0)
                        SetScanState(enumTopologyNodeScanState.Issue);
                    else
                        {
                        if(m_PrevState == enumTopologyNodeScanState.NotScanned)
                            SetScanState(enumTopologyNodeScanState.Scanned);
                        else
                            SetScanState(m_PrevState);
                        }
                    }
                if(OnScanFinished != null)
                    OnScanFinished(this);
                break;
            }
        }
    /// <summary>
    /// Refreshes the active-state display first, then forwards the progress with this node as the
    /// source.
    /// </summary>
    private void ActionScan_OnScanProgress(object source, clsTopologyNode node, int progress, string msg)
        {
        TriggerScanActive();
        if(ScanProgress != null)
            ScanProgress(this, node, progress, msg);
        }   
    /// <summary>
    /// The trace string records the last step reached, so an exception report shows where the
    /// handler stopped.
    /// </summary>
    private void AddDeviceWithParameter_StateChanged_SetNewDevice(object sender, enumActionState newstate)
        {
        string trace = "0";

        try
            {
            PWDebug.TraceIn();

            clsActionAddDeviceWithParameter action = sender as clsActionAddDeviceWithParameter;
            string f = "";
            if(action != null && (action.NewDevice != null))
                f = action.NewDevice.Caption;
            else
                f = "no device";
            PWDebug.ShowData(0, "AddDeviceWithParameter_StateChanged_SetNewDevice newstate=" + newstate.ToString() + " Device=" + f);
            switch(newstate)
                {
                case enumActionState.Done:
                    trace = "1";
                    // With addchannelflag true, a multi-channel device also gets one child row per
                    // channel.
                    SetProjectNodeInfo(action.NewDevice, true);
                    trace = "2";
                    if(m_IssueList.Count == 0)
                        {
                        trace = "2.1";
                        // Without issues, nodes other than ProjectDevice with at most one child
                        // wait as NotScanned, and the rest count as Scanned.
                        if((m_NodeType != enumTopologyNodeType.ProjectDevice) && m_ProjectNode.Children.Count <= 1)
                            SetScanState(enumTopologyNodeScanState.NotScanned);
                        else
                            SetScanState(enumTopologyNodeScanState.Scanned);
                        }
                    else
                        {
                        trace = "2.2";
                        SetScanState(enumTopologyNodeScanState.Issue);
                        }
                    trace = "3";
                    lock(m_IssueList)
                        {
                        m_IssueListSave = null;
                        }
                    trace = "4";
                    // The action's new issue is added after the state is set, so a NotScanned
                    // reset cannot clear it.
                    if(action.NewNodeIssue != null)
                        AddIssue(action.NewNodeIssue);
                    trace = "5";
                    action.StateChanged -= m_CBAddDeviceWithParameter_StateChanged_SetNewDevice;
                    action.Dispose();
                    trace = "6";
                    if(m_ScanEngine != null)
                        m_ScanEngine.BlockUpdateOnAddNode = false;
                    trace = "7";
                    break;
                case enumActionState.Canceled:
                case enumActionState.Failed:
                    action.StateChanged -= m_CBAddDeviceWithParameter_StateChanged_SetNewDevice;
                    action.Dispose();
                    // The engine is read once into a local, and the saved issues are restored only
                    // if the list is still empty.
                    clsScanEngine scanengine = m_ScanEngine;
                    lock(m_IssueList)
                        {
                        if(m_IssueList.Count == 0 && m_IssueListSave != null)
                            {
                            m_IssueList.AddRange(m_IssueListSave);
                            if(scanengine != null)
                                scanengine.StartIssue(null);
                            }
                        m_IssueListSave = null;
                        }
                    if(scanengine != null)
                        scanengine.BlockUpdateOnAddNode = false;
                    break;
                }
            PWDebug.TraceOut();
            }
        catch(Exception exc)
            {
            PWDebug.ShowException(exc, newstate.ToString() + " " + trace);
            }
        }
    /// <summary>
    /// On any terminal state, a new device produced by the exchange gets a topology row one level
    /// below the action's parent node, and the action is disposed.
    /// </summary>
    private void ActionExchangeNode_StateChanged(object sender, enumActionState newstate)
        {
        clsActionExchangeNode action = sender as clsActionExchangeNode;
        switch(newstate)
            {
            case enumActionState.Done:
            case enumActionState.Canceled:
            case enumActionState.Failed:
                action.StateChanged -= ActionExchangeNode_StateChanged;
                if(action.NewDevice != null)
                    action.ScanEngine.AddNode(action.ParentNode, new clsTopologyNode(action.Addin, action.ScanEngine, action.NewDevice, action.ParentNode, action.ParentNode.TreeLevel + 1));
                action.Dispose();
                break;
            }
        }
    /// <summary>
    /// Only a real change updates m_PrevState and runs the side effects. NotScanned clears issues,
    /// resets NodeAddedByLastScan, clears the log and notifies the engine. ScanActive clears issues
    /// and the log. For example, Scanned to Scanned changes nothing but still raises the event.
    /// </summary>
    public void SetScanState(enumTopologyNodeScanState scanstate) 
        {
        bool changed = false;
        lock(m_LockObject)
            {
            if(m_ScanState != scanstate) 
                {
                m_PrevState = m_ScanState;
                m_ScanState = scanstate;
                changed = true;
                }
            }
        if(changed)
            {
            switch(scanstate)
                {
                case enumTopologyNodeScanState.NotScanned:
                    lock(m_IssueList)
                        {
                        m_IssueList.Clear();
                        }
                    NodeAddedByLastScan = false;
                    ClearErrorLog();
                    m_ScanEngine.NodeStateChangedToNotScanned(this);
                    break;
                case enumTopologyNodeScanState.ScanActive:
                    lock(m_IssueList)
                        {
                        m_IssueList.Clear();
                        }
                    ClearErrorLog();
                    break;
                }
            }
        OnOnScanState();                                    // we always fire the scan state event
        }
    /// <summary>
    /// Only an issue in the Changed state affects the node, moving it to Changed.
    /// </summary>
    public void OnIssueStateChange(clsIssueBase issue)
        {
        if(issue.State == enumIssueState.Changed)
            SetScanState(enumTopologyNodeScanState.Changed);
        }
    #endregion

    #region Event Handling
    /// <summary>
    /// The handlers are attached only to Device project nodes. They copy the current value through
    /// the setters, which raise this node's change events.
    /// </summary>
    private void ProjectNode_TagnameEvent(object sender, QuaneVelEventBaseArgs e)
        {
        DeviceTag = m_ProjectNode.Tagname;
        }
    private void ProjectNode_AddressEvent(object sender, QuaneVelEventBaseArgs e)
        {
        DeviceAddress = m_ProjectNode.Address;
        }
    #endregion

    #region Async Callback
    /// <summary>
    /// Completes the request made in StartScan. An object that is an IDtmChannel and also a Jigfdt
    /// IDtm or IDtm2 gets an FDT121 scan action. An Fdt.Dtm.IDtm with channels gets an FDT20 scan
    /// action. Any other object is released again. Every failure ends with a ScanNotSupported
    /// issue, a log entry and OnScanFinished.
    /// </summary>
    private void ProjectNode_GetObjectPointer(IAsyncResult result)
        {
        object dtmobject = null;
        string errormsg = "";
        try
            {
            IQuaneVelProjectNode projnode = result.AsyncState as IQuaneVelProjectNode;
            if(projnode != null)
                {
                try
                    {
                        dtmobject = projnode.EndGetObjectPointer(result);
                        if(dtmobject == null)
                            errormsg = "GetObjectPointer failed";
                    }
                catch(Exception ex)
                    {
                    errormsg = "GetObjectPointer Exception: " + ex.Message;
                    }
                }
            else
                errormsg = "GetObjectPointer failed";

                if(dtmobject != null)
                    {
                    // The Jigfdt channel combination is tested before the Fdt.Dtm interface, so an
                    // object that matches both gets the FDT121 action.
                    if(dtmobject is IDtmChannel && (dtmobject is Jigfdt.Fdt100.IDtm || dtmobject is Jigfdt.Fdt100.IDtm2))
                        m_ScanAction = new clsActionScanFDT121(m_Addin, this, projnode, dtmobject as IDtmChannel);
                    else if(dtmobject is Fdt.Dtm.IDtm)
                        {
                        Fdt.Dtm.IDtm dtm20object = dtmobject as Fdt.Dtm.IDtm;
                        if(dtm20object.Channels != null)
                            m_ScanAction = new clsActionScanFDT20(m_Addin, this, projnode, dtm20object.Channels);
                        else
                            errormsg = "FDT 2.0 Dtm does not support IChannels";
                        }
                    if(m_ScanAction != null)
                        {
                        m_ScanAction.StateChanged += ActionScan_StateChanged;
                        m_ScanAction.ScanProgress += ActionScan_OnScanProgress;
                        m_ScanAction.StartAction();
                        }
                    else
                        {
                        if(errormsg == "")
                            errormsg = "GetObjectPointer Invalid object type";
                        // No scan action could be built, so the pointer is released and dtmobject
                        // is cleared to send control into the failure block below.
                        projnode.BeginReleaseObjectPointer(clsGuid.GetGuid(false), null, null);
                        dtmobject = null;
                        }
                    }
                }
        catch(Exception exc)
            {
            errormsg = "ProjectNode_GetObjectPointer Exception: " + exc.Message;
            dtmobject = null;
            }
            if(dtmobject == null)
                {
                AddIssue(new clsIssueScanNotSupported(this));
                if(errormsg != "")
                    AddErrorLogEntry(enumErrorLogClass.ErrorLog, errormsg);
                else
                    AddErrorLogEntry(enumErrorLogClass.ScanError, clsHelper.GetString(m_Addin, enumLanguageId.ScanStartNotSupportedDeviceType));
                if(OnScanFinished != null)
                    OnScanFinished(this);
                }
        }
    #endregion
    }
}
