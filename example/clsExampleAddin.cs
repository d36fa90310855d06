using System.ComponentModel;
using System.Reflection;

using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Interfaces;
using PWID.EventArgs;
using PWID.Interfaces;

namespace Example
{
    /// <summary>
    /// The caller of the library: a plug-in of the frame application that uses the topology scan.
    /// Its texts are the descriptions of enumLanguageId; its options can be set. Message boxes that
    /// the frame raises while ScanEngine scans go to the engine.
    /// </summary>
    public class clsExampleAddin : clsPWBaseAddin, IAddinTopologyExtension
    {
        public clsExampleAddin(IQuaneVelUIKernel uikernel) : base(uikernel)
        {
            UseGenericDTM = enumUseGenericDtm.Show;
            Add100PercentMatch = true;
            DoHardwareIdent = true;
            AutoDisconnectAfterScan = true;
            DoSafeCopy = true;
            uikernel.ShowMessageBoxValidEvent += UIKernel_ShowMessageBoxValidEvent;
        }

        protected override bool Dispose(bool disposing)
        {
            if (disposing)
            {
                UIKernel.ShowMessageBoxValidEvent -= UIKernel_ShowMessageBoxValidEvent;
            }
            return base.Dispose(disposing);
        }

        /// <summary>The engine that gets the message boxes raised during its scans.</summary>
        public clsScanEngine ScanEngine { get; set; }

        #region IAddinTopologyExtension

        public string GetString(enumLanguageId langid)
        {
            FieldInfo field = typeof(enumLanguageId).GetField(langid.ToString());
            return ((DescriptionAttribute)field.GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description;
        }

        public clsDeviceAssignmentList DeviceAssignmentList { get; set; }
        public enumMasterConfiguration MasterConfiguration { get; set; }
        public enumUseGenericDtm UseGenericDTM { get; set; }
        public bool ShowAllDevices { get; set; }
        public bool Add100PercentMatch { get; set; }
        public bool DoHardwareIdent { get; set; }
        public bool AutoDisconnectAfterScan { get; set; }
        public bool DoSafeCopy { get; set; }

        #endregion

        private void UIKernel_ShowMessageBoxValidEvent(object sender, QuaneVelEventShowMessageBoxValidArgs e)
        {
            if (ScanEngine != null)
            {
                ScanEngine.AddMessageBox(e);
            }
        }
    }
}
