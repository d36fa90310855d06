/*
 * ScanActive issue tied to a scan engine instead of a node. Because the node is null, State
 * changes notify no node unless Node is assigned later through the internal setter. Its title
 * falls to the base default branch and reads "ScanActive".
 */
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>scan active</summary>
    public class clsIssueScanActive:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueScanActive(clsScanEngine scanengine):
            base(enumIssueType.ScanActive, scanengine.Addin, null)
        {
            // Exposed read-only through ScanEngine; the constructor dereferences scanengine for
            // the addin, so it must not be null.
            m_ScanEngine = scanengine;
        }

        #endregion

        #region methods

        #endregion

        #region properties

        /// <summary> Scan engine</summary>
        public clsScanEngine ScanEngine
        {
            get
            {
                return(m_ScanEngine);
            }
        }


        #endregion

        #region variables

        /// <summary> Scan engine</summary>
        private clsScanEngine m_ScanEngine = null;

        #endregion

    }

}
