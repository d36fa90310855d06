using System.Collections.ObjectModel;

using PWID.Interfaces;

namespace PWBaseAddin.BaseClasses
{
    /// <summary>
    /// Base of a plug-in (add-in) that the frame application hosts. The frame hands its UI kernel
    /// to the add-in when it creates it.
    /// </summary>
    public class clsPWBaseAddin : clsPWBaseClass
    {
        private IQuaneVelUIKernel m_UIKernel;

        public clsPWBaseAddin(IQuaneVelUIKernel uikernel)
        {
            m_UIKernel = uikernel;
        }

        public IQuaneVelUIKernel UIKernel
        {
            get { return m_UIKernel; }
        }

        /// <summary>All entries of the host's device catalogue.</summary>
        public ReadOnlyCollection<IQuaneVelCatalogueNode> GetDeviceCatalogueCollection()
        {
            return m_UIKernel.QuaneVelKernel.DeviceCatalogue.Collection;
        }
    }
}
