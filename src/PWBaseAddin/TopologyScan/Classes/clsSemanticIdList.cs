/*
 * Holds one device's identification as an ordered list of clsSemanticId entries and moves it
 * between FDT scan results, the DTMIdentSchema XML form and equality checks. Each list starts with
 * eight fixed entries keyed by enumSemanticId. Protocol- and device-specific values are appended
 * as Undefined entries keyed by SemanticName, with Name holding the protocol-specific name. The
 * FillByScanIdentification overloads read a DeviceIdentInfo, a DeviceScanInfo or an XML
 * DeviceIdentification element and route every value through the SetData overloads, which update a
 * matching entry or append a new one. GetXml writes the layout that the XML reader parses back.
 * The clsSemanticIdDescriptionList chosen for the first protocol supplies the FDT2-to-FDT1.2 name
 * mapping and the implicit entries seeded before filling.
 */
using Fdt;
using Fdt.Dtm.Network;
using PWBaseAddin;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Xml;


namespace PWBaseAddin.TopologyScan.Classes
{
    /// <summary>
    /// Entry order matters: lookups and SetData overloads act on the first matching entry, and
    /// GetXml writes entries in list order.
    /// </summary>
    public class clsSemanticIdList : clsPWBaseClass
    {
        /// <summary>
        /// The eight fixed entries from the constructor come first; the string-keyed SetData
        /// overloads append Undefined entries after them, and this class never removes entries.
        /// </summary>
        private List<clsSemanticId> m_List;
        /// <summary>
        /// Set together with m_DeviceAddress by the DeviceScanInfo fill and copied by Clone;
        /// otherwise it keeps Guid.Empty.
        /// </summary>
        private Guid m_DeviceAddressProtocolId = Guid.Empty;
        /// <summary>
        /// Holds the address object from the last DeviceScanInfo fill. The XML fill resets it to
        /// null, so after reading XML only the IdAddress entry's string value remains.
        /// </summary>
        private DeviceAddress m_DeviceAddress = null;
        /// <summary>
        /// The first item comes from the constructor and later ones from AddProtocol; Clone relies
        /// on this order and passes element 0 to the constructor.
        /// </summary>
        private List<QuaneVelProtocol> m_ProtocolList;
        /// <summary>
        /// Cached description object shared by all lists with the same upper-cased protocol id. For
        /// a null protocol the empty id is used; its tables are empty, so GetFDT12SemanticId then
        /// only removes spaces.
        /// </summary>
        private clsSemanticIdDescriptionList m_SemanticIdDescList;
        /// <summary>
        /// Seeds the fixed entries with empty values. The four DTM entries get an empty name, so
        /// clsSemanticId.Name falls back to the enum name, e.g. "DTMVendor". A null protocol leaves
        /// m_ProtocolList empty.
        /// </summary>
        public clsSemanticIdList(QuaneVelProtocol protocol)
        {
            m_List = new List<clsSemanticId>();
            m_List.Add(new clsSemanticId(enumSemanticId.Protocol, "Protocol", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.IdDeviceTag, "Tag", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.IdSerialNumber, "Serial number", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.IdAddress, "Address", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.DTMName, "", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.DTMVendor, "", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.DTMDescription, "", ""));
            m_List.Add(new clsSemanticId(enumSemanticId.DTMVersion, "", ""));
            m_ProtocolList = new List<QuaneVelProtocol>();
            if (protocol != null)
            {
                m_ProtocolList.Add(protocol);
                m_SemanticIdDescList = clsSemanticIdDescriptionList.GetSemanticIdDescriptionList(protocol.Id);
            }
            else
                m_SemanticIdDescList = clsSemanticIdDescriptionList.GetSemanticIdDescriptionList("");
        }
        /// <summary>
        /// Constructor. Fill the items from the xml element
        /// </summary>
        /// <param name="rootelement">xmlelement to get information from</param>
        public clsSemanticIdList(XmlElement rootelement, QuaneVelProtocol protocol) : this(protocol)
        {
            // The element may itself be DeviceIdentification or hold one as a direct child. Only
            // the first such child is read; with none, the list keeps just the empty fixed
            // entries. Passing true seeds the FDT1.2 implicit entries before the XML values are
            // applied.
            if (rootelement.LocalName == "DeviceIdentification")
            {
                FillByScanIdentification(rootelement, true);
            }
            else
            {
                XmlElement currentelement = null;
                for (int currenti = 0; currenti < rootelement.ChildNodes.Count; currenti++)
                {
                    currentelement = rootelement.ChildNodes[currenti] as XmlElement;
                    if ((currentelement != null) && (currentelement.LocalName == "DeviceIdentification"))
                    {
                        FillByScanIdentification(currentelement, true);
                        break;
                    }
                }
            }
        }
        protected override bool Dispose(bool disposing)
        {
            m_List = null;
            return base.Dispose(disposing);
        }

