using PWID.Enumerations;
using PWID.Interfaces;

namespace PWBaseAddin.BaseClasses
{
    /// <summary>
    /// Base of the plug-in's objects. It describes itself to the host as the plug-in: its type name
    /// and the plug-in version. The descriptor members are explicit so that their names do not
    /// reach the derived classes.
    /// </summary>
    public class clsPWBaseClass : clsBaseClass, IQuaneVelDescriptor
    {
        #region IQuaneVelDescriptor

        string IQuaneVelDescriptor.Id
        {
            get { return GetType().FullName; }
        }

        string IQuaneVelDescriptor.Version
        {
            get { return QuaneVel.PWVersion.CVERSION; }
        }

        QuaneVelEnumObjectTyp IQuaneVelDescriptor.ObjectTyp
        {
            get { return QuaneVelEnumObjectTyp.Addin; }
        }

        #endregion
    }
}
