using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
  /// <summary>dtm implementation error</summary>
  public class clsIssueList:clsIssueBase
  {
    #region constructor

    /// <summary>constructor</summary>
    public clsIssueList(clsTopologyNode node):
        base(enumIssueType.List, node.Addin, node)
    {
    }

    #endregion

    #region properties Issue dependant

    #endregion
  }
}
