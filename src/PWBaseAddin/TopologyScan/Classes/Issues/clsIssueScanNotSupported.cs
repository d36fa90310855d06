using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>dtm does not support topology scan</summary>
    public class clsIssueScanNotSupported:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueScanNotSupported(clsTopologyNode node):
            base(enumIssueType.ScanNotSupported, node.Addin, node)
        {
        }

        #endregion
    }
}
