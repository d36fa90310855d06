/*
 * Common base for topology scan issues. It holds the issue type, the owning topology node, the
 * addin and the user-selected state. Title maps the type to a translated string through the
 * addin's IAddinTopologyExtension and falls back to enum names when the addin does not provide it.
 * Setting State stores the value and calls OnStateChange, which tells the node through
 * OnIssueStateChange; subclasses override OnStateChange to apply the user's choice after calling
 * the base. The node may be null at construction and can be assigned once later.
 */
using System;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;


namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>base class for all issues</summary>
    public class clsIssueBase:clsBaseClass
    {
        #region constructor

        /// <summary>constructor, add issue to node</summary>
        public clsIssueBase(enumIssueType issuetype, clsPWBaseAddin addin, clsTopologyNode node)
        {
            m_IssueType = issuetype;
            m_Node = node;
            m_Addin = addin;
            // The as-cast yields null when the addin does not implement IAddinTopologyExtension;
            // GetString then returns enum names instead of translated text.
            m_AddinExtension = addin as IAddinTopologyExtension;
        }

        /// <summary>dispose</summary>
        protected override bool Dispose(bool disposing)
        {
            // Clears the node and addin references so that a disposed issue no longer points into
            // the topology.
            m_Node = null;
            m_Addin = null;

            return (base.Dispose(disposing));
        }

        #endregion

        #region properties

        /// <summary>Addin</summary>
        public clsPWBaseAddin Addin
        {
            get
            {
                return (m_Addin);
            }
        }

        /// <summary>Issue title</summary>
        public virtual String Title
        {
            get
            {
                String str = "";

                // Types without a case here, such as ScanActive, ShowDtmUi, MasterConfiguration
                // and NoIssue, fall to the default branch and show their enum name unless a
                // subclass overrides Title.
                switch (m_IssueType)
                {
                    case enumIssueType.ScanNotSupported:
                        {
                            str = GetString(enumLanguageId.IssueTypeScanNotSupported);
                            break;
                        }
                    case enumIssueType.DTMConfiguration:
                        {
                            str = GetString(enumLanguageId.IssueTypeDTMConfiguration);
                            break;
                        }
                    case enumIssueType.List:
                        {
                            str = GetString(enumLanguageId.IssueTypeList);
                            break;
                        }
                    case enumIssueType.DeviceMatch:
                        {
                            str = GetString(enumLanguageId.IssueTypeDeviceMatch);
                            break;
                        }
                    case enumIssueType.SetAddress:
                        {
                            str = GetString(enumLanguageId.IssueTypeSetAddress);
                            break;
                        }
                    case enumIssueType.MessageBox:
                        {
                            str = GetString(enumLanguageId.IssueTypeMessageBox);
                            break;
                        }
                    case enumIssueType.OtherDeviceFound:
                        {
                            str = GetString(enumLanguageId.IssueTypeOtherDeviceFound);
                            break;
                        }
                    default:
                        {
                            str = m_IssueType.ToString();
                            break;
                        }
                }

                return (str);
            }
        }


        /// <summary>Issuetype</summary>
        public enumIssueType IssueType
        {
            get
            {
                return (m_IssueType);
            }
        }

        /// <summary>Node belonging to issue</summary>
        public clsTopologyNode Node
        {
            get
            {
                return (m_Node);
            }
            internal set // used if node was not known at creation
            {
                // The node can be assigned only while it is still null; any second assignment
                // throws, even with the same node.
                if (m_Node == null)
                {
                    m_Node = value;
                }
                else
                {
                    throw new Exception("clsIssueBase Node already set");
                }
            }
        }



        /// <summary>Reason text why issue was raised</summary>
        public virtual String Reason
        {
            get
            {
                // The base issue has no reason text; subclasses override this.
                return ("");
            }
        }


        /// <summary>User selected issue resolution</summary>
        public enumIssueState State
        {
            set
            {
                // The value is stored before OnStateChange runs, so overrides that read State see
                // the new value. Assigning the same value again still triggers the notification.
                m_State = value;
                OnStateChange();
            }
            get
            {
                return (m_State);
            }
        }



        #endregion

        #region utilities
        /// <summary>Get translated strings</summary>
        protected String GetString(enumLanguageId langid)
        {
            String langstr = "";

            // Without the extension the enum name of the language id is returned, for example
            // "IssueTypeList".
            if (m_AddinExtension != null)
            {
                langstr = m_AddinExtension.GetString(langid);
            }
            else
            {
                langstr = langid.ToString();
            }

            return (langstr);
        }


        /// <summary>state change</summary>
        protected virtual void OnStateChange()
        {
            // tell the node about the change
            if (m_Node != null) m_Node.OnIssueStateChange(this);
        }
        #endregion

        #region variables
        enumIssueType m_IssueType; // type from enum
        clsTopologyNode m_Node; // parent node which issue belongs to

        /// <summary>
        /// Holds the default value of enumIssueState until State is first assigned.
        /// </summary>
        enumIssueState m_State; // issue state

        clsPWBaseAddin m_Addin; // addin
        IAddinTopologyExtension m_AddinExtension; // addin extension if exists

        #endregion

    }
}
