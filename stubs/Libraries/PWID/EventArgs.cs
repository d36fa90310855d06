// Replacement for the frame application's interface library (PWID.EventArgs).
using PWID.Classes;
using PWID.Enumerations;
using PWID.Interfaces;

namespace PWID.EventArgs
{
    public class QuaneVelEventBaseArgs : System.EventArgs
    {
    }

    /// <summary>A message box is about to be shown; a handler may answer it and set Cancel.</summary>
    public class QuaneVelEventShowMessageBoxValidArgs : QuaneVelEventBaseArgs
    {
        public QuaneVelEventShowMessageBoxValidArgs(string message, string title, QuaneVelEnumMessageTypes typ)
        {
            Message = message;
            Title = title;
            Typ = typ;
        }

        public string Message { get; private set; }
        public string Title { get; private set; }
        public QuaneVelEnumMessageTypes Typ { get; private set; }
        public QuaneVelEnumMessageReturn MsgReturn { get; set; }
        public bool Cancel { get; set; }
    }

    public class QuaneVelEventActionProjectNodeArgs : QuaneVelEventBaseArgs
    {
        public QuaneVelEventActionProjectNodeArgs(IQuaneVelProjectNode projectnode, bool success)
        {
            ProjectNode = projectnode;
            Success = success;
        }

        public IQuaneVelProjectNode ProjectNode { get; private set; }
        public bool Success { get; private set; }
    }

    public class QuaneVelEventActionErrorDescriptorArgs : QuaneVelEventBaseArgs
    {
        public QuaneVelEventActionErrorDescriptorArgs(QuaneVelErrorDescriptor error)
        {
            Error = error;
        }

        public QuaneVelErrorDescriptor Error { get; private set; }
    }
}
