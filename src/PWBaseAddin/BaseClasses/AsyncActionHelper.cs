using PWID.Enumerations;
using PWID.Interfaces;
using PWUtil5;

namespace PWBaseAddin.BaseClasses
{
    /// <summary>Runs asynchronous UI-kernel actions and waits for their result.</summary>
    public static class AsyncActionHelper
    {
        /// <summary>Shows a message box through the UI kernel and returns the user's answer.</summary>
        public static QuaneVelEnumMessageReturn ShowMessageBox(IQuaneVelUIKernel uikernel, object owner, string text, string title, QuaneVelEnumMessageTypes buttons)
        {
            IQuaneVelUIKernelAction kernelaction = (IQuaneVelUIKernelAction)uikernel;
            return kernelaction.EndShowMessageBox(kernelaction.BeginShowMessageBox(clsGuid.GetGuid(false), owner, text, title, buttons, null, null));
        }
    }
}
