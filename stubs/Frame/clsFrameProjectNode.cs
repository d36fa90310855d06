// Stand-in for the frame application: a node of its project, either a device (a DTM) or one of
// the channels of a device. A channel carries the field bus, a list of the devices plugged into it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

using Fdt;
using Fdt.Communication;
using PWID.Classes;
using PWID.Enumerations;
using PWID.EventArgs;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;

namespace FrameStandIn
{
    public class clsFrameProjectNode : IQuaneVelProjectNode
    {
        private readonly clsFrame m_Frame;
        private readonly clsFrameCatalogueNode m_CatalogueNode;
        private readonly List<object> m_Observers = new List<object>();
        private string m_Tagname;
        private string m_Address = "";
        private QuaneVelEnumNodeOnlineState m_OnlineState = QuaneVelEnumNodeOnlineState.Offline;
        private object m_Dtm;

        #region Construction

        /// <summary>A device of the catalogue type, with one channel node per channel name of the type.</summary>
        internal clsFrameProjectNode(clsFrame frame, clsFrameProjectNode container, clsFrameCatalogueNode catnode, string tagname)
            : this(frame, container, catnode, tagname, QuaneVelEnumProjectNodeTyp.Device)
        {
            foreach (string channelname in catnode.ChannelNames)
            {
                ChildList.Add(new clsFrameProjectNode(frame, this, catnode, channelname, catnode.ChannelNames.Count == 1 ? QuaneVelEnumProjectNodeTyp.CommunicationChannel : QuaneVelEnumProjectNodeTyp.Gateway));
            }
        }

        private clsFrameProjectNode(clsFrame frame, clsFrameProjectNode container, clsFrameCatalogueNode catnode, string caption, QuaneVelEnumProjectNodeTyp nodetyp)
        {
            m_Frame = frame;
            Container = container;
            m_CatalogueNode = catnode;
            m_Tagname = caption;
            ChannelName = caption;
            NodeTyp = nodetyp;
            Id = clsGuid.GetGuid(false);
            ChildList = new List<clsFrameProjectNode>();
            Plugged = true;
            if (nodetyp != QuaneVelEnumProjectNodeTyp.Device)
            {
                Bus = new List<clsBusDevice>();
            }
        }

        #endregion

        #region Stand-in state

        /// <summary>The node above in the tree: the channel of a device, the device of a channel.</summary>
        internal clsFrameProjectNode Container { get; private set; }

        internal List<clsFrameProjectNode> ChildList { get; private set; }

        /// <summary>The DTM's name of this channel, which the user's caption may differ from.</summary>
        internal string ChannelName { get; private set; }

        internal clsFrame Frame
        {
            get { return m_Frame; }
        }

        /// <summary>Devices plugged into this channel's field bus; null when no bus is attached.</summary>
        public List<clsBusDevice> Bus { get; set; }

        /// <summary>A faulty bus: scans of this channel get no valid answer and setting an address fails.</summary>
        public bool BusFault { get; set; }

        /// <summary>Whether the hardware of a device at the root of the project is present.</summary>
        public bool Plugged { get; set; }

        internal void AddSubtree(List<IQuaneVelProjectNode> list)
        {
            list.Add(this);
            foreach (clsFrameProjectNode child in ChildList)
            {
                child.AddSubtree(list);
            }
        }

        /// <summary>The bus device that answers at this device's address with one of its protocols.</summary>
        internal clsBusDevice FindBusDevice()
        {
            if (Container != null && Container.Bus != null)
            {
                foreach (clsBusDevice device in Container.Bus)
                {
                    if (device.Address == m_Address && device.Protocols.Exists(p => m_CatalogueNode.RequiredProtocols.Contains(p)))
                    {
                        return device;
                    }
                }
            }
            return null;
        }

        /// <summary>Calls every callback observer that implements T.</summary>
        internal void Notify<T>(Action<T> call) where T : class
        {
            List<object> observers;
            lock (m_Observers)
            {
                observers = new List<object>(m_Observers);
            }
            foreach (object observer in observers)
            {
                T target = observer as T;
                if (target != null)
                {
                    call(target);
                }
            }
        }

        /// <summary>Sets the bus address, as the user does in the frame.</summary>
        public void SetAddress(string address)
        {
            m_Address = address;
            Raise(AddressEvent);
        }