        /// <summary>
        /// Turns one direct child of DeviceIdentification (idvaluesflag false) or one IdValue
        /// element (true) into an entry, using the attribute layout that GetXml writes.
        /// ident:protocolSpecificName becomes Name, ident:value becomes the value, and the first
        /// RegExpr child supplies the match and nomatch patterns.
        /// </summary>
        private void SetData(System.Xml.XmlElement element, bool idvaluesflag)
        {
            enumSemanticId currentsemanticid = enumSemanticId.Undefined;
            string currentname = "";
            string currentsemanticname = "";
            string currentdata = "";
            List<string> currentmatch = new List<string>();
            string currentnomatch = "";
            string[] semanticidnames = System.Enum.GetNames(typeof(enumSemanticId));
            bool currentregexprflag = false;
            bool currentnotapplicableflag = false;
            if (element.HasAttribute("ident:protocolSpecificName"))
                currentsemanticname = element.Attributes["ident:protocolSpecificName"].Value;

            // The marker "not applicable" sets the flag and takes the real name from ident:name,
            // mirroring how GetXml writes such entries. Without ident:name the name becomes empty.
            if (currentsemanticname == "not applicable")
            {
                currentnotapplicableflag = true;
                if (element.HasAttribute("ident:name"))
                    currentsemanticname = element.Attributes["ident:name"].Value;
                else
                    currentsemanticname = "";
            }
            // A direct child is keyed by its element name, e.g. <IdAddress>. An IdValue is keyed
            // by its ident:name attribute, since all IdValue elements share one element name.
            if (idvaluesflag == false)
                currentname = element.LocalName;
            else
            {
                if (element.HasAttribute("ident:name"))
                    currentname = element.Attributes["ident:name"].Value;
                else
                    currentname = "";
            }
            currentregexprflag = false;
            if (element.HasAttribute("ident:value"))
                currentdata = element.Attributes["ident:value"].Value;
            else
                currentdata = "";
            // Only the first RegExpr child is read, and it has at most one match attribute, so
            // currentmatch ends with zero or one pattern. A RegExpr with neither attribute leaves
            // the entry as a plain value.
            foreach (var currentsubnode in element.ChildNodes)
            {
                XmlElement e2 = currentsubnode as XmlElement;
                if ((e2 != null) && (e2.LocalName == "RegExpr"))
                {
                    if (e2.HasAttribute("match"))
                    {
                        currentmatch.Add(e2.Attributes["match"].Value);
                        currentregexprflag = true;
                    }
                    if (e2.HasAttribute("nomatch"))
                    {
                        currentnomatch = e2.Attributes["nomatch"].Value;
                        currentregexprflag = true;
                    }
                    break;
                }
            }
            currentsemanticid = enumSemanticId.Undefined;
            // The exact, case-sensitive comparison against the enum names means Enum.Parse only
            // ever sees a valid name and cannot throw. A key with no enum member stays Undefined.
            for (int i = 0; i < semanticidnames.Length; i++)
            {
                if (currentname == semanticidnames[i])
                {
                    currentsemanticid = (enumSemanticId)Enum.Parse(typeof(enumSemanticId), currentname);
                    break;
                }
            }
            // Known ids keep only the value and Name through SetData(id, name, data); any patterns
            // or not-applicable flag read above are dropped for them. For the Protocol entry
            // SetValue appends, so two <Protocol> elements with values A and B give "A|B".
            // Undefined entries receive every field, with the key passed as semanticname and
            // protocolSpecificName as name.
            if (currentsemanticid == enumSemanticId.Undefined)
                SetData(currentname, currentsemanticname, idvaluesflag, currentdata, currentmatch, currentnomatch, currentregexprflag, currentnotapplicableflag);
            else
                SetData(currentsemanticid, currentsemanticname, currentdata);

        }
        /// <summary>
        /// Returns the list of protocols connected to the device
        /// </summary>
        public ReadOnlyCollection<QuaneVelProtocol> ProtocolList { get { return m_ProtocolList.AsReadOnly(); } }
        /// <summary>
        /// The device address of generated by fdt2 protocol scan. It is also part of the semantic idenitifacton
        /// </summary>
        public DeviceAddress DeviceAddress { get { return m_DeviceAddress; } }
        /// <summary>
        /// The protocolid which generated the device address.
        /// </summary>
        public Guid DeviceAddressProtocolId { get { return m_DeviceAddressProtocolId; } }
        /// <summary>
        /// returns list of the semantic items
        /// </summary>
        public List<clsSemanticId> List { get { return m_List; } }
        /// <summary>
        /// return a clone of the object
        /// </summary>
        /// <returns>clone of this </returns>
        public clsSemanticIdList Clone()
        {
            // Needs at least one protocol in m_ProtocolList, because element 0 is read without a
            // check. The new list starts with empty fixed entries, so the Protocol value, e.g.
            // "A|B", is copied unchanged rather than appended.
            clsSemanticIdList retsemanticiddescriptionlist = new clsSemanticIdList(m_ProtocolList[0]);
            for(int i=1;i<m_ProtocolList.Count;i++) // the first one is initalized in the constructor
                retsemanticiddescriptionlist.AddProtocol(m_ProtocolList[i]);

            // Fixed entries get only their value through SetData(id, data), so their Name reverts
            // to the constructor default. Undefined entries are appended in source order with
            // SemanticName as key and Name as name, and the ValueMatch list instance is passed on,
            // so the original and the clone share it.
            foreach (clsSemanticId currentitem in m_List)
            {
                if (currentitem.SemanticId == enumSemanticId.Undefined)
                    retsemanticiddescriptionlist.SetData(currentitem.SemanticName, currentitem.Name, currentitem.IdValuesFlag, currentitem.Value, currentitem.ValueMatch, currentitem.ValueNoMatch, currentitem.RegExprFlag, currentitem.NotAppliccable);
                else
                    retsemanticiddescriptionlist.SetData(currentitem.SemanticId, currentitem.Value);

            }
            // The DeviceAddress object is shared by reference with the clone.
            retsemanticiddescriptionlist.m_DeviceAddress = m_DeviceAddress;
            retsemanticiddescriptionlist.m_DeviceAddressProtocolId = m_DeviceAddressProtocolId;
            return retsemanticiddescriptionlist;
        }
        /// <summary>
        /// Add a new protocol to the list for device (multiprotocol)
        /// </summary>
        /// <param name="protocol">The <see cref="QuaneVelProtocol"/> of the protocol for the device id to be added</param>
        public void AddProtocol(QuaneVelProtocol protocol)
        {
            // Does not check for duplicates. The description list stays the one chosen for the
            // first protocol.
            m_ProtocolList.Add(protocol);
        }

