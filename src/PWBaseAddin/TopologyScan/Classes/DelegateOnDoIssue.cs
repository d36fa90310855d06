/*
 * Event signature giving a sender and a clsIssueBase issue object.
 */
using PWBaseAddin.TopologyScan.Classes.Issues;

namespace PWBaseAddin.TopologyScan.Classes
{
    public delegate void DelegateOnDoIssue(object source, clsIssueBase issue);
}