        /// <summary>
        /// Gives a device below this channel its bus address; refused when another device of the
        /// channel already has it.
        /// </summary>
        internal bool SetChildAddress(clsFrameProjectNode child, string address)
        {
            if (BusFault)
            {
                throw new QuaneVelException("Bus fault on " + Caption);
            }
            foreach (clsFrameProjectNode other in Children)
            {
                if (other != child && other.Address == address)
                {
                    m_Frame.WriteLog("Address " + address + " refused for " + child.Caption);
                    return false;
                }
            }
            child.SetAddress(address);
            return true;
        }

        /// <summary>The device with the given id in one of the channels of this device, or null.</summary>
        internal clsFrameProjectNode FindChild(string childid)
        {
            foreach (clsFrameProjectNode channel in Children)
            {
                foreach (IQuaneVelProjectNode child in channel.Children)
                {
                    if (child.Id == childid)
                    {
                        return (clsFrameProjectNode)child;
                    }
                }
            }
            return null;
        }

        private void SetOnlineState(QuaneVelEnumNodeOnlineState onlinestate)
        {
            if (onlinestate == QuaneVelEnumNodeOnlineState.Offline)
            {
                foreach (clsFrameProjectNode channel in Children)
                {
                    foreach (clsFrameProjectNode child in channel.Children)
                    {
                        child.SetOnlineState(onlinestate);
                    }
                }
                if (m_OnlineState != onlinestate)
                {
                    m_Frame.WriteLog("Disconnect " + Caption);
                }
            }
            else if (m_OnlineState == QuaneVelEnumNodeOnlineState.Offline)
            {
                // Connecting a device connects the devices of its communication path first.
                if (Container != null && Container.Container.OnlineState == QuaneVelEnumNodeOnlineState.Offline)
                {
                    Container.Container.SetOnlineState(QuaneVelEnumNodeOnlineState.Online);
                }
                if (Container != null ? FindBusDevice() == null : !Plugged)
                {
                    string message = "Connection of " + Caption + " failed: " + (Container != null ? "no device answers at address <" + m_Address + ">" : "hardware not plugged");
                    m_Frame.AddError(this, message);
                    throw new QuaneVelException(message);
                }
                m_Frame.WriteLog("Connect " + Caption);
            }
            m_OnlineState = onlinestate;
        }

        private void Raise(EventHandler<QuaneVelEventBaseArgs> handler)
        {
            if (handler != null)
            {
                handler(this, new QuaneVelEventBaseArgs());
            }
        }

        #endregion

        #region IQuaneVelDescriptor

        public string Id { get; private set; }

        public string Version
        {
            get { return m_CatalogueNode.Version; }
        }

        public QuaneVelEnumObjectTyp ObjectTyp
        {
            get { return m_CatalogueNode.ObjectTyp; }
        }

        #endregion

        #region IQuaneVelProjectNode properties

        public QuaneVelEnumProjectNodeTyp NodeTyp { get; private set; }

        public QuaneVelEnumNodeOnlineState OnlineState
        {
            get { return m_OnlineState; }
        }

        public ReadOnlyCollection<IQuaneVelProjectNode> Children
        {
            get
            {
                lock (m_Frame.SyncRoot)
                {
                    return new List<IQuaneVelProjectNode>(ChildList).AsReadOnly();
                }
            }
        }

        /// <summary>
        /// The channel above a device, or the device above a channel. The only channel of a device
        /// is not shown as a node of its own, so a device in it has that device as parent.
        /// </summary>
        public ReadOnlyCollection<IQuaneVelProjectNode> Parents
        {
            get
            {
                List<IQuaneVelProjectNode> parents = new List<IQuaneVelProjectNode>();
                if (Container != null)
                {
                    parents.Add(Container.NodeTyp == QuaneVelEnumProjectNodeTyp.CommunicationChannel ? Container.Container : Container);
                }
                return parents.AsReadOnly();
            }
        }

        /// <summary>The catalogue entry of the device; a channel has the one of its device.</summary>
        public IQuaneVelCatalogueNode CatalogueObject
        {
            get { return m_CatalogueNode; }
        }

        /// <summary>The tag of a device, the name of a channel.</summary>
        public string Caption
        {
            get { return m_Tagname; }
        }

        public string Address
        {
            get { return m_Address; }
        }

        public string Tagname
        {
            get { return m_Tagname; }
        }

        public string DeviceName
        {
            get { return m_CatalogueNode.Name; }
        }

        public Icon Icon
        {
            get { return null; }
        }

