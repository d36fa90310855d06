using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>no issue</summary>
    public class clsIssueNoIssue:clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueNoIssue(clsTopologyNode node):
            base(enumIssueType.NoIssue, node.Addin, node)
        {
        }

        #endregion

    }
}
