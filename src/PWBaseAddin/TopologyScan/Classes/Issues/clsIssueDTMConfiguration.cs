/*
 * DTMConfiguration issue bound to a node, carrying a reason text that the caller supplies and that
 * Reason returns. The title comes from the base type mapping. The addin is taken from the node, so
 * the node must not be null.
 */
using System;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>dtm configuration issue</summary>
    public class clsIssueDTMConfiguration:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueDTMConfiguration(clsTopologyNode node, String reason):
            base(enumIssueType.DTMConfiguration, node.Addin, node)
        {
            // Stored as given; a null argument replaces the "" initializer, and Reason then
            // returns null.
            m_Reason = reason;
        }

        #endregion

        #region properties Issue dependant

        /// <summary>Reason text why issue was raised</summary>
        public override String Reason
        {
            get
            {
                return (m_Reason);
            }
        }



        #endregion


        #region variables
        String m_Reason = "";
        #endregion
    }
}
