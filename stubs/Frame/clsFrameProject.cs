// Stand-in for the frame application: its project, an in-memory tree of device nodes and their
// channel nodes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

using PWID.Enumerations;
using PWID.EventArgs;
using PWID.Exceptions;
using PWID.Interfaces;

namespace FrameStandIn
{
    public partial class clsFrame : IQuaneVelProject
    {
        private readonly List<clsFrameProjectNode> m_Roots = new List<clsFrameProjectNode>();
        private readonly HashSet<object> m_CancelledRequests = new HashSet<object>();

        /// <summary>Guards the project tree.</summary>
        internal readonly object SyncRoot = new object();

        public event EventHandler<QuaneVelEventActionProjectNodeArgs> AddProjectNodeEvent;
        public event EventHandler<QuaneVelEventActionProjectNodeArgs> RemoveProjectNodeEvent;

        /// <summary>All project nodes in the order of the project tree.</summary>
        public ReadOnlyCollection<IQuaneVelProjectNode> Collection
        {
            get
            {
                List<IQuaneVelProjectNode> list = new List<IQuaneVelProjectNode>();
                lock (SyncRoot)
                {
                    foreach (clsFrameProjectNode root in m_Roots)
                    {
                        root.AddSubtree(list);
                    }
                }
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// Adds a device of the catalogue type under parent, or as a root of the project when parent
        /// is null. A device given as parent takes the new device into its first channel. Only a
        /// type of the device catalogue is installed and can be added.
        /// </summary>
        public clsFrameProjectNode AddNode(IQuaneVelProjectNode parent, IQuaneVelCatalogueNode catnode, string tagname = null)
        {
            if (!Catalogue.Nodes.Contains(catnode))
            {
                throw new QuaneVelException(catnode.Name + " is not installed");
            }
            clsFrameProjectNode container = (clsFrameProjectNode)parent;
            if (container != null && container.NodeTyp == QuaneVelEnumProjectNodeTyp.Device)
            {
                if (container.Children.Count == 0)
                {
                    throw new QuaneVelException(container.Caption + " has no channel for devices");
                }
                container = (clsFrameProjectNode)container.Children[0];
            }

            clsFrameProjectNode node = new clsFrameProjectNode(this, container, (clsFrameCatalogueNode)catnode, tagname ?? catnode.Name);
            lock (SyncRoot)
            {
                (container == null ? m_Roots : container.ChildList).Add(node);
            }
            RaiseProjectNodeEvent(AddProjectNodeEvent, node);
            return node;
        }

        internal void RemoveNode(clsFrameProjectNode node)
        {
            lock (SyncRoot)
            {
                (node.Container == null ? m_Roots : node.Container.ChildList).Remove(node);
            }
            WriteLog("Remove " + node.Caption);
            RaiseProjectNodeEvent(RemoveProjectNodeEvent, node);
        }

        private void RaiseProjectNodeEvent(EventHandler<QuaneVelEventActionProjectNodeArgs> handler, IQuaneVelProjectNode node)
        {
            if (handler != null)
            {
                handler(this, new QuaneVelEventActionProjectNodeArgs(node, true));
            }
        }

        /// <summary>Adds a device for the plug-in; verbose shows the frame's windows for it.</summary>
        private object AddNode(IQuaneVelProjectNode parent, IQuaneVelCatalogueNode catnode, string tagname, bool verbose)
        {
            clsFrameProjectNode node = AddNode(parent, catnode, tagname);
            WriteLog("Add " + node.Caption);
            if (verbose)
            {
                ShowWindow(true, new clsFrameWindow(QuaneVelEnumObjectTyp.DialogExport, node.Id));
                ShowWindow(false, new clsFrameWindow(QuaneVelEnumObjectTyp.pactyProject, node.Id));
            }
            return node;
        }

        public IAsyncResult BeginAddProjectNode(string invokeid, IQuaneVelProjectNode parent, IQuaneVelCatalogueNode catnode, bool select, bool verbose, AsyncCallback callback, object state)
        {
            return Complete(() => AddNode(parent, catnode, catnode.Name, verbose), callback, state);
        }

        public IAsyncResult BeginAddProjectNode(string invokeid, IQuaneVelProjectNode parent, IQuaneVelClipboardNode clipnode, bool verbose, AsyncCallback callback, object state)
        {
            clsFrameClipboardNode clip = (clsFrameClipboardNode)clipnode;
            return Complete(() => AddNode(parent, clip.CatalogueNode, clip.Tagname, verbose), callback, state);
        }

        public IQuaneVelProjectNode EndAddProjectNode(IAsyncResult result)
        {
            return (IQuaneVelProjectNode)((clsFrameResult)result).End();
        }

        /// <summary>An online device is not deleted.</summary>
        public IAsyncResult BeginRemoveProjectNode(string invokeid, IQuaneVelProjectNode node, AsyncCallback callback, object state)
        {
            return Complete(() =>
            {
                if (node.OnlineState != QuaneVelEnumNodeOnlineState.Offline)
                {
                    throw new QuaneVelException(node.Caption + " is online and cannot be deleted");
                }
                RemoveNode((clsFrameProjectNode)node);
                return null;
            }, callback, state);
        }

        public void EndRemoveProjectNode(IAsyncResult result)
        {
            ((clsFrameResult)result).End();
        }

        /// <summary>
        /// Runs the answer of a device driver on the GUI thread once ScanTime has passed, unless the
        /// request key was cancelled before. A DTM calls its frame on the frame's thread.
        /// </summary>
        internal void RunLater(object key, Action answer)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                Thread.Sleep(ScanTime);
                Post(() =>
                {
                    lock (m_CancelledRequests)
                    {
                        if (m_CancelledRequests.Remove(key))
                        {
                            return;
                        }
                    }
                    answer();
                });
            });
        }

        internal void CancelRequest(object key)
        {
            WriteLog("Cancel request");
            lock (m_CancelledRequests)
            {
                m_CancelledRequests.Add(key);
            }
        }
    }

    /// <summary>A device held in the clipboard: its type and tag.</summary>
    public class clsFrameClipboardNode : IQuaneVelClipboardNode
    {
        public clsFrameClipboardNode(IQuaneVelCatalogueNode catnode, string tagname)
        {
            CatalogueNode = catnode;
            Tagname = tagname;
        }

        public IQuaneVelCatalogueNode CatalogueNode { get; private set; }
        public string Tagname { get; private set; }
    }

    /// <summary>A window of the frame, as its show events describe it.</summary>
    internal class clsFrameWindow : IQuaneVelDescriptor
    {
        public clsFrameWindow(QuaneVelEnumObjectTyp objecttyp, string id)
        {
            ObjectTyp = objecttyp;
            Id = id;
        }

        public string Id { get; private set; }
        public string Version { get { return ""; } }
        public QuaneVelEnumObjectTyp ObjectTyp { get; private set; }
    }
}
