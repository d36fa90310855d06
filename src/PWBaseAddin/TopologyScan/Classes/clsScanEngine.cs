/*
 * Keeps a flat, depth-first list of topology nodes that mirrors the project tree, each tagged with
 * its tree level, and runs a scan over a chosen subset of them one node at a time. StartScan fills
 * a scan list; ScanNextNode starts one node, and that node's scan-finished event calls
 * ScanNextNode again, which may first disconnect the previous device and then pick the same next
 * entry again. Entries under a parent in the Issue state are skipped. When the list runs out,
 * OnScanFinished fires, and devices now online that were not online when the engine was built are
 * disconnected in a chain of actions. Project add/remove events and error-handler events keep the
 * list and the nodes' error logs in step, while m_LockObject guards the scan list and its index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

using PWBaseAddin.BaseClasses;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;

using PWID.Classes;
using PWID.Enumerations;
using PWID.EventArgs;
using PWID.Interfaces;

using PWUtil5;


namespace PWBaseAddin.TopologyScan.Classes
{
  public class clsScanEngine : clsPWBaseClass, IScanEngineConnectHandler
  {
    /// <summary>
    /// Ids of the devices that were online or partially online when the engine was built. Each Id
    /// is stored as both key and value, so the table works as a set. The end-of-scan pass leaves
    /// these devices connected.
    /// </summary>
    private System.Collections.Hashtable m_ConnectedProjectIdCol = null;
    /// <summary>
    /// Devices still waiting to be disconnected after a scan, taken from the front. The field is
    /// null when nothing is pending, and the chain stops once it is null.
    /// </summary>
    private List<IQuaneVelProjectNode> m_DisconnectProjectNodeList = null;

    private clsPWBaseAddin m_Addin = null;

    /// <summary>
    /// The one action started through StartAction. While it is non-null, further StartAction calls
    /// return false.
    /// </summary>
    private clsBaseAction m_ActiveAction = null;
    private IQuaneVelProject m_Project = null;
    private IQuaneVelSystemInformation m_QuaneVel = null;
    /// <summary>
    /// Each node is followed directly by its descendants, which have higher TreeLevel values.
    /// GetChildren, AddNode and the project-remove handler find a subtree by scanning forward until
    /// the level drops back.
    /// </summary>
    private List<clsTopologyNode> m_NodeList = new List<clsTopologyNode>();
    /// <summary>
    /// Null whenever no scan runs, which is what ScanActive tests. It is set to null when the
    /// entries run out or when StopScan is called.
    /// </summary>
    private List<clsTopologyNode> m_ScanList = null;
    /// <summary>
    /// Position in m_ScanList of the node being scanned. It is -1 before the first node is picked.
    /// It is decremented so that the next advance picks an entry again, or to keep it aligned when
    /// earlier entries are removed.
    /// </summary>
    private int m_ScanListCurrentIndex = 0;
    private enumScanMode m_ScanMode = enumScanMode.Scan;
    private bool m_IssueHandling = true;
    /// <summary>
    /// When true, both the project add handler and the project remove handler ignore their events.
    /// </summary>
    private bool m_BlockUpdateOnAddNode = false;
    private IQuaneVelErrorHandler m_PWErrHdl = null;
    /// <summary>
    /// DateTime.MinValue means no timestamp has been taken yet, and TriggerSafeCopy treats that
    /// first pass differently.
    /// </summary>
    private DateTime m_LastSafeCopy = DateTime.MinValue;
    private QuaneVelEnumProjectViewSort m_ProjectViewSortType = QuaneVelEnumProjectViewSort.ByProjectTree;
    /// <summary>
    /// Chosen anew by each StartScan call. It defaults to this engine, through its explicit
    /// IScanEngineConnectHandler members.
    /// </summary>
    private IScanEngineConnectHandler m_ConnectHandler = null;
    private bool m_DoSafeCopy = true;

    /// <summary>
    /// Starts as true and is overwritten only when the addin implements IAddinTopologyExtension.
    /// </summary>
    protected bool m_AutoDisconnectAfterScan = true;



    public clsScanEngine(clsPWBaseAddin addin, IQuaneVelProjectNode rootnode, bool issuehandling, bool supportupdatemanagercatalog = false, QuaneVelEnumProjectViewSort projectviewsorttype = QuaneVelEnumProjectViewSort.ByProjectTree)
    {
      // When the addin does not implement the extension, AutoDisconnectAfterScan and DoSafeCopy
      // both keep their default of true.
      IAddinTopologyExtension addinextension = addin as IAddinTopologyExtension;

      this.m_Addin = addin;

      m_ConnectedProjectIdCol = new System.Collections.Hashtable();

      m_QuaneVel = addin.UIKernel.SystemInformation;

      m_IssueHandling = issuehandling;
      this.SupportUpdateManagerCatalog = supportupdatemanagercatalog;

      m_ProjectViewSortType = projectviewsorttype;

      if (addinextension != null)
      {
        m_AutoDisconnectAfterScan = addinextension.AutoDisconnectAfterScan;
        m_DoSafeCopy = addinextension.DoSafeCopy;
      }

      // With no project loaded, no project events are hooked, and the list holds only the
      // rootnode, if one was given.
      m_Project = addin.UIKernel.QuaneVelKernel.Project;
      if (m_Project != null)
      {
        m_Project.RemoveProjectNodeEvent += Project_RemoveProjectNodeEvent;
        m_Project.AddProjectNodeEvent += Project_AddProjectNodeEvent;
      }


      List<IQuaneVelProjectNode> nodelist = new List<IQuaneVelProjectNode>();

      if (rootnode != null)
      {
        nodelist.Add(rootnode);
      }

      // Records the devices that are already online so the end-of-scan auto-disconnect leaves them
      // connected. A duplicate Id would throw from Hashtable.Add. With no rootnode, only devices
      // without parents become roots. Without a loaded project there is nothing to record.
      for (int i = 0; m_Project != null && i < m_Project.Collection.Count; i++)
      {
        IQuaneVelProjectNode node = m_Project.Collection[i];
        if (node.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
        {
          if (node.OnlineState == QuaneVelEnumNodeOnlineState.Online
            || node.OnlineState == QuaneVelEnumNodeOnlineState.PartialOnline)
          {
            string id = node.Id;
            m_ConnectedProjectIdCol.Add(id, id);
          }

          if (rootnode == null && node.Parents.Count == 0)
          {
            nodelist.Add(node);
          }
        }
      }

      // A null parent makes NodeAdd insert at index 0 on level 1 and recurse down through all
      // descendants.
      NodeAdd(null, nodelist);



      // The error handler is hooked only after the list is built, because PWErrHdl_AddEvent
      // searches m_NodeList.
      m_PWErrHdl = m_Addin.UIKernel.QuaneVelKernel.ErrorHandler;
      if (m_PWErrHdl != null)
      {
        m_PWErrHdl.AddEvent += PWErrHdl_AddEvent;
      }
    }


    /// <summary>
    /// Nodes are disposed and events unhooked only when disposing is true. The references are
    /// cleared in both cases.
    /// </summary>
    protected override bool Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_NodeList != null)
        {
          foreach (clsTopologyNode entry in m_NodeList)
          {
            entry.Dispose();
          }
        }

        if (m_Project != null)
        {
          m_Project.RemoveProjectNodeEvent -= Project_RemoveProjectNodeEvent;
          m_Project.AddProjectNodeEvent -= Project_AddProjectNodeEvent;
        }

        if (m_PWErrHdl != null)
        {
          m_PWErrHdl.AddEvent -= PWErrHdl_AddEvent;
        }
      }
      m_NodeList = null;
      m_Project = null;
      m_ScanList = null;
      m_QuaneVel = null;
      m_PWErrHdl = null;
      m_DisconnectProjectNodeList = null;

      return base.Dispose(disposing);
    }


    public bool AutoDisconnectAfterScan
    {
      get { return m_AutoDisconnectAfterScan; }
    }


    #region "Properties"


    /// <summary>
    /// OnActionActiveChange gets true when StartAction takes an action and false when that action
    /// fails to start or reaches Aborted, Cancelled or Successful.
    /// </summary>
    public event DelegateOnActionActiveChange OnActionActiveChange;
    public event DelegateOnNodeAction OnNodeRemoved;
    public event DelegateOnNodeAction OnNodeAdded;
    public event DelegateOnDoIssue OnStartIssue;
    public event DelegateOnScanStarted OnScanStarted;
    public event DelegateOnScanFinished OnScanFinished;
    public event DelegateOnNodeAction OnScanNodeStart;
    public event DelegateOnNodeAction OnNodeStateChangedToNotScanned;

    /// <summary>
    /// Despite the name, this flag blocks both the add handler and the remove handler.
    /// </summary>
    internal bool BlockUpdateOnAddNode
    {
      get { return m_BlockUpdateOnAddNode; }
      set { m_BlockUpdateOnAddNode = value; }
    }

    public clsPWBaseAddin Addin
    {
      get { return m_Addin; }
    }

    /// <summary>
    /// True from a successful StartAction until the action's BeforeStateChanged reports a terminal
    /// state.
    /// </summary>
    public bool ActionActive
    {
      get { return m_ActiveAction != null; }
    }

    /// <summary>
    /// Uses the List indexer, so an index outside 0..NodeListCount-1 throws.
    /// </summary>
    public clsTopologyNode GetNode(int index)
    {
      return m_NodeList[index];
    }

    /// <summary>
    /// Compares ProjectNode by reference and returns the first match, or null when no node wraps
    /// that project node.
    /// </summary>
    public clsTopologyNode GetNode(IQuaneVelProjectNode prjnod)
    {
      clsTopologyNode ret = null;

      clsTopologyNode node = null;
      for (int i = 0; i < m_NodeList.Count; i++)
      {
        node = m_NodeList[i];
        if (node.ProjectNode == prjnod)
        {
          ret = node;
          break;
        }
      }
      return ret;
    }

    public bool IssueHandling
    {
      get { return m_IssueHandling; }
    }


    /// <summary>
    /// Returns the live list, not a copy. Changes made through it raise no OnNodeAdded or
    /// OnNodeRemoved.
    /// </summary>
    public List<clsTopologyNode> NodeList
    {
      get { return m_NodeList; }
    }


    public int NodeListCount
    {
      get { return m_NodeList.Count; }
    }


    public bool ScanActive
    {
      get { return m_ScanList != null; }
    }


    /// <summary>
    /// StartScan sets this only after it raises OnScanStarted. The value stays in place after the
    /// scan ends.
    /// </summary>
    public enumScanMode ScanMode
    {
      get
      {
        return m_ScanMode;
      }
    }

    public bool SupportUpdateManagerCatalog
    {
      get;
      private set;
    }

    #endregion




    /// <summary>
    /// Starts a project save at most about once a minute, and only when m_DoSafeCopy is set. The
    /// window restarts only when it has expired. Example: calls at 0 s (first pass, only stamps the
    /// time), 30 s (nothing), 70 s (save, stamp moves to 70 s) and 100 s (nothing). The save is
    /// skipped when the kernel does not implement IQuaneVelAction.
    /// </summary>
    public void TriggerSafeCopy()
    {
      if (m_DoSafeCopy)
      {
        bool doit = false;
        if ((DateTime.Now - m_LastSafeCopy).TotalSeconds > 60)
        {
          doit = true;

          if (m_LastSafeCopy == DateTime.MinValue)
          {
            doit = false;
          }

          m_LastSafeCopy = DateTime.Now;
        }

        if (doit)
        {
          IQuaneVelAction ac = m_Addin.UIKernel.QuaneVelKernel as IQuaneVelAction;
          if (ac != null)
          {
            ac.BeginSaveProject(clsGuid.GetGuid(false), "", true, null, null);
          }
        }
      }
    }


    /// <summary>
    /// Guards m_ScanList and m_ScanListCurrentIndex. Events are raised and actions started outside
    /// the lock.
    /// </summary>
    private object m_LockObject = new object();

    #region "protected scan functions"


    /// <summary>
    /// Decides whether one node joins the scan list. ProjectDevice nodes are never added here. A
    /// node is a candidate when it is NotScanned, or when it is a ProjectChannel in the Changed
    /// state. A candidate gateway whose first entry from GetChildren(true) is a channel is dropped,
    /// so its channels are scanned instead. A Changed gateway is added only when the entry after it
    /// in the flat list is not its child. Example: Changed gateway at index 5 with its own channel
    /// at index 6 is skipped; if index 6 has another parent, it is added. A gateway in last place
    /// is never added.
    /// </summary>
    private void AddNodeToScanList(clsTopologyNode node)
    {
      bool addnode = false;

      if (node.NodeType != enumTopologyNodeType.ProjectDevice
        && (node.ScanState == enumTopologyNodeScanState.NotScanned
          || (node.ScanState == enumTopologyNodeScanState.Changed
            && node.NodeType == enumTopologyNodeType.ProjectChannel)
          ))
      {
        addnode = true;
      }

      if (!addnode)
      {
        // Runs only for nodes that failed the first test, so NotScanned gateways never reach this
        // check.
        if (node.ScanState == enumTopologyNodeScanState.Changed && node.NodeType == enumTopologyNodeType.ProjectGateway)
        {
          int cpos = GetNodePosition(node);
          if (cpos + 1 < NodeListCount)
          {
            if (GetNode(cpos + 1).Parent != node)
            {
              addnode = true;
            }
          }
        }
      }
      else
      {
        if (node.NodeType == enumTopologyNodeType.ProjectGateway)
        {
          List<clsTopologyNode> children = node.GetChildren(true);
          if (children.Count > 0 && children[0].NodeType == enumTopologyNodeType.ProjectChannel)
          {
            addnode = false;
          }
        }
      }
      if (addnode)
      {
        m_ScanList.Add(node);
      }
    }

    /// <summary>
    /// Sorts the project nodes by the view sort and inserts them as one block right after parent,
    /// or at index 0 for a null parent, all on the parent's level plus one. It then recurses into
    /// each new node in order. Each recursion inserts right after its own node and pushes the later
    /// siblings down, which keeps the list depth-first. Example: siblings A, B get A's children
    /// between A and B.
    /// </summary>
    private void NodeAdd(clsTopologyNode parent, IList<IQuaneVelProjectNode> nodelist)
    {
      List<clsTopologyNode> nodelistchilds = new List<clsTopologyNode>();

      if (nodelist != null && nodelist.Count > 0)
      {
        IList<IQuaneVelProjectNode> _nodelist = QuaneVelHelperProjectViewSort.GetSortedList(m_ProjectViewSortType, nodelist);

        int insertindex = 0;
        if (parent != null)
        {
          insertindex = m_NodeList.IndexOf(parent) + 1;
        }

        foreach (IQuaneVelProjectNode childnode in _nodelist)
        {
          // Root entries get level 1, so GetChildren(null) finds them with its default level.
          int prjlvl = ((parent == null) ? 1 : parent.TreeLevel + 1);

          clsTopologyNode newnode = new clsTopologyNode(m_Addin, this, childnode, parent, prjlvl);

          nodelistchilds.Add(newnode);

          m_NodeList.Insert(insertindex, newnode);
          insertindex++;
        }
      }

      foreach (clsTopologyNode newnode in nodelistchilds)
      {
        List<IQuaneVelProjectNode> nodelist2 = new List<IQuaneVelProjectNode>();

        // A device with exactly one child gets no entry for that child. The child's own children
        // are attached directly below the device, one level under it.
        if (newnode.ProjectNode.Children.Count == 1 && newnode.ProjectNode.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
        {
          foreach (IQuaneVelProjectNode pn1 in newnode.ProjectNode.Children)
          {
            foreach (IQuaneVelProjectNode pn2 in pn1.Children)
            {
              nodelist2.Add(pn2);
            }
          }
        }
        else
        {
          foreach (IQuaneVelProjectNode pn in newnode.ProjectNode.Children)
          {
            nodelist2.Add(pn);
          }
        }

        if (nodelist2.Count > 0)
        {
          NodeAdd(newnode, nodelist2);
        }
      }
    }





    /// <summary>
    /// Takes the first pending device and sets the list to null once it is empty, before any action
    /// starts. An online or partially online device gets a disconnect action whose terminal state
    /// calls back here. Any other device is skipped by calling this again at once, so the call
    /// nests once for each offline entry in a row.
    /// </summary>
    private void DisconnectNextProjectNode()
    {
      if (m_DisconnectProjectNodeList != null)
      {

        IQuaneVelProjectNode node = m_DisconnectProjectNodeList[0];
        m_DisconnectProjectNodeList.Remove(node);

        if (m_DisconnectProjectNodeList.Count == 0)
        {
          m_DisconnectProjectNodeList = null;
        }

        if (node.OnlineState == QuaneVelEnumNodeOnlineState.Online
          || node.OnlineState == QuaneVelEnumNodeOnlineState.PartialOnline)
        {
          clsBaseAction action = new clsActionDisconnectNode(m_Addin, node, false);

          action.StateChanged += ActionNodeListDisconnect_StateChanged;
          action.StartAction();
        }
        else
        {
          DisconnectNextProjectNode();
        }
      }
    }



    /// <summary>
    /// Advances the scan by one step. disconnectprev is true only when a node has just finished
    /// scanning. The previous entry may be handed to the connect handler for disconnection. In that
    /// case the index is stepped back and the disconnect action's terminal state calls
    /// ScanNextNode(false), which advances to the same next entry again and starts it. Once no
    /// entry is left, OnScanFinished fires, and the handler may request the end-of-scan disconnect
    /// pass.
    /// </summary>
    private void ScanNextNode(bool disconnectprev)
    {
      bool doit = false;
      clsTopologyNode prevnode = null;
      clsTopologyNode currentnode = null;

      IQuaneVelProjectNode disconnectprjnode = null;

      lock (m_LockObject)
      {
        if (m_ScanList != null)
        {
          // -1 only before the first node is picked, so the first call has no previous node.
          if (m_ScanListCurrentIndex >= 0)
          {
            prevnode = m_ScanList[m_ScanListCurrentIndex];
          }

          m_ScanListCurrentIndex++;

          do
          {
            // Entries skipped because an ancestor has an Issue still use up their index.
            if (m_ScanList.Count <= m_ScanListCurrentIndex)
            {
              break;
            }

            currentnode = m_ScanList[m_ScanListCurrentIndex];

            if (currentnode != null)
            {
              //issue check
              //can be done thru checking for scanstate enumTopologyNodeScanState.Issue
              //for all parents of this node, because that means it cannot be scanned since there was already
              //an issue for its parent
              clsTopologyNode parentnode = null;

              parentnode = currentnode.Parent;

              while (parentnode != null)
              {
                if (parentnode.ScanState == enumTopologyNodeScanState.Issue)
                {
                  currentnode = null;
                  break;
                }

                parentnode = parentnode.Parent;
              }
            }

            if (currentnode != null)
            {
              break;
            }

            m_ScanListCurrentIndex++;
          } while (currentnode == null);

          // Running out of entries ends the scan here, so ScanActive is false before
          // OnScanFinished fires.
          if (currentnode == null)
          {
            m_ScanList = null;
          }




          if (disconnectprev)
          {
            // From here on, prevnode holds the handler's choice, which may be null. That value is
            // also what ScanFinishAutoDisconnect receives on this call.
            prevnode = m_ConnectHandler.GetDisconnectNode(this, prevnode, currentnode);

            if (prevnode != null)
            {
              // Channels are not disconnected themselves. Their parent's project node, the device,
              // is disconnected instead.
              if (prevnode.NodeType == enumTopologyNodeType.ProjectChannel)
              {
                disconnectprjnode = prevnode.Parent.ProjectNode;
              }
              else
              {
                disconnectprjnode = prevnode.ProjectNode;
              }

              if (currentnode != null)
              {
                clsTopologyNode prevparent = currentnode.Parent;

                while (prevparent != null)
                {
                  // The next node sits under the same device, so it stays connected. SystemTag
                  // values are matched against project node Ids.
                  if (prevparent.SystemTag == disconnectprjnode.Id)
                  {
                    disconnectprjnode = null;
                    break;
                  }

                  prevparent = prevparent.Parent;
                }
              }

              if (disconnectprjnode != null)
              {
                // Steps back one entry so that the advance after the disconnect lands on
                // currentnode again. When the scan has already ended, nothing is stepped back. The
                // resumed call then finds no list and goes straight to the finish branch, so
                // OnScanFinished waits until this last disconnect completes.
                if (m_ScanList != null)
                {
                  m_ScanListCurrentIndex--;
                }
              }
            }
          }
        }
      }

      if (disconnectprjnode != null)
      {
        clsBaseAction action = new clsActionDisconnectNode(m_Addin, disconnectprjnode, false);
        action.StateChanged += ActionDisconnect_StateChanged;
        action.StartAction();
        doit = true;
      }

      if (!doit)
      {
        if (currentnode != null)
        {
          if (OnScanNodeStart != null)
          {
            OnScanNodeStart(this, currentnode);
          }

          // Subscribed for each start. Node_OnScanFinished unsubscribes, so a node scanned twice
          // does not trigger two advances.
          currentnode.OnScanFinished += Node_OnScanFinished;
          currentnode.StartScan();
        }
        else
        {
          if (OnScanFinished != null)
          {
            OnScanFinished(this);
          }

          IQuaneVelProject project = null;

          // The Online check below reads the kernel's current project rather than m_Project.
          if (m_ConnectHandler.ScanFinishAutoDisconnect(this, prevnode))
          {
            m_DisconnectProjectNodeList = new List<IQuaneVelProjectNode>();

            project = m_Addin.UIKernel.QuaneVelKernel.Project;
            for (int i = 0; i < project.Collection.Count; i++)
            {
              IQuaneVelProjectNode node = project.Collection[i];

              if (node.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
              {
                if (node.OnlineState == QuaneVelEnumNodeOnlineState.Online
                  || node.OnlineState == QuaneVelEnumNodeOnlineState.PartialOnline)
                {
                  string id = node.Id;
                  // Devices recorded at construction are left alone. Only devices that came online
                  // since then are queued.
                  if (m_ConnectedProjectIdCol.ContainsKey(id) == false)
                  {
                    m_DisconnectProjectNodeList.Add(node);
                  }
                }
              }
            }

            if (m_DisconnectProjectNodeList.Count > 0)
            {
              DisconnectNextProjectNode();
            }
            else
            {
              m_DisconnectProjectNodeList = null;
            }
          }
        }
      }
    }

    /// <summary>
    /// While a node is being scanned, a message box is answered with a preset from the current node
    /// when its GetMessage finds one. Otherwise the box is recorded as a clsIssueMessageBox issue
    /// on that node. In both cases e.Cancel is set. Outside a scan, or before the first node is
    /// picked, e is left unchanged.
    /// </summary>
    public void AddMessageBox(QuaneVelEventShowMessageBoxValidArgs e)
    {
      clsTopologyNode currentnode = null;

      lock (m_LockObject)
      {
        if (m_ScanList != null && m_ScanListCurrentIndex >= 0)
        {
          currentnode = m_ScanList[m_ScanListCurrentIndex];
        }
      }


      if (currentnode != null)
      {
        clsMsgBoxData msgdat = new clsMsgBoxData(e.Message, e.MsgReturn, e.Title, e.Typ);

        clsMsgBoxData preset = currentnode.GetMessage(msgdat);
        if (preset != null)
        {
          e.MsgReturn = preset.MessageReturn;
        }
        else
        {
          currentnode.AddIssue(new clsIssueMessageBox(currentnode, msgdat));
        }

        e.Cancel = true;
      }
    }

    /// <summary>
    /// Accepts one action at a time and returns false while another is active. The handlers are
    /// attached before StartAction, so state changes raised during the start are seen. When the
    /// start fails, they are detached and the slot is freed again.
    /// </summary>
    public bool StartAction(clsBaseAction action)
    {
      bool noerr = false;

      if (m_ActiveAction == null)
      {
        m_ActiveAction = action;
        m_ActiveAction.BeforeStateChanged += ActionBeforeStateChanged;
        m_ActiveAction.StateChanged += ActionStateChanged;

        if (OnActionActiveChange != null)
        {
          OnActionActiveChange(this, true);
        }

        noerr = m_ActiveAction.StartAction();

        if (noerr == false)
        {
          m_ActiveAction.BeforeStateChanged -= ActionBeforeStateChanged;
          m_ActiveAction.StateChanged -= ActionStateChanged;
          m_ActiveAction = null;

          if (OnActionActiveChange != null)
          {
            OnActionActiveChange(this, false);
          }
        }
      }

      return noerr;
    }

    public int StartScan(clsTopologyNode startnode, bool scansinglenode, IScanEngineConnectHandler connecthandler = null)
    {
      return this.StartScan(startnode, enumScanMode.Scan, scansinglenode, connecthandler);
    }

    /// <summary>
    /// Returns the number of queued entries, or -1 when a scan is already running, in which case
    /// nothing changes. A return of 0 still raises OnScanStarted and then, right away,
    /// OnScanFinished. A null startnode with scansinglenode true queues nothing.
    /// </summary>
    public int StartScan(clsTopologyNode startnode, enumScanMode scanmode, bool scansinglenode, IScanEngineConnectHandler connecthandler = null)
    {
      int ret = -1;
      bool cancel = true;

      lock (m_LockObject)
      {
        if (m_ScanList == null)
        {
          m_ScanListCurrentIndex = -1;
          m_ScanList = new List<clsTopologyNode>();
          if (connecthandler == null)
          {
            m_ConnectHandler = this;
          }
          else
          {
            m_ConnectHandler = connecthandler;
          }

          if (startnode == null)
          {
            if (scansinglenode == false)
            {
              foreach (clsTopologyNode entry in m_NodeList)
              {
                AddNodeToScanList(entry);
              }
            }
          }
          else
          {
            // The start node is looked up again by SystemTag in this engine's list, so only this
            // engine's own entry is queued. If no entry matches, the scan list stays empty.
            string systag = startnode.SystemTag;
            startnode = null;

            foreach (clsTopologyNode entry in m_NodeList)
            {
              if (entry.SystemTag == systag)
              {
                startnode = entry;
                break;
              }
            }


            if (startnode != null)
            {
              AddNodeToScanList(startnode);
              List<clsTopologyNode> nodelist = null;

              if (scansinglenode == false)
              {
                nodelist = startnode.GetChildren(false);
              }
              else
              {
                // A single-node scan of a channel queues just the channel. Other node types also
                // queue the entries from GetChildren(true).
                if (startnode.NodeType != enumTopologyNodeType.ProjectChannel)
                {
                  nodelist = startnode.GetChildren(true);
                }
              }

              if (nodelist != null && nodelist.Count > 0)
              {
                foreach (clsTopologyNode entry in nodelist)
                {
                  AddNodeToScanList(entry);
                }
              }
            }
          }

          ret = m_ScanList.Count;
          cancel = false;
        }
      }

      if (cancel == false)
      {
        if (OnScanStarted != null)
        {
          OnScanStarted(this);
        }

        // Set after OnScanStarted, so handlers of that event still see the previous mode.
        m_ScanMode = scanmode;

        ScanNextNode(false);
      }

      return ret;
    }

    /// <summary>
    /// Clears the scan list under the lock and asks the current node to stop. Before the first node
    /// is picked, the index is -1 and the list is left in place. Once the list is null, a later
    /// ScanNextNode advances nothing.
    /// </summary>
    public void StopScan()
    {
      clsTopologyNode prevnode = null;

      lock (m_LockObject)
      {
        if (m_ScanList != null && m_ScanListCurrentIndex >= 0)
        {
          prevnode = m_ScanList[m_ScanListCurrentIndex];
          m_ScanList = null;
        }
      }

      if (prevnode != null)
      {
        prevnode.StopScan();
      }
    }



    #endregion "protected scan functions"




    #region "public node functions"

    /// <summary>
    /// Compares by reference and returns -1 when the node is absent.
    /// </summary>
    public int GetNodePosition(clsTopologyNode node)
    {
      int ret = -1;
      for (int i = 0; i < m_NodeList.Count; i++)
      {
        if (m_NodeList[i] == node)
        {
          ret = i;
          break;
        }
      }
      return ret;
    }

    /// <summary>
    /// The node is disposed after removal. It is also dropped from a running scan list; entries
    /// up to the current index shift it by one.
    /// </summary>
    public void RemoveNode(int index)
    {
      clsTopologyNode node = m_NodeList[index];
      m_NodeList.RemoveAt(index);

      // Handlers run before the node is disposed, so they still see a usable node.
      if (OnNodeRemoved != null)
      {
        OnNodeRemoved(this, node);
      }

      lock (m_LockObject)
      {
        if (m_ScanList != null && m_ScanList.Contains(node))
        {
          // Example: current index 3. Removing entry 1 makes it 2, which still points at the same
          // node. Removing entry 3 also makes it 2, so the next advance picks the entry that slid
          // into position 3.
          if (m_ScanList.IndexOf(node) <= m_ScanListCurrentIndex)
          {
            m_ScanListCurrentIndex--;
          }
          m_ScanList.Remove(node);
        }
      }

      node.Dispose();
      node = null;
    }

    /// <summary>
    /// Does the same as the index overload, but nodes not in the list are ignored without raising
    /// any event.
    /// </summary>
    public void RemoveNode(clsTopologyNode node)
    {
      if (m_NodeList.Contains(node))
      {
        m_NodeList.Remove(node);
        
        if (OnNodeRemoved != null)
        {
          OnNodeRemoved(this, node);
        }

        lock (m_LockObject)
        {
          if (m_ScanList != null && m_ScanList.Contains(node))
          {
            if (m_ScanList.IndexOf(node) <= m_ScanListCurrentIndex)
            {
              m_ScanListCurrentIndex--;
            }
            m_ScanList.Remove(node);
          }
        }

        node.Dispose();
        node = null;       
      }
    }

    /// <summary>
    /// Walks forward from the parent through its subtree and collects the entries on the child
    /// level. For parent null these are the roots, which NodeAdd builds on level 1.
    /// </summary>
    public ReadOnlyCollection<clsTopologyNode> GetChildren(clsTopologyNode parent)
    {
      List<clsTopologyNode> children = new List<clsTopologyNode>();

      int fromindex = 0;
      int prjlvl = 1;
      if (parent != null)
      {
        fromindex = GetNodePosition(parent) + 1;
        prjlvl = parent.TreeLevel + 1;
      }

      for (int i = fromindex; i < m_NodeList.Count; i++)
      {
        // A lower level marks the end of the parent's subtree. Deeper entries are grandchildren
        // and are passed over.
        if (m_NodeList[i].TreeLevel < prjlvl)
        {
          break;
        }
        if (m_NodeList[i].TreeLevel == prjlvl)
        {
          children.Add(m_NodeList[i]);
        }
      }
      return children.AsReadOnly();
    }

    #endregion


    /// <summary>
    /// Inserts newnode at the end of the parent's subtree, or appends it when parent is null or the
    /// subtree runs to the end of the list. Example: [D(1), C1(2), E(1)] with parent D gives
    /// position 2, before E. The caller's TreeLevel on newnode is used as given. Devices and
    /// gateways then get one level of child entries straight from their project children, with no
    /// deeper recursion.
    /// </summary>
    public void AddNode(clsTopologyNode parent, clsTopologyNode newnode)
    {
      int insertposition = -1;

      // Called before any change, so a due save is started from the state before this insertion.
      TriggerSafeCopy();

      if (parent != null)
      {
        insertposition = GetNodePosition(parent) + 1;
        for (int i = insertposition; i < m_NodeList.Count; i++)
        {
          if (m_NodeList[i].TreeLevel <= parent.TreeLevel)
          {
            insertposition = i;
            break;
          }
          else
          {
            if (i + 1 == m_NodeList.Count)
            {
              insertposition = -1;
            }
          }
        }
      }

      if (insertposition >= 0)
      {
        m_NodeList.Insert(insertposition, newnode);
      }
      else
      {
        m_NodeList.Add(newnode);
        insertposition = m_NodeList.Count - 1;
      }


      if (OnNodeAdded != null)
      {
        OnNodeAdded(this, newnode);
      }


      if (newnode.NodeType == enumTopologyNodeType.ProjectDevice || newnode.NodeType == enumTopologyNodeType.ProjectGateway)
      {
        IQuaneVelProjectNode pnode = newnode.ProjectNode;

        if (pnode != null && pnode.Children.Count > 0)
        {
          bool addchannels = true;

          int prjlvl = newnode.TreeLevel + 1;

          clsTopologyNode channelnode = null;

          // A single CommunicationChannel child gets no entry. During a scan the device or gateway
          // itself is queued instead, without the AddNodeToScanList filter.
          if (pnode.Children.Count == 1 && pnode.Children[0].NodeTyp == QuaneVelEnumProjectNodeTyp.CommunicationChannel)
          {
            addchannels = false;

            if (ScanActive)
            {
              m_ScanList.Add(newnode);
            }
          }

          if (addchannels)
          {
            for (int i = 0; i < pnode.Children.Count; i++)
            {
              // Each child is inserted right after the previous one, directly below newnode.
              // During a scan, each child is appended to the scan list unfiltered.
              channelnode = new clsTopologyNode(m_Addin, this, pnode.Children[i], newnode, prjlvl);

              insertposition++;
              m_NodeList.Insert(insertposition, channelnode);

              if (OnNodeAdded != null)
              {
                OnNodeAdded(this, channelnode);
              }

              if (ScanActive)
              {
                m_ScanList.Add(channelnode);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns true only when OnStartIssue has a subscriber. The event is raised synchronously
    /// before the return.
    /// </summary>
    public bool StartIssue(clsIssueBase issue)
    {
      bool doit = false;

      if (OnStartIssue != null)
      {
        doit = true;
        OnStartIssue(this, issue);
      }

      return doit;
    }

    public void NodeStateChangedToNotScanned(clsTopologyNode node)
    {
      if (OnNodeStateChangedToNotScanned != null)
      {
        OnNodeStateChangedToNotScanned(this, node);
      }
    }


    #region "Event Handler"


    /// <summary>
    /// Removes the matching entry together with its whole subtree, even while a scan runs. The span
    /// ends just before the next entry with the same or a lower level. Example: [A(1), B(2), C(3),
    /// D(2)] with B removed gives the span 1..2. Entries are removed from the end backwards, so the
    /// remaining indexes stay valid, and RemoveNode adjusts the scan index for each one.
    /// </summary>
    private void Project_RemoveProjectNodeEvent(object sender, QuaneVelEventActionProjectNodeArgs e)
    {
      if (m_BlockUpdateOnAddNode == false && e.Success)
      {
        int removeposition = -1;
        int removeposition_end = 0;

        int prjlvl = 0;

        for (int i = 0; i < m_NodeList.Count; i++)
        {
          if (m_NodeList[i].SystemTag == e.ProjectNode.Id)
          {
            prjlvl = m_NodeList[i].TreeLevel;
            removeposition = i;
            break;
          }
        }

        if (removeposition >= 0)
        {
          removeposition_end = m_NodeList.Count - 1;

          for (int i = removeposition + 1; i < m_NodeList.Count; i++)
          {
            if (m_NodeList[i].TreeLevel <= prjlvl)
            {
              removeposition_end = i - 1;
              break;
            }
          }

          for (int i = removeposition_end; i >= removeposition; i--)
          {
            this.RemoveNode(i);
          }
        }
      }
    }

    private void Project_AddProjectNodeEvent(object sender, QuaneVelEventActionProjectNodeArgs e)
    {
      // Ignored while a scan runs, so nodes added during a scan get no entry from here.
      if (!ScanActive && m_BlockUpdateOnAddNode == false && e.Success)
      {
        IQuaneVelProjectNode prjnod = e.ProjectNode;
        if (prjnod != null)
        {
          bool addparent = true;
          clsTopologyNode parent = null;

          for (int i = 0; i < m_NodeList.Count; i++)
          {
            if (m_NodeList[i].SystemTag == prjnod.Id)
            {
              addparent = false;
              break;
            }
          }

          // Only the first parent is used. When that parent has no entry, for example for a new
          // root device, nothing is added.
          if (addparent && prjnod.Parents.Count > 0)
          {
            IQuaneVelProjectNode parentprjnod = prjnod.Parents[0];

            for (int i = 0; i < m_NodeList.Count; i++)
            {
              if (m_NodeList[i].SystemTag == parentprjnod.Id)
              {
                parent = m_NodeList[i];
                break;
              }
            }
          }

          if (parent != null)
          {
            this.AddNode(parent, new clsTopologyNode(m_Addin, this, prjnod, parent, (parent.TreeLevel + 1)));
          }
        }
      }
    }

    /// <summary>
    /// Every terminal state moves the chain on, so one aborted or cancelled disconnect does not
    /// leave the other devices connected.
    /// </summary>
    private void ActionNodeListDisconnect_StateChanged(Object sender, enumActionState newstate)
    {
      switch (newstate)
      {
        case enumActionState.Aborted:
        case enumActionState.Cancelled:
        case enumActionState.Successful:
          DisconnectNextProjectNode();
          break;
      }
    }


    /// <summary>
    /// Every terminal state resumes the scan. false is passed so the resumed call does not try to
    /// disconnect again.
    /// </summary>
    private void ActionDisconnect_StateChanged(Object sender, enumActionState newstate)
    {
      switch (newstate)
      {
        case enumActionState.Aborted:
        case enumActionState.Cancelled:
        case enumActionState.Successful:
          ScanNextNode(false);
          break;
      }
    }


    /// <summary>
    /// Frees the action slot and reports false. The StateChanged subscription stays, so
    /// ActionStateChanged can still dispose the action.
    /// </summary>
    private void ActionBeforeStateChanged(Object sender, enumActionState newstate)
    {
      switch (newstate)
      {
        case enumActionState.Aborted:
        case enumActionState.Cancelled:
        case enumActionState.Successful:
          m_ActiveAction.BeforeStateChanged -= ActionBeforeStateChanged;
          m_ActiveAction = null;
          if (OnActionActiveChange != null)
          {
            OnActionActiveChange(this, false);
          }
          break;
      }
    }

    private void ActionStateChanged(Object sender, enumActionState newstate)
    {
      switch (newstate)
      {
        case enumActionState.Aborted:
        case enumActionState.Cancelled:
        case enumActionState.Successful:
          clsBaseAction action = sender as clsBaseAction;
          if (action != null)
          {
            action.Dispose();
          }
          break;
      }
    }


    /// <summary>
    /// Unsubscribes first, because ScanNextNode subscribes again every time it starts a node.
    /// </summary>
    private void Node_OnScanFinished(Object source)
    {
      (source as clsTopologyNode).OnScanFinished -= Node_OnScanFinished;

      this.ScanNextNode(true);
    }

    private void PWErrHdl_AddEvent(object sender, QuaneVelEventActionErrorDescriptorArgs e)
    {
      // After Dispose m_NodeList is null, so errors that arrive later are dropped here.
      if (!IsDisposed)
      {
        AddPWError(e.Error);
      }
    }

    #endregion

    /// <summary>
    /// Logs the error on the first node whose ProjectNode is the error's source, compared by
    /// reference. An error with no matching node is dropped.
    /// </summary>
    private void AddPWError(QuaneVelErrorDescriptor err)
    {
      foreach (clsTopologyNode node in m_NodeList)
      {
        if (node.ProjectNode == err.Source)
        {
          node.AddErrorLogEntry(enumErrorLogClass.ErrorLog, err.Description);
          break;
        }
      }
    }

    /// <summary>
    /// Default choice: the previous node is disconnected when auto-disconnect is on and the node
    /// was not connected at the start. nextnode is not used here; ScanNextNode itself keeps a
    /// device that the next node sits under.
    /// </summary>
    clsTopologyNode IScanEngineConnectHandler.GetDisconnectNode(clsScanEngine scanengine, clsTopologyNode previousnode, clsTopologyNode nextnode)
    {
      clsTopologyNode ret = null;

      if (previousnode != null)
      {
        if (m_AutoDisconnectAfterScan && !previousnode.InitialConnected)
        {
          ret = previousnode;
        }
      }

      return ret;
    }

    /// <summary>
    /// Ignores previousnode and returns the auto-disconnect setting.
    /// </summary>
    bool IScanEngineConnectHandler.ScanFinishAutoDisconnect(clsScanEngine scanengine, clsTopologyNode previousnode)
    {
      return m_AutoDisconnectAfterScan;
    }
  }
}
