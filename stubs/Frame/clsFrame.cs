// Stand-in for the frame application that hosts the add-in. It is no frame application: it keeps
// the project, the device catalogue and the error list in memory, runs one GUI thread, answers
// message boxes and dialogs with what its caller set (MessageBoxAnswer, ExchangeCatalogueNode), and
// loads the stand-in DTMs of this folder. What it did is written to Log.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

using PWID.Classes;
using PWID.Enumerations;
using PWID.EventArgs;
using PWID.Interfaces;

namespace FrameStandIn
{
    public partial class clsFrame : IQuaneVelUIKernel, IQuaneVelUIKernelAction, IQuaneVelKernel, IQuaneVelAction,
        IQuaneVelSystemInformation, IQuaneVelErrorHandler, IQuaneVelUpdateManager, IDisposable
    {
        /// <summary>Protocols of the stand-in; the schema folder holds a transformation for PROFIBUS.</summary>
        public static readonly QuaneVelProtocol Profibus = new QuaneVelProtocol("491B8833-2B51-4611-82BA-A7E9D55567F6", "PROFIBUS");
        public static readonly QuaneVelProtocol Hart = new QuaneVelProtocol("A0ED3259-D2EA-4568-9AF5-88B5835FA61B", "HART");

        private const string CREGISTRYPATH = @"SOFTWARE\FrameStandIn\";

        private Control m_Invoker;
        private readonly List<string> m_Log = new List<string>();

        #region Construction

        /// <summary>Starts the GUI thread and registers the FDT 1.2 transformations of the schema folder.</summary>
        public clsFrame()
        {
            Catalogue = new clsFrameCatalogue();
            UpdateManagerCatalogue = new clsFrameCatalogue();
            Exceptions = new List<Exception>();
            MessageBoxAnswer = QuaneVelEnumMessageReturn.Yes;
            ProjectLoaded = true;

            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                m_Invoker = new Control();
                m_Invoker.CreateControl();
                IntPtr handle = m_Invoker.Handle;
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();

            // What the installation of the frame writes: the FDT 1.2 transformation of each protocol.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CREGISTRYPATH + @"TopologyScan\FDT1.2IdentTransformations"))
            {
                foreach (string dir in Directory.GetDirectories(XMLSchemaPath))
                {
                    key.SetValue(System.IO.Path.GetFileName(dir), "$(QuaneVelPath)XMLSchemas/" + System.IO.Path.GetFileName(dir) + "/Transformation.xsl");
                }
            }
        }

        public void Dispose()
        {
            m_Invoker.BeginInvoke(new Action(Application.ExitThread));
        }

        #endregion

        #region Stand-in settings and records

        public clsFrameCatalogue Catalogue { get; private set; }
        public clsFrameCatalogue UpdateManagerCatalogue { get; private set; }

        /// <summary>The user's answer to every message box that is shown.</summary>
        public QuaneVelEnumMessageReturn MessageBoxAnswer { get; set; }

        /// <summary>The device type the user picks in the exchange dialog; null cancels it.</summary>
        public IQuaneVelCatalogueNode ExchangeCatalogueNode { get; set; }

        /// <summary>False while no project is loaded.</summary>
        public bool ProjectLoaded { get; set; }

        /// <summary>Time in milliseconds that a bus scan or a hardware identification takes.</summary>
        public int ScanTime { get; set; }

        /// <summary>Exceptions thrown by callbacks that the frame ran.</summary>
        public List<Exception> Exceptions { get; private set; }

        public string[] Log
        {
            get { lock (m_Log) { return m_Log.ToArray(); } }
        }

        internal void WriteLog(string text)
        {
            lock (m_Log)
            {
                m_Log.Add(text);
            }
        }

        /// <summary>Runs action on the GUI thread and waits for it.</summary>
        public void Invoke(Action action)
        {
            m_Invoker.Invoke(action);
        }

        /// <summary>Runs action on the GUI thread later; its exception is kept in Exceptions.</summary>
        internal void Post(Action action)
        {
            m_Invoker.BeginInvoke(new Action(() => Run(action)));
        }

        internal void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                lock (Exceptions)
                {
                    Exceptions.Add(e);
                }
            }
        }

        /// <summary>
        /// Does the work at once and completes the result with its value or exception; the callback
        /// runs later on the GUI thread, as the frame's callbacks do.
        /// </summary>
        internal clsFrameResult Complete(Func<object> work, AsyncCallback callback, object state)
        {
            clsFrameResult result = new clsFrameResult(state);
            try
            {
                result.Complete(work(), null);
            }
            catch (Exception e)
            {
                result.Complete(null, e);
            }
            if (callback != null)
            {
                Post(() => callback(result));
            }
            return result;
        }

        #endregion

        #region IQuaneVelUIKernel

        public Control GUIThreadInvoker
        {
            get { return m_Invoker; }
        }

        public IQuaneVelSystemInformation SystemInformation
        {
            get { return this; }
        }

        public IQuaneVelKernel QuaneVelKernel
        {
            get { return this; }
        }

        public event EventHandler<QuaneVelEventShowWindowValidArgs> ShowWindowValidEvent;
        public event EventHandler<QuaneVelEventShowWindowValidArgs> ShowModalWindowValidEvent;
        public event EventHandler<QuaneVelEventShowMessageBoxValidArgs> ShowMessageBoxValidEvent;

        /// <summary>Shows a window unless a handler of the show event cancels it.</summary>
        internal void ShowWindow(bool modal, IQuaneVelDescriptor source)
        {
            QuaneVelEventShowWindowValidArgs e = new QuaneVelEventShowWindowValidArgs(source);
            EventHandler<QuaneVelEventShowWindowValidArgs> handler = modal ? ShowModalWindowValidEvent : ShowWindowValidEvent;
            if (handler != null)
            {
                handler(this, e);
            }
            WriteLog((e.Cancel ? "Window suppressed: " : "Window shown: ") + source.ObjectTyp + " " + source.Id);
        }

        /// <summary>
        /// Asks the user; a handler of ShowMessageBoxValidEvent may answer instead and cancel the box.
        /// </summary>
        internal QuaneVelEnumMessageReturn ShowMessageBox(string text, string title, QuaneVelEnumMessageTypes buttons)
        {
            QuaneVelEventShowMessageBoxValidArgs e = new QuaneVelEventShowMessageBoxValidArgs(text, title, buttons);
            e.MsgReturn = MessageBoxAnswer;
            EventHandler<QuaneVelEventShowMessageBoxValidArgs> handler = ShowMessageBoxValidEvent;
            if (handler != null)
            {
                handler(this, e);
            }
            if (e.Cancel)
            {
                WriteLog("MessageBox answered by the add-in: " + text + " -> " + e.MsgReturn);
                return e.MsgReturn;
            }
            WriteLog("MessageBox: " + text + " -> " + MessageBoxAnswer);
            return MessageBoxAnswer;
        }

        #endregion

        #region IQuaneVelUIKernelAction

        public IAsyncResult BeginDoProjectNodeAction(string invokeid, IQuaneVelProjectNode node, QuaneVelEnumUserinterfaceType uityp, string uitypinfo, bool flag, AsyncCallback callback, object state)
        {
            return Complete(() => { WriteLog("Function " + uitypinfo + ": " + node.Caption); return null; }, callback, state);
        }

        /// <summary>
        /// The user picks ExchangeCatalogueNode; the new device takes the place, tag and address of
        /// the old one, which is deleted once the exchange has finished.
        /// </summary>
        public IAsyncResult BeginExchangeProjectNode(string invokeid, IQuaneVelProjectNode node, AsyncCallback callback, object state)
        {
            clsFrameProjectNode oldnode = (clsFrameProjectNode)node;
            IQuaneVelCatalogueNode catnode = ExchangeCatalogueNode;
            clsFrameResult result = Complete(() =>
            {
                if (catnode == null)
                {
                    return null;
                }
                clsFrameProjectNode newnode = AddNode(oldnode.Container, catnode, oldnode.Tagname);
                newnode.SetAddress(oldnode.Address);
                WriteLog("Exchange: " + oldnode.Caption + " -> " + newnode.Caption);
                return newnode;
            }, callback, state);
            if (catnode != null)
            {
                Post(() => RemoveNode(oldnode));
            }
            return result;
        }

        public IQuaneVelProjectNode EndExchangeProjectNode(IAsyncResult result)
        {
            return (IQuaneVelProjectNode)((clsFrameResult)result).End();
        }

        public IAsyncResult BeginShowMessageBox(string invokeid, object owner, string text, string title, QuaneVelEnumMessageTypes buttons, AsyncCallback callback, object state)
        {
            return Complete(() => ShowMessageBox(text, title, buttons), callback, state);
        }

        public QuaneVelEnumMessageReturn EndShowMessageBox(IAsyncResult result)
        {
            return (QuaneVelEnumMessageReturn)((clsFrameResult)result).End();
        }

        #endregion

        #region IQuaneVelKernel, IQuaneVelAction, IQuaneVelErrorHandler, IQuaneVelUpdateManager

        public IQuaneVelProject Project
        {
            get { return ProjectLoaded ? this : null; }
        }

        public IQuaneVelErrorHandler ErrorHandler
        {
            get { return this; }
        }

        public IQuaneVelUpdateManager UpdateManager
        {
            get { return this; }
        }

        public IQuaneVelCatalogue DeviceCatalogue
        {
            get { return Catalogue; }
        }

        public IQuaneVelCatalogue UpdateCatalogue
        {
            get { return UpdateManagerCatalogue; }
        }

        public IAsyncResult BeginSaveProject(string invokeid, string path, bool flag, AsyncCallback callback, object state)
        {
            return Complete(() => { WriteLog("SaveProject"); return null; }, callback, state);
        }

        public event EventHandler<QuaneVelEventActionErrorDescriptorArgs> AddEvent;

        /// <summary>Adds an error of a project object to the error list.</summary>
        internal void AddError(IQuaneVelDescriptor source, string description)
        {
            WriteLog("Error: " + description);
            EventHandler<QuaneVelEventActionErrorDescriptorArgs> handler = AddEvent;
            if (handler != null)
            {
                handler(this, new QuaneVelEventActionErrorDescriptorArgs(new QuaneVelErrorDescriptor(source, description)));
            }
        }

        #endregion

        #region IQuaneVelSystemInformation

        /// <summary>The folder of the stand-in, with a trailing separator.</summary>
        public string Path
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar; }
        }

        public string XMLSchemaPath
        {
            get { return Path + "XMLSchemas" + System.IO.Path.DirectorySeparatorChar; }
        }

        public string LocalMachineRegistryPath
        {
            get { return CREGISTRYPATH; }
        }

        #endregion
    }

    /// <summary>A list of catalogue entries.</summary>
    public class clsFrameCatalogue : IQuaneVelCatalogue
    {
        public List<IQuaneVelCatalogueNode> Nodes = new List<IQuaneVelCatalogueNode>();

        public ReadOnlyCollection<IQuaneVelCatalogueNode> Collection
        {
            get { return Nodes.AsReadOnly(); }
        }
    }

    /// <summary>A completed host operation; End waits for it and returns its value or throws.</summary>
    public class clsFrameResult : IAsyncResult
    {
        private readonly ManualResetEvent m_Completed = new ManualResetEvent(false);
        private object m_Value;
        private Exception m_Exception;

        public clsFrameResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return m_Completed; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return m_Completed.WaitOne(0); }
        }

        internal void Complete(object value, Exception exception)
        {
            m_Value = value;
            m_Exception = exception;
            m_Completed.Set();
        }

        public object End()
        {
            m_Completed.WaitOne();
            if (m_Exception != null)
            {
                throw m_Exception;
            }
            return m_Value;
        }
    }
}
