/*
 * Keeps the chosen catalogue entry for each scanned device and persists these choices as XML.
 * clsDeviceAssignment pairs a catalogue match with the scanned id list it was chosen for.
 * clsDeviceAssignmentList loads the file in its constructor, resolves each saved entry against the
 * current catalogue by name and vendor, and recomputes its match value. AddDeviceAssignment and
 * RemoveDeviceAssignment change the list and mark it changed. SaveList, also called from Dispose,
 * rewrites the whole file only when something changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.IO;


using PWUtil5;

using PWBaseAddin.BaseClasses;
using PWID.Classes;
using PWID.Interfaces;


namespace PWBaseAddin.TopologyScan.Classes
{
    /// <summary>
    /// One chosen or reloaded assignment; every construction in this file passes null for the
    /// catalogue list.
    /// </summary>
    public class clsDeviceAssignment : clsPWBaseClass
    {
        private clsCatalogueMatch m_CatalogueMatch = null;
        private clsSemanticIdList m_ScanSemanticIdList = null;
        private List<clsCatalogueMatch> m_CatalogueList = null;

        ////////////////////
        // Construction   //
        ////////////////////
        public clsDeviceAssignment(clsCatalogueMatch catmatch, clsSemanticIdList scansemanticidlist, List<clsCatalogueMatch> catlist)
        {
            m_CatalogueMatch = catmatch;
            m_ScanSemanticIdList = scansemanticidlist;
            m_CatalogueList = catlist;
        }

        ////////////////////
        // Dispose        //
        ////////////////////
        protected override bool Dispose(bool disposing)
        {
            m_CatalogueMatch = null;
            m_ScanSemanticIdList = null;
            m_CatalogueList = null;

            return base.Dispose(disposing);
        }

        ////////////////////
        // Properties     //
        ////////////////////

        // CatalogueMatch //
        public clsCatalogueMatch CatalogueMatch
        {
            get
            {
                return m_CatalogueMatch;
            }
        }

        // ScanSemanticIdList //
        public clsSemanticIdList ScanSemanticIdList
        {
            get
            {
                return m_ScanSemanticIdList;
            }
        }

        // CatalogueList //
        public List<clsCatalogueMatch> CatalogueList
        {
            get
            {
                return m_CatalogueList;
            }
        }
    }

    public class clsDeviceAssignmentList : clsPWBaseClass
    {
        /// <summary>
        /// The file name is appended directly to the list path, so the path must already end with a
        /// directory separator.
        /// </summary>
        private const string CQUANEVEL_ASSIGNMENTLIST_FILE = "PWScanAssignmentList.dat";
        /// <summary>
        /// On load a file whose stored version differs from this value is ignored and the list
        /// starts empty.
        /// </summary>
        private const string CASSIGNMENTLIST_VERSION = "1";

        private const string CROOT = "QuaneVelScanAssignmentList";
        private const string CMAIN = "PWTopologyScan";
        private const string CNODES = "Nodes";
        private const string CNODE = "Node";
        private const string CCREATORVERSION = "creatorVersion";
        private const string CVERSION = "version";

        private List<clsDeviceAssignment> m_List = null;
        /// <summary>
        /// Set by every add and by each successful remove, cleared after a save; SaveList writes
        /// nothing while it is false.
        /// </summary>
        private bool m_Changed = false;
        private string m_ListPath = "";
        //////////////////////////
        // Constructor          //
        //////////////////////////
        public clsDeviceAssignmentList(string listpath, ReadOnlyCollection<IQuaneVelCatalogueNode> cataloguecol)
        {
            m_ListPath = listpath;

            m_List = new List<clsDeviceAssignment>();
            // Loading happens here, so the catalogue collection must be complete by now: saved
            // entries whose node is not in it are dropped.
            this.LoadScanAssignmentList(cataloguecol);
        }

        //////////////////////////
        // Dispose              //
        //////////////////////////
        protected override bool Dispose(bool disposing)
        {
            // Changes are saved only on an explicit Dispose; with disposing false they are not
            // written.
            if (disposing == true)
            {
                if (m_List != null)
                {
                    if (m_Changed == true)
                    {
                        this.SaveList();
                    }
                }
            }

            m_List = null;

            return base.Dispose(disposing);
        }


        //////////////////////////
        // Private              //
        //////////////////////////
        private void LoadScanAssignmentList(ReadOnlyCollection<IQuaneVelCatalogueNode> catnodcol)
        {
            clsXml xml = null;
            string fl = m_ListPath + CQUANEVEL_ASSIGNMENTLIST_FILE;

            // A missing, unreadable or wrong-version file leaves the list empty and raises no
            // error.
            if (File.Exists(fl))
            {
                xml = new clsXml();

                try
                {
                    xml.Load(fl);
                }
                catch
                {
                    xml = null;
                }

                if (xml != null)
                {
                    if (xml.GetInformation(CROOT + "/" + CMAIN + "/" + CVERSION, null, "") != CASSIGNMENTLIST_VERSION)
                    {
                        xml = null;
                    }

                }

                // de-serialize list of connected nodes which are supported by QuaneVel
                if (xml != null)
                {
                    XmlElement nodes = null;
                    XmlElement node = null;

                    nodes = xml.GetFirstElement(CROOT + "/" + CNODES, null);
                    if (nodes != null)
                    {
                        XmlElement el = null;
                        string name = "", vendor = "";
                        enumSupportLevel supportlevel;
                        clsSemanticIdList idlist = null;
                        clsCatalogueMatch catalogmatch = null;
                        string str = "";

                        node = xml.GetFirstChildElement(nodes);

                        // Each child of Nodes is kept only if its CatalogueNode name and vendor
                        // are found in the catalogue and both SemanticData elements exist;
                        // anything else is skipped silently.
                        while (node != null)
                        {
                            el = xml.GetFirstElement("CatalogueNode", node);
                            catalogmatch = null;

                            if (el != null) // catalogue device
                            {
                                IQuaneVelCatalogueNode catalognode = null;

                                name = xml.GetInformationByElement(el, "name", "");
                                vendor = xml.GetInformationByElement(el, "vendor", "");
                                str = xml.GetInformationByElement(el, "supportlevel", "");

                                // Empty or non-numeric support levels fall back to UserAdded; any
                                // integer is cast to the enum unchecked, matching SaveList, which
                                // writes the level as its integer value.
                                if (str != "")
                                {
                                    try
                                    {
                                        supportlevel = (enumSupportLevel)Convert.ToInt32(str);
                                    }
                                    catch
                                    {
                                        supportlevel = enumSupportLevel.UserAdded;
                                    }
                                }
                                else
                                {
                                    supportlevel = enumSupportLevel.UserAdded;
                                }

                                // Linear search for the first node with equal name and vendor; the
                                // else branch clears the variable each pass so it ends null when
                                // nothing matches, also for an empty collection.
                                for (int i = 0; i < catnodcol.Count; i++)
                                {
                                    catalognode = catnodcol[i];
                                    if (catalognode.Name == name && catalognode.Vendor == vendor)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        catalognode = null;
                                    }
                                }

                                // read catalogue semantic id list
                                if (catalognode != null)
                                {
                                    el = xml.GetFirstElement("SemanticData", el);
                                    if (el != null)
                                    {
                                        // Uses the constructor that takes the saved support level
                                        // as is, so no ident parsing or topology-placement
                                        // downgrade is repeated on load.
                                        catalogmatch = new clsCatalogueMatch(catalognode, new clsSemanticIdList(el, new QuaneVelProtocol(Guid.Empty.ToString(), "")), supportlevel);
                                    }
                                }

                            }
                            else
                            {
                                catalogmatch = null;
                            }

                            // asssign semantic id list
                            if (catalogmatch != null)
                            {
                                el = xml.GetFirstElement("SemanticData", node);
                                if (el != null)
                                {

                                    idlist = new clsSemanticIdList(el, new QuaneVelProtocol(Guid.Empty.ToString(), ""));
                                    // The match value is not stored in the file; it is recomputed
                                    // here against the saved scan ids.
                                    catalogmatch.CalculateMatchValue(idlist);

                                    m_List.Add(new clsDeviceAssignment(catalogmatch, idlist, null));
                                }
                            }
                            node = xml.GetNextElement(node);
                        }
                    }
                }

            }
        }


        ////////////////////////
        // properties         //
        ////////////////////////
        public List<clsDeviceAssignment> List
        {
            get
            {
                return m_List;
            }
        }

        ////////////////////////
        // public             //
        ////////////////////////

        // AddDeviceAssignment //
        public void AddDeviceAssignment(clsCatalogueMatch catmatch, clsSemanticIdList idlist)
        {
            clsDeviceAssignment deviceassignment = null;

            // remove existing items
            foreach (clsDeviceAssignment deviceassignmentold in m_List)
            {
                // Only the first entry for an equal device is removed; the break is required
                // because removing from m_List inside its foreach would make the enumerator throw
                // on its next step.
                if (deviceassignmentold.ScanSemanticIdList.IsEqualDevice(idlist, true))
                {
                    m_List.Remove(deviceassignmentold);
                    break;
                }
            }

            // add new item
            deviceassignment = new clsDeviceAssignment(catmatch, idlist, null);
            // The new assignment always goes to the end, so replacing an entry moves it to the
            // last position.
            m_List.Add(deviceassignment);

            m_Changed = true;
        }

        // RemoveDeviceAssignment //
        public bool RemoveDeviceAssignment(clsDeviceAssignment deviceassignment)
        {
            bool ret = false;

            // An assignment not in the list returns false and leaves the changed flag as it was.
            if (m_List.Contains(deviceassignment) == true)
            {
                m_List.Remove(deviceassignment);
                m_Changed = true;
                ret = true;
            }

            return ret;
        }

        // SaveList //
        public void SaveList()
        {
            if (m_Changed == true)
            {
                XmlTextWriter myWriter = null;

                XmlElement xmlRoot = null;
                XmlElement xmlElement = null;
                XmlElement xmlNodeElement = null;
                XmlElement xmlSemanticData = null;
                XmlDocument docXml = new XmlDocument();
                XmlAttribute xmlAttrib = null;

                IQuaneVelDescriptor descr = null;

                string file = m_ListPath + CQUANEVEL_ASSIGNMENTLIST_FILE;

                // The file is rewritten from scratch with every entry on each save.
                myWriter = new XmlTextWriter(file, null);
                myWriter.Formatting = System.Xml.Formatting.Indented;
                myWriter.Indentation = 2;

                xmlRoot = docXml.CreateElement(CROOT);
                docXml.AppendChild(xmlRoot);

                // The list's own descriptor supplies the Id and creator version attributes.
                descr = this;

                xmlElement = docXml.CreateElement(CMAIN);
                xmlAttrib = docXml.CreateAttribute("Id");
                xmlAttrib.Value = descr.Id;
                xmlElement.Attributes.Append(xmlAttrib);
                xmlAttrib = docXml.CreateAttribute(CCREATORVERSION);
                xmlAttrib.Value = descr.Version;
                xmlElement.Attributes.Append(xmlAttrib);
                xmlAttrib = docXml.CreateAttribute(CVERSION);
                xmlAttrib.Value = CASSIGNMENTLIST_VERSION;
                xmlElement.Attributes.Append(xmlAttrib);
                xmlRoot.AppendChild(xmlElement);

                xmlElement = docXml.CreateElement(CNODES);
                xmlRoot.AppendChild(xmlElement);
                // From here xmlRoot points at the Nodes element, so every Node below is appended
                // there.
                xmlRoot = xmlElement;

                foreach (clsDeviceAssignment match in m_List)
                {
                    xmlNodeElement = docXml.CreateElement(CNODE);
                    xmlRoot.AppendChild(xmlNodeElement);

                    // Each Node holds a CatalogueNode element with name, vendor, integer support
                    // level and the catalogue's SemanticData inside it, plus a sibling
                    // SemanticData with the scanned ids; LoadScanAssignmentList reads back this
                    // same shape.
                    xmlElement = docXml.CreateElement("CatalogueNode");
                    xmlNodeElement.AppendChild(xmlElement);

                    xmlAttrib = docXml.CreateAttribute("name");
                    xmlAttrib.Value = match.CatalogueMatch.CatalogueNode.Name;
                    xmlElement.Attributes.Append(xmlAttrib);
                    xmlAttrib = docXml.CreateAttribute("vendor");
                    xmlAttrib.Value = match.CatalogueMatch.CatalogueNode.Vendor;
                    xmlElement.Attributes.Append(xmlAttrib);
                    xmlAttrib = docXml.CreateAttribute("supportlevel");
                    xmlAttrib.Value = ((int)match.CatalogueMatch.SupportLevel).ToString();
                    xmlElement.Attributes.Append(xmlAttrib);

                    xmlSemanticData = docXml.CreateElement("SemanticData");
                    xmlSemanticData.InnerXml = match.CatalogueMatch.SemanticIdList.GetXml();
                    xmlElement.AppendChild(xmlSemanticData);

                    xmlElement = docXml.CreateElement("SemanticData");
                    xmlElement.InnerXml = match.ScanSemanticIdList.GetXml();
                    xmlNodeElement.AppendChild(xmlElement);
                }

                docXml.Save(myWriter);

                myWriter.Close();

                clsFile.AllowAllAccess(file);

                // Cleared only after the write, so an exception while saving leaves the list
                // marked changed.
                m_Changed = false;
            }
        }

    }
}
