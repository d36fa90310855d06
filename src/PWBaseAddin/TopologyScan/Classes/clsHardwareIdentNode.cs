/*
 * Holds the identification result for one topology node: the catalogue matches found for it, a
 * wider full list, its scanned semantic ids and a protocol id. The data is only stored and handed
 * out through read-only properties.
 */
using System.Collections.Generic;

using PWUtil5;

using PWBaseAddin.BaseClasses;
using PWID.Interfaces;
using PWID.Classes;


namespace PWBaseAddin.TopologyScan.Classes
{
    public class clsHardwareIdentNode : clsPWBaseClass
    {
        #region Data members

        private clsTopologyNode m_TopologyNode = null;
        private List<clsCatalogueMatch> m_IdentList = null;
        private List<clsCatalogueMatch> m_FullList = null;
        private clsSemanticIdList m_IdList = null;
        private string m_ProtocolId = "";

        #endregion



        ////////////////////
        // Construction   //
        ////////////////////
        public clsHardwareIdentNode(clsTopologyNode node, List<clsCatalogueMatch> fulllist, List<clsCatalogueMatch> identlist, clsSemanticIdList idlist, string protocolid)
        {
            // The ident list is copied into a new list, so later changes to the caller's list do
            // not show in CatalogMatchList; the copy is shallow, and the full list and id list are
            // kept by reference.
            m_IdentList = new List<clsCatalogueMatch>();
            foreach (clsCatalogueMatch match in identlist)
            {
                m_IdentList.Add(match);
            }

            m_TopologyNode = node;
            m_FullList = fulllist;
            m_IdList = idlist;
            m_ProtocolId = protocolid;
        }

        ////////////////////
        // Dispose        //
        ////////////////////
        protected override bool Dispose(bool disposing)
        {
            // Dispose only drops references; the referenced objects are not disposed here.
            m_IdentList = null;
            m_TopologyNode = null;
            m_FullList = null;
            m_IdList = null;

            return base.Dispose(disposing);
        }

        ////////////////////
        // Properties     //
        ////////////////////

        // TopologyNode //
        public clsTopologyNode TopologyNode
        {
            get
            {

                return m_TopologyNode;

            }
        }

        // CatalogMatchList //
        public List<clsCatalogueMatch> CatalogMatchList
        {
            get
            {
                return m_IdentList;
            }

        }

        // FullList //
        public List<clsCatalogueMatch> FullList
        {
            get
            {
                return m_FullList;
            }

        }

        // SemanticIdList //
        public clsSemanticIdList SemanticIdList
        {
            get
            {
                return m_IdList;
            }
        }

        // ProtocolId //
        public string ProtocolId
        {
            get
            {
                return m_ProtocolId;
            }
        }
    }
}
