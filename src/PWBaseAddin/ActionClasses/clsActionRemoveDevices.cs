using System;
using System.Collections.Generic;

using PWBaseAddin.BaseClasses;
using PWID.Exceptions;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.ActionClasses
{
    /// <summary>
    /// Deletes the devices with the given project-node ids from the project, one after the other. An
    /// id no longer in the project (removed with its parent) is skipped. The first failure ends the
    /// action in Failed with the host's exception.
    /// </summary>
    public class clsActionRemoveDevices : clsBaseAction
    {
        private List<string> m_DeviceList;
        private int m_Index;

        public clsActionRemoveDevices(clsPWBaseAddin addin, string[] devicelist)
            : base(addin)
        {
            m_DeviceList = new List<string>(devicelist);
        }

        /// <summary>The project node with the given id, or null.</summary>
        internal static IQuaneVelProjectNode FindProjectNode(clsPWBaseAddin addin, string id)
        {
            foreach (IQuaneVelProjectNode node in addin.UIKernel.QuaneVelKernel.Project.Collection)
            {
                if (node.Id == id)
                {
                    return node;
                }
            }
            return null;
        }

        protected override void DoStartAction()
        {
            m_Index = 0;
            RemoveNext();
        }

        private void RemoveNext()
        {
            IQuaneVelProjectNode node = null;
            while (node == null && m_Index < m_DeviceList.Count)
            {
                node = FindProjectNode(Addin, m_DeviceList[m_Index]);
                m_Index++;
            }

            if (node == null)
            {
                SetState(enumActionState.Done);
            }
            else if (Addin.UIKernel.QuaneVelKernel.Project.BeginRemoveProjectNode(clsGuid.GetGuid(false), node, Project_RemoveProjectNode, null) == null)
            {
                SetException(new QuaneVelExceptionInternalError("RemoveProjectNode: Begin function returned null"));
                SetState(enumActionState.Failed);
            }
        }

        private void Project_RemoveProjectNode(IAsyncResult result)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                Addin.UIKernel.QuaneVelKernel.Project.EndRemoveProjectNode(result);
            }
            catch (Exception e)
            {
                SetException(e);
                SetState(enumActionState.Failed);
                return;
            }
            RemoveNext();
        }
    }
}