        /// <summary>
        /// Compares the ids of the devices. The comparison results the existing and the scaned.
        /// <list type="table">
        /// <item>New id not found (only Protocol ids in the generated list): devidlist contains ids in, which are not in the current id list</item>
        /// <item>New id found: this contains ids in, which CurrentDeviceState list. <b>Not Used</b></item>
        /// </list>
        /// </summary>
        /// <param name="devidlist">device id list to compare with</param>
        public bool IsEqualDevice(clsSemanticIdList devidlist, bool checkprotocol = true)
        {
            // Only Undefined entries take part, plus the Protocol entry when checkprotocol is
            // true; Tag, serial number, address and DTM entries are never compared. Each compared
            // entry needs a counterpart in devidlist with an identical Value string. Entries found
            // only in devidlist do not matter. With nothing to compare, the result stays false.
            bool retisequal = false;
            foreach (clsSemanticId currentscanlist in m_List)
            {
                if ((currentscanlist.SemanticId == enumSemanticId.Undefined) || ((checkprotocol == true)  && (currentscanlist.SemanticId == enumSemanticId.Protocol)))
                {
                    retisequal = false;
                    foreach (clsSemanticId currentexistlist in devidlist.List)
                    {
                        // The key is SemanticId, SemanticName and Name together, so the same
                        // SemanticName reported under a different protocol-specific name counts as
                        // missing. Protocol values are compared as whole strings, so "A|B" and
                        // "B|A" differ, unlike clsSemanticId.Compare, which splits on '|'.
                        // Example: IdTypeID "12" against "12" passes, while "12" against "13" ends
                        // with false.
                        if ((currentscanlist.SemanticId == currentexistlist.SemanticId) && (currentscanlist.SemanticName == currentexistlist.SemanticName) && (currentscanlist.Name == currentexistlist.Name))
                        {
                            retisequal = currentscanlist.Value == currentexistlist.Value;
                            break;
                        }

                    }
                    // A missing or unequal counterpart leaves retisequal false, which also ends
                    // the outer loop.
                    if (retisequal == false)
                        break;
                }

            }
            return retisequal;
        }
        /// <summary>
        /// Every entry of this list, including the blank fixed ones, must find an equal-valued
        /// counterpart in destlist. Extra entries in destlist are ignored, and with no entries the
        /// result is false.
        /// </summary>
        public bool IsEqualList(clsSemanticIdList destlist)
        {
            bool retisequal = false;
            foreach (clsSemanticId currentscanlist in m_List)
            {
                retisequal = false;
                string currentname = "";
                // On this side the key is the enum name for fixed entries and SemanticName for the
                // rest.
                if (currentscanlist.SemanticId != enumSemanticId.Undefined)
                    currentname = currentscanlist.SemanticId.ToString();
                else
                    currentname = currentscanlist.SemanticName;
                foreach (clsSemanticId currentexistlist in destlist.List)
                {
                    string destname = "";
                    // On the destination side the key is Name for IdValues entries and
                    // SemanticName otherwise. Fixed entries get their enum name as SemanticName
                    // from their constructor, so they line up with this side. An IdValues entry
                    // here therefore matches only when its SemanticName equals the destination's
                    // protocol-specific Name.
                    if (currentexistlist.IdValuesFlag == true)
                        destname = currentexistlist.Name;
                    else
                        destname = currentexistlist.SemanticName;
                    if (currentname == destname)
                    {
                        retisequal = currentscanlist.Value == currentexistlist.Value;
                        break;
                    }

                }
                if (retisequal == false)
                    break;

            }
            return retisequal;
        }
        /// <summary>
        /// Builds a DeviceIdentification document that SetData(XmlElement, bool) can read back.
        /// Entries without IdValuesFlag become direct child elements; the others become IdValue
        /// elements inside one IdValues element.
        /// </summary>
        public string GetXml()
        { 
            System.Xml.XmlElement identelement =null;
            System.Xml.XmlElement currentelement = null;
            System.Xml.XmlElement currentregexprelement = null;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            System.Xml.XmlAttribute attrib = null;
            bool  ismadefdt12identvalues = false;
            string currentsemanticename = "";
            identelement = doc.CreateElement("DeviceIdentification");
            doc.AppendChild(identelement);
            attrib = doc.CreateAttribute("xmlns:ident");
            attrib.Value = "x-schema:DTMIdentSchema.xml";
            identelement.Attributes.Append(attrib);
            attrib = doc.CreateAttribute("xmlns:fdt");
            attrib.Value = "x-schema:FDTDataTypesSchema.xml";
            identelement.Attributes.Append(attrib);
            foreach (var currentsemanticid in m_List)
            {
                if (currentsemanticid.IdValuesFlag == false)
                {
                    bool iswriteelement = true;
                    // Fixed entries are written only with a non-empty value; Undefined entries are
                    // always written, even when empty. Example: a fresh list from the constructor
                    // gives an empty DeviceIdentification element carrying only the namespace
                    // attributes.
                    if (currentsemanticid.SemanticId != enumSemanticId.Undefined)
                        iswriteelement = currentsemanticid.Value != "";
                    if (iswriteelement == true)
                    {
                        if (currentsemanticid.SemanticId != enumSemanticId.Undefined)
                            currentsemanticename = currentsemanticid.SemanticId.ToString();
                        else
                            currentsemanticename = currentsemanticid.SemanticName;
                        // The element name is the key that SetData(XmlElement, false) reads back
                        // as LocalName.
                        currentelement = doc.CreateElement(currentsemanticename);
                        identelement.AppendChild(currentelement);
                        attrib = doc.CreateAttribute("ident", "protocolSpecificName", "x-schema:DTMIdentSchema.xml");
                        // A not-applicable entry writes the marker instead of Name and moves Name
                        // to ident:name; the reader detects the marker and restores the flag.
                        if (currentsemanticid.NotAppliccable)
                            attrib.Value = "not applicable";
                        else
                            attrib.Value = currentsemanticid.Name;
                        currentelement.Attributes.Append(attrib);
                        if (currentsemanticid.NotAppliccable)
                        {
                            attrib = doc.CreateAttribute("ident", "name", "x-schema:DTMIdentSchema.xml");
                            attrib.Value = currentsemanticid.Name;
                            currentelement.Attributes.Append(attrib);
                        }
                        // Only the first match pattern is written, so an entry with several
                        // patterns, e.g. from a DeviceIdentValue, reads back with just one. A
                        // regex entry gets no ident:value, and a plain entry gets no RegExpr
                        // child.
                        if (currentsemanticid.RegExprFlag)
                        {
                            currentregexprelement = doc.CreateElement("ident:RegExpr");
                            if ((currentsemanticid.ValueMatch != null)&& (currentsemanticid.ValueMatch.Count>0))
                            {
                                attrib = doc.CreateAttribute("match");
                                attrib.Value = currentsemanticid.ValueMatch[0];
                                currentregexprelement.Attributes.Append(attrib);
                            }
                            if (currentsemanticid.ValueNoMatch != "")
                            {
                                attrib = doc.CreateAttribute("nomatch");
                                attrib.Value = currentsemanticid.ValueNoMatch;
                                currentregexprelement.Attributes.Append(attrib);
                            }
                            currentelement.AppendChild(currentregexprelement);
                        }
                        else
                        {
                            attrib = doc.CreateAttribute("ident", "value", "x-schema:DTMIdentSchema.xml");
                            attrib.Value = currentsemanticid.Value;
                            currentelement.Attributes.Append(attrib);
                        }
                    }
                }
                else
                    ismadefdt12identvalues = true;
            }
            // The second pass places all IdValue elements in one IdValues element after the direct
            // children, whatever their positions in m_List.
            if (ismadefdt12identvalues == true)
            {
                System.Xml.XmlElement identvaluesELement = doc.CreateElement("IdValues");
                identelement.AppendChild(identvaluesELement);
                foreach (var currentsemanticid in m_List)
                {
                    if (currentsemanticid.IdValuesFlag == true)
                    {
                        currentelement = doc.CreateElement("IdValue");
                        identvaluesELement.AppendChild(currentelement);
                        // For IdValue elements ident:name holds SemanticName, where the top level
                        // uses the element name; protocolSpecificName holds Name in both layouts.
                        attrib = doc.CreateAttribute("ident", "protocolSpecificName", "x-schema:DTMIdentSchema.xml");
                        if (currentsemanticid.NotAppliccable)
                            attrib.Value = "not applicable";
                        else
                            attrib.Value = currentsemanticid.Name;
                        currentelement.Attributes.Append(attrib);
                        attrib = doc.CreateAttribute("ident", "name", "x-schema:DTMIdentSchema.xml");
                        attrib.Value = currentsemanticid.SemanticName;
                        currentelement.Attributes.Append(attrib);
                        if (currentsemanticid.RegExprFlag)
                        {
                            currentregexprelement = doc.CreateElement("ident:RegExpr");
                            if ((currentsemanticid.ValueMatch != null) && (currentsemanticid.ValueMatch.Count > 0))
                            {
                                attrib = doc.CreateAttribute("match");
                                attrib.Value = currentsemanticid.ValueMatch[0];
                                currentregexprelement.Attributes.Append(attrib);
                            }
                            if (currentsemanticid.ValueNoMatch != "")
                            {
                                attrib = doc.CreateAttribute("nomatch");
                                attrib.Value = currentsemanticid.ValueNoMatch;
                                currentregexprelement.Attributes.Append(attrib);
                            }
                            currentelement.AppendChild(currentregexprelement);
                        }
                        else
                        {
                            attrib = doc.CreateAttribute("ident", "value", "x-schema:DTMIdentSchema.xml");
                            attrib.Value = currentsemanticid.Value;
                            currentelement.Attributes.Append(attrib);
                        }
                    }

                }

            }
            return doc.OuterXml;
        }
        /// <summary>
        /// returns the semantic id item by name
        /// </summary>
        /// <param name="semanticname">name to search</param>
        /// <returns>the semantic id list item as <see cref="clsSemanticId"/></returns>
        public clsSemanticId GetItem(string semanticname)
        {
            // Matches on SemanticName only. Fixed entries carry their enum name there, so
            // GetItem("Protocol") finds the Protocol entry. Returns the first match, or null when
            // none matches.
            clsSemanticId retitem = null;
            foreach (clsSemanticId currentitem in m_List)
            {
                if (currentitem.SemanticName == semanticname)
                {
                    retitem = currentitem;
                    break;
                }
            }
            return retitem;
        }
        /// <summary>
        /// Fixed ids match on SemanticId alone; Undefined ids also need an equal SemanticName.
        /// Returns null when nothing matches.
        /// </summary>
        public clsSemanticId GetItem(clsSemanticId src)
        {
            clsSemanticId retitem = null;
            foreach (clsSemanticId currentitem in m_List)
            {
                if (currentitem.SemanticId == src.SemanticId)
                {
                    if ((src.SemanticId != enumSemanticId.Undefined) || (currentitem.SemanticName == src.SemanticName))
                    {
                        retitem = currentitem;
                        break;
                    }
                }
            }
            return retitem;
        }