        public event EventHandler<QuaneVelEventBaseArgs> AddressEvent;
        public event EventHandler<QuaneVelEventBaseArgs> TagnameEvent;

        #endregion

        #region IQuaneVelProjectNode methods

        /// <summary>Loads the DTM of a device on first use; a channel has no DTM of its own (null).</summary>
        public IAsyncResult BeginGetObjectPointer(string invokeid, AsyncCallback callback, object state)
        {
            if (NodeTyp != QuaneVelEnumProjectNodeTyp.Device || m_CatalogueNode.DtmFactory == null)
            {
                return null;
            }
            return m_Frame.Complete(() =>
            {
                lock (m_Observers)
                {
                    if (m_Dtm == null)
                    {
                        m_Dtm = m_CatalogueNode.DtmFactory(this);
                    }
                    return m_Dtm;
                }
            }, callback, state);
        }

        public object EndGetObjectPointer(IAsyncResult result)
        {
            return ((clsFrameResult)result).End();
        }

        /// <summary>The DTM stays loaded as long as the node exists.</summary>
        public IAsyncResult BeginReleaseObjectPointer(string invokeid, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() => null, callback, state);
        }

        public void EndReleaseObjectPointer(IAsyncResult result)
        {
            ((clsFrameResult)result).End();
        }

        public IAsyncResult BeginAddObjectCallbackObserver(string invokeid, object observer, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                lock (m_Observers)
                {
                    m_Observers.Add(observer);
                }
                return true;
            }, callback, state);
        }

        public bool EndAddObjectCallbackObserver(IAsyncResult result)
        {
            return (bool)((clsFrameResult)result).End();
        }

        public IAsyncResult BeginRemoveObjectCallbackObserver(string invokeid, object observer, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                lock (m_Observers)
                {
                    m_Observers.Remove(observer);
                }
                return null;
            }, callback, state);
        }

        public IAsyncResult BeginGetMenu(QuaneVelEnumMenuTyp menutyp, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() => (menutyp == QuaneVelEnumMenuTyp.Diagnosis ? m_CatalogueNode.DiagnosisMenu : m_CatalogueNode.AssetsMenu).AsReadOnly(), callback, state);
        }

        public ReadOnlyCollection<QuaneVelMenuItem> EndGetMenu(IAsyncResult result)
        {
            return (ReadOnlyCollection<QuaneVelMenuItem>)((clsFrameResult)result).End();
        }

        public IAsyncResult BeginSetTagname(string invokeid, string tagname, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                m_Tagname = tagname;
                Raise(TagnameEvent);
                return null;
            }, callback, state);
        }

        public void EndSetTagname(IAsyncResult result)
        {
            ((clsFrameResult)result).End();
        }

        /// <summary>FDT 2.0: this device gives the child with id childid its address from the list.</summary>
        public IAsyncResult BeginSetChildAddress(string childid, FdtList<DeviceAddressInfo> addresslist, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                clsFrameProjectNode child = FindChild(childid);
                foreach (DeviceAddressInfo info in addresslist)
                {
                    if (child != null && info.DeviceId == new Guid(childid))
                    {
                        return child.Container.SetChildAddress(child, info.Address.Address);
                    }
                }
                return false;
            }, callback, state);
        }

        public bool EndSetChildAddress(IAsyncResult result)
        {
            return (bool)((clsFrameResult)result).End();
        }

        public IAsyncResult BeginSetOnlineState(string invokeid, QuaneVelEnumNodeOnlineState onlinestate, bool verbose, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                SetOnlineState(onlinestate);
                return null;
            }, callback, state);
        }

        public void EndSetOnlineState(IAsyncResult result)
        {
            ((clsFrameResult)result).End();
        }

        /// <summary>Needs a connected device that answers on the bus.</summary>
        public IAsyncResult BeginTransferData(string invokeid, bool upload, AsyncCallback callback, object state)
        {
            return m_Frame.Complete(() =>
            {
                if (m_OnlineState == QuaneVelEnumNodeOnlineState.Offline || (Container != null && FindBusDevice() == null))
                {
                    string message = (upload ? "Upload" : "Download") + " of " + Caption + " failed: device not connected";
                    m_Frame.AddError(this, message);
                    throw new QuaneVelException(message);
                }
                m_Frame.WriteLog((upload ? "Upload " : "Download ") + Caption);
                return null;
            }, callback, state);
        }

        public void EndTransferData(IAsyncResult result)
        {
            ((clsFrameResult)result).End();
        }

        #endregion
    }
}
