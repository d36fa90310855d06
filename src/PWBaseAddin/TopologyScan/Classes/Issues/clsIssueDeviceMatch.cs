using System;
using System.Collections.Generic;
using PWID.Classes;
using PWBaseAddin.BaseClasses;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>device list issue</summary>
    public class clsIssueDeviceMatch : clsIssueBase
    {
        #region constructor

        /// <summary>constructor</summary>
        public clsIssueDeviceMatch(clsPWBaseAddin addin, String issuereason, List<clsCatalogueMatch> matchlist, List<clsCatalogueMatch> fullmatchlist, clsSemanticIdList idlist):
            base(enumIssueType.DeviceMatch, addin, null)
        {
            // issue reason is used to override default reason
            m_IssueReason = issuereason;

            // Takes the first protocol only; throws if idlist is null or its ProtocolList is
            // empty.
            m_Protocol = idlist.ProtocolList[0];
            // May hold only the protocol-filtered matches, while FullCatalogueMatchList keeps all
            // of them.
            m_CatalogueMatchList = matchlist; // maybe longer list only containing the protocol catalogue match items
            FullCatalogueMatchList = fullmatchlist; // full catalogue list
            m_SemanticIdList = idlist;
        }

        /// <summary>dispose</summary>
        protected override bool Dispose(bool disposing)
        {
            m_CatalogueMatchList = null;
            m_SemanticIdList = null;
            FullCatalogueMatchList = null;

            return (base.Dispose(disposing));
        }

        #endregion



        #region properties

        /// <summary>Return scan IDs</summary>
        public clsSemanticIdList SemanticIdList
        {
            get
            {
                return (m_SemanticIdList);
            }
        }

        /// <summary>Return device list, uses IDs in clsSemanticIdList</summary>
        public List<clsCatalogueMatch> CatalogueMatchList
        {
            get
            {
                return (m_CatalogueMatchList);
            }
        }

        /// <summary>Return device list, uses IDs in clsSemanticIdList</summary>
        public List<clsCatalogueMatch> FullCatalogueMatchList
        {
            get;
            private set;
        }

        /// <summary>List of protocols</summary>
        public QuaneVelProtocol Protocol
        {
            get
            {
                return (m_Protocol);
            }
        }

        #endregion

        #region Properties override

        /// <summary>Reason text why issue was raised</summary>
        public override String Reason
        {
            get
            {
                // A null reason falls back to the base "", but an empty string passed in is
                // returned as is.
                if (m_IssueReason != null) return (m_IssueReason);

                return (base.Reason);
            }
        }


       #endregion

       #region variables

       List<clsCatalogueMatch> m_CatalogueMatchList;

       QuaneVelProtocol m_Protocol; // PROFIBUS, FF, HART

       clsSemanticIdList m_SemanticIdList;

       String m_IssueReason;

       #endregion
    }
}
