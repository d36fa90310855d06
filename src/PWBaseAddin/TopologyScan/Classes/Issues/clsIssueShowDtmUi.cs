/*
 * Issue asking for a DTM user interface to be shown for a node. It stores the UI source
 * descriptor, the user interface type and extra type information, all exposed read-only. The title
 * falls to the base default branch and reads "ShowDtmUi". The addin is taken from the node, so the
 * node must not be null.
 */
using System;
using PWID.Enumerations;
using PWID.Interfaces;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>show dtm ui issue</summary>
    public class clsIssueShowDtmUi:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueShowDtmUi(clsTopologyNode node, IQuaneVelDescriptor uisource, QuaneVelEnumUserinterfaceType uityp, String uitypinfo):
            base(enumIssueType.ShowDtmUi, node.Addin, node)
        {
            // Stored as given with no checks; a null uitypinfo replaces the "" initializer of
            // m_UiTypInfo.
            m_UiSource = uisource;
            m_UiTyp = uityp;
            m_UiTypInfo = uitypinfo;
        }

        /// <summary>dispose</summary>
        protected override bool Dispose(bool disposing)
        {
            // remark: currently cannot dispose uisource, because we want to recall the dialog
            return (base.Dispose(disposing));
        }

        #endregion

        #region properties

        /// <summary> UiTyp</summary>
        public QuaneVelEnumUserinterfaceType UiTyp
        {
            get
            {
                return(m_UiTyp);
            }
        }

        /// <summary> UiTypInfo</summary>
        public String  UiTypInfo
        {
            get
            {
                return(m_UiTypInfo);
            }
        }

        /// <summary> UiSource</summary>
        public IQuaneVelDescriptor UiSource
        {
            get
            {
                return(m_UiSource);
            }
        }
        #endregion

        #region variables

        /// <summary> UiTyp</summary>
        private QuaneVelEnumUserinterfaceType m_UiTyp;

        /// <summary> UiSource</summary>
        private IQuaneVelDescriptor m_UiSource;

        /// <summary> UiTypInfo</summary>
        private String m_UiTypInfo = "";

        #endregion
    }
}