        /// <summary>
        /// Returns the semantic id list item by enumSemanticId
        /// </summary>
        /// <param name="enumid">enumSemanticid Undefined not allowed</param>
        /// <returns>semantic id list item for given enumSemanticId</returns>
        public clsSemanticId GetItem(enumSemanticId enumid)
        {
            clsSemanticId retitem = null;
            foreach (clsSemanticId currentitem in m_List)
            {
                if (currentitem.SemanticId == enumid)
                {
                    retitem = currentitem;
                    break;
                }
            }
            return retitem;
            
        }
        /// <summary>
        /// Set the value for enumSemantiId list item
        /// </summary>
        /// <param name="id">enumSemanticid, not undefined</param>
        /// <param name="data">Value</param>
        public void SetData(enumSemanticId id, string data)
        {
            // Undefined is ignored, since such entries are keyed by SemanticName, and an id
            // without a fixed entry changes nothing. Through SetValue the Protocol entry appends:
            // after "A", SetData(Protocol, "B") gives "A|B", while other ids are overwritten.
            // RegExprFlag is cleared in both cases.
            if (id != enumSemanticId.Undefined)
            {
                foreach (clsSemanticId currentitem in m_List)
                {
                    if (currentitem.SemanticId == id)
                    {
                        currentitem.SetValue(data);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// set the value to semanticiid list item
        /// </summary>
        /// <param name="id">semanticid enum</param>
        /// <param name="name">name</param>
        /// <param name="data">value</param>
        public void SetData(enumSemanticId id,string name, string data)
        {
            // Also overwrites Name. For Undefined the target is chosen by Name rather than
            // SemanticName, and nothing is appended when no entry matches.
            foreach (clsSemanticId currentitem in m_List)
            {
                if (currentitem.SemanticId == id)
                {
                    if((id != enumSemanticId.Undefined) ||(currentitem.Name==name))
                    {
                        currentitem.SetValue(data);
                        currentitem.Name = name;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// set the value
        /// </summary>
        /// <param name="semanticname">SemanticName</param>
        /// <param name="name">Name</param>
        /// <param name="idvaluesflag">IdValues flag if written intp idvalues or fdtid section</param>
        /// <param name="data">data</param>
        /// <param name="match">match expr</param>
        /// <param name="nomatch">nomatch expr</param>
        /// <param name="regexprflag">regexprflag</param>
        /// <param name="notapplicableflag">notapplicableflag</param>
        public void SetData(string semanticname, string name, bool idvaluesflag, string data, List<string> match, string nomatch, bool regexprflag, bool notapplicableflag)
        {
            // Updates the first Undefined entry with this SemanticName or appends a new one, so
            // repeated calls with one key never create duplicates. On update, idvaluesflag is
            // ignored and the entry stays in its section. With regexprflag false, SetValue clears
            // RegExprFlag but leaves the old patterns stored; with it true, SetValueRegExpr keeps
            // the old value.
            bool isfound = false;
            foreach (clsSemanticId currentitem in m_List)
            {
                if ((currentitem.SemanticId == enumSemanticId.Undefined))
                {
                    if (currentitem.SemanticName == semanticname)
                    {
                        if (regexprflag == false)
                            currentitem.SetValue(data);
                        else
                            currentitem.SetValueRegExpr(match, nomatch);
                        currentitem.SetNotApplicableFlag(notapplicableflag);
                        currentitem.SetName(name);
                        isfound= true;
                        break;
                    }
                }
            }
            if(isfound==false)
                m_List.Add(new clsSemanticId(name, semanticname, idvaluesflag, data, match, nomatch, regexprflag, notapplicableflag));

        }
        /// <summary>
        /// set the value
        /// </summary>
        /// <param name="scanvalue">Device Scan Value</param>
        /// <param name="semanticname">SemanticName (should protocol specific, 
        /// so that the same SemanticName value could be set for a specific protocol on the FDT2)
        /// The ProtocolSpecific Semantic IDs should be configured</param>
        /// <param name="idvaluesflag">IdValues flag if written intp idvalues or fdtid section</param>

        public void SetData(Fdt.Dtm.DeviceScanValue scanvalue, string semanticname, bool idvaluesflag)
        {
            // Scan values carry no patterns. An update keeps the NotApplicable flag and clears
            // RegExprFlag through SetValue, and a new entry is created as a plain value. A null
            // scanvalue changes nothing.
            if(scanvalue !=null)
            {
                bool isfound = false;
                foreach (clsSemanticId currentitem in m_List)
                {
                    if ((currentitem.SemanticId == enumSemanticId.Undefined))
                    {
                        if (currentitem.SemanticName == semanticname)
                        {
                            currentitem.SetValue(scanvalue.Value);
                            currentitem.SetName(scanvalue.ProtocolSpecificName);
                            isfound = true;
                            break;
                        }
                    }
                }
                if (isfound == false)
                    m_List.Add(new clsSemanticId(scanvalue.ProtocolSpecificName, semanticname, idvaluesflag, scanvalue.Value, null, "", false, false));
            }

        }
        public void SetData(Fdt.Dtm.DeviceIdentValue<string> identvalue, string semanticname, bool idvaluesflag)
        {
            if (identvalue != null)
            {
                bool isfound = false;
                List<string> regexprlist = null;
                bool regexprflag = false;
                // A null or empty RegularExpressions collection leaves regexprlist null, so the
                // entry becomes a plain value.
                if((identvalue.RegularExpressions !=null)&& (identvalue.RegularExpressions.Count > 0))
                {
                    regexprlist = new List<string>();
                    foreach(Fdt.Dtm.RegularExpression regexpr in identvalue.RegularExpressions)
                    {
                        regexprlist.Add(regexpr.Text);
                    }
                    regexprflag = true;
                }
                foreach (clsSemanticId currentitem in m_List)
                {
                    if ((currentitem.SemanticId == enumSemanticId.Undefined))
                    {
                        if (currentitem.SemanticName == semanticname)
                        {
                            // Order matters: SetValue clears RegExprFlag, then SetValueRegExpr
                            // sets it again only when regexprlist is non-null and also resets
                            // nomatch to empty. In the reverse order the flag would always end up
                            // false.
                            currentitem.SetValue(identvalue.Value);
                            currentitem.SetValueRegExpr(regexprlist, "");
                            currentitem.SetName(identvalue.ProtocolSpecificName);
                            isfound = true;
                            break;
                        }
                    }
                }
                if (isfound == false)
                    m_List.Add(new clsSemanticId(identvalue.ProtocolSpecificName, semanticname, idvaluesflag, identvalue.Value, regexprlist, "", regexprflag, false));
            }

        }
        /// <summary>
        /// The four standard properties go to the direct section under FDT1.2 keys such as
        /// IdTypeID; the SetData overloads skip null values.
        /// </summary>
        public void FillByScanIdentification(Fdt.Dtm.DeviceIdentInfo identinfo)
        {
            SetData(identinfo.DeviceTypeId, "IdTypeID", false);
            SetData(identinfo.HardwareRevision, "IdHardwareRevision", false);
            SetData(identinfo.SoftwareRevision, "IdSoftwareRevision", false);
            SetData(identinfo.ManufacturerId, "IdManufacturer", false);
            // Implicit FDT2 descriptions are stored with the FDT1.2 id as both key and name and
            // with the description's preset value.
            foreach(var currentsemantcidinfo in m_SemanticIdDescList.GetFDT2ImplicitSemanticIdList(null))
            {
                SetData(currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.IdValuesFlag, currentsemantcidinfo.Value, null, "", false, false);

            }
            Fdt.FdtList<Fdt.Dtm.DeviceIdentValue<string>> specificprops = null;
            try
            {
                // An exception from reading ProtocolSpecificProperties is swallowed and treated as
                // having none, so the device-specific properties below are still read.
                specificprops = identinfo.ProtocolSpecificProperties;
            }
            catch { }
            if (specificprops != null)
            {
                foreach (Fdt.Dtm.DeviceIdentValue<string> currentprop in specificprops)
                {
                    // Names are mapped to FDT1.2 keys and stored in the IdValues section: for the
                    // protocol ids listed in clsSemanticIdDescriptionList, "Device Flags" maps to
                    // "DeviceFlag" through the table, and an unlisted name such as "Long Tag"
                    // becomes "LongTag" by removing spaces.
                    SetData(currentprop, m_SemanticIdDescList.GetFDT12SemanticId(currentprop.ProtocolSpecificName), true);

                }
            }
            // Uses the same mapping. A device-specific property whose key equals a
            // protocol-specific one overwrites it, because lookup is by SemanticName.
            if (identinfo.DeviceSpecificProperties != null)
            {
                foreach (Fdt.Dtm.DeviceIdentValue<string> currentprop in identinfo.DeviceSpecificProperties)
                {
                    SetData(currentprop, m_SemanticIdDescList.GetFDT12SemanticId(currentprop.ProtocolSpecificName), true);
                }
            }
        }
        /// <summary>
        /// Unlike the DeviceIdentInfo overload, this also fills the fixed Tag, serial number and
        /// address entries and keeps the address object. The Protocol and DTM entries are not
        /// touched.
        /// </summary>
        public void FillByScanIdentification(Fdt.Dtm.DeviceScanInfo scaninfo)
        {
            SetData(scaninfo.DeviceTypeId, "IdTypeID", false);
            SetData(scaninfo.HardwareRevision, "IdHardwareRevision", false);
            SetData(scaninfo.SoftwareRevision, "IdSoftwareRevision", false);
            SetData(scaninfo.ManufacturerId, "IdManufacturer", false);

            SetData(scaninfo.ManufacturerId, "IdManufacturer", false);
            foreach (var currentsemantcidinfo in m_SemanticIdDescList.GetFDT2ImplicitSemanticIdList(null))
            {
                SetData(currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.IdValuesFlag, currentsemantcidinfo.Value, null, "", false, false);

            }
            foreach (clsSemanticId currentitem in m_List)
            {
                switch (currentitem.SemanticId)
                {
                    // DeviceAddress and its protocol id are stored even when Address is null,
                    // which clears an earlier address object while the IdAddress entry keeps its
                    // old text.
                    case enumSemanticId.IdAddress:
                        if (scaninfo.Address != null)
                            currentitem.SetValue(scaninfo.Address.Address);
                        m_DeviceAddress = scaninfo.Address;
                        m_DeviceAddressProtocolId = scaninfo.ProtocolId;
                        break;
                    case enumSemanticId.IdDeviceTag:
                        if (scaninfo.Tag != null)
                            currentitem.SetValue(scaninfo.Tag.Value);
                        break;
                    case enumSemanticId.IdSerialNumber:
                        if (scaninfo.SerialNumber != null)
                            currentitem.SetValue(scaninfo.SerialNumber.Value);
                        break;

                }
            }
            // Properties are mapped to FDT1.2 keys and stored in the IdValues section, as in the
            // DeviceIdentInfo overload.
            if (scaninfo.ProtocolSpecificProperties != null)
            {
                foreach (Fdt.Dtm.DeviceScanValue currentprop in scaninfo.ProtocolSpecificProperties)
                {
                    SetData(currentprop, m_SemanticIdDescList.GetFDT12SemanticId(currentprop.ProtocolSpecificName), true);

                }
            }
            if (scaninfo.DeviceSpecificProperties != null)
            {
                foreach (Fdt.Dtm.DeviceScanValue currentprop in scaninfo.DeviceSpecificProperties)
                {
                    SetData(currentprop, m_SemanticIdDescList.GetFDT12SemanticId(currentprop.ProtocolSpecificName), true);
                }
            }

        }
        /// <summary>
        /// With deviceidentflag, the FDT1.2 implicit descriptions are seeded first, so XML values
        /// overwrite them by SemanticName. For the listed protocols, PhysicalSignalingCode is
        /// seeded into IdValues with match ".*". If that name is not an enumSemanticId member, an
        /// IdValue with ident:name="PhysicalSignalingCode" and ident:value="5" then turns it into
        /// the plain value "5".
        /// </summary>
        public void FillByScanIdentification(XmlElement element, bool deviceidentflag)
        {
            XmlElement currentelement = null;
            if (deviceidentflag)
            {
                foreach (var currentsemantcidinfo in m_SemanticIdDescList.GetFDT12ImplicitSemanticIdList(null))
                {
                    List<string> regexprlist = null;
                    if (currentsemantcidinfo.RegExpr != null)
                    {

                        regexprlist = new List<string>();
                        regexprlist.Add(currentsemantcidinfo.RegExpr);
                    }
                   SetData(currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.Fdt12SemanticId, currentsemantcidinfo.IdValuesFlag, currentsemantcidinfo.Value, regexprlist, "", (regexprlist!=null), false);
                }
            }
            // Reset before reading, since the XML holds no address object;
            // m_DeviceAddressProtocolId keeps its value.
            m_DeviceAddress = null;
            foreach (XmlNode currentxmlnode in element.ChildNodes)
            {
                currentelement = currentxmlnode as XmlElement;
                if (currentelement != null)
                {
                    // Each IdValue child of IdValues goes through the IdValue reader,
                    // IdBusProtocol elements are skipped, and every other direct child is read
                    // with idvaluesflag false.
                    if (currentelement.LocalName == "IdValues")
                    {
                        XmlElement currentidvalueselement = null;
                        foreach (XmlNode currentidvaluenode in currentelement.ChildNodes)
                        {
                            currentidvalueselement = currentidvaluenode as XmlElement;
                            if ((currentidvalueselement != null) && (currentidvalueselement.LocalName == "IdValue"))
                                SetData(currentidvalueselement, true);
                        }
                    }
                    else  if (currentelement.LocalName != "IdBusProtocol")
                        SetData(currentelement, false);
                }
            }


        }
    }
}
