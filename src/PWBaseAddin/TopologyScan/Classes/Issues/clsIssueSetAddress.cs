/*
 * SetAddress issue created without a node, which can be assigned later through the internal Node
 * setter. Reason looks up its translated text through clsHelper.GetString each time it is read.
 */
using System;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>Set Device adresses issue</summary>
    public class clsIssueSetAddress:clsIssueBase
    {

        #region constructor

        /// <summary>constructor</summary>
        public clsIssueSetAddress(clsPWBaseAddin addin):
            base(enumIssueType.SetAddress, addin, null)
        {
        }

        #endregion

        #region properties override

        /// <summary>Override Reason</summary>
        public override String Reason
        {
            get
            {
                String strret = clsHelper.GetString(Addin, enumLanguageId.IssueTypeReasonSetAddress);
                return (strret);
            }
        }
        #endregion
    }
}
