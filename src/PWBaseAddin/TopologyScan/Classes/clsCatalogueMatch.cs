/*
 * Scores how well one catalogue device entry fits a device found by a scan. A clsCatalogueMatch
 * pairs a catalogue node with the semantic ids that entry declares and with a support level. Those
 * come either as a ready list or from FDT identification info or a DeviceIdentification XML
 * element. CalculateMatchValue compares the ids with a scanned id list. It adds a base percentage
 * chosen by support level (0 to 50) and up to 50 more from weighted per-id comparisons, where
 * mismatches subtract. The result and a readable breakdown stay in MatchValue and MatchCalcStr
 * until the next call.
 */
using System.Collections.Generic;
using System.Xml;

using PWUtil5;

using PWBaseAddin.BaseClasses;
using PWID.Interfaces;



using FdtEnumDeviceSupportLevel = Fdt.Dtm.DeviceSupportLevel;
using PBDtmIDT = PWID.Classes.QuaneVelProtocol;


namespace PWBaseAddin.TopologyScan.Classes
{
    public class clsCatalogueMatch : clsPWBaseClass
    {
        /// <summary>
        /// Semantic id names used to look up the same entry in both the catalogue list and the
        /// scanned list; they also drive the weighted part of CalculateMatchValue.
        /// </summary>
        private const string ID_BUSPROTOCOLVERSION = "IdBusProtocolVersion";
        private const string ID_MANUFACTURER = "IdManufacturer";
        private const string ID_TYPEID = "IdTypeID";
        private const string ID_SOFTWAREREVISION = "IdSoftwareRevision";
        private const string ID_HARDWAREREVISION = "IdHardwareRevision";

        private IQuaneVelCatalogueNode m_CatalogueNode = null;
        private clsSemanticIdList m_SemanticIdList = null;
        /// <summary>
        /// Specific stays in place when no ident data is given or when a support level value is not
        /// recognised by the mapping switches.
        /// </summary>
        private enumSupportLevel m_SupportLevel = enumSupportLevel.Specific;
        /// <summary>
        /// Last score from CalculateMatchValue, 0 until it is called; it can go down to -25 when
        /// the base score is 0 and every compared id mismatches (-12 points over weight 24, times
        /// 50).
        /// </summary>
        private int m_MatchValue = 0;
        /// <summary>
        /// Readable breakdown built alongside m_MatchValue: Level(got%/max%) followed by one " +
        /// Id(got%/max%)" part per compared id.
        /// </summary>
        private string m_MatchCalcStr = "";




        ///////////////////
        // Constructor   //
        ///////////////////
        public clsCatalogueMatch(clsCatalogueMatch src)
        {
            // Copies the source's node and support level and shares its semantic id list object
            // instead of cloning it, so changes through either match show in both; score and
            // breakdown start empty.
            m_CatalogueNode = src.CatalogueNode;
            m_SemanticIdList = src.m_SemanticIdList;
            m_SupportLevel = src.SupportLevel;
            m_MatchValue = 0;

        }
        /// <summary>
        /// Takes a built semantic id list and support level as given, with none of the ident
        /// parsing or topology-placement downgrade of the other constructors; the saved assignment
        /// list rebuilds matches this way.
        /// </summary>
        public clsCatalogueMatch(IQuaneVelCatalogueNode catnode, clsSemanticIdList semanticidlist, enumSupportLevel supportlevel)
        {
            m_CatalogueNode = catnode;
            m_SemanticIdList = semanticidlist;
            m_SupportLevel = supportlevel;
            m_MatchValue = 0;
        }

        /// <summary>
        /// Runs the full parsing constructor first and only then overrides the support level, so
        /// the given level wins even over the topology-placement downgrade to Generic.
        /// </summary>
        public clsCatalogueMatch(IQuaneVelCatalogueNode catnode, PBDtmIDT protocol, XmlElement identelement, Fdt.Dtm.DeviceIdentInfo identinfo, enumSupportLevel supportlevel)
            : this(catnode, protocol, identelement, identinfo)
        {
            m_SupportLevel = supportlevel;
        }

        /// <summary>
        /// Builds the catalogue-side id list from FDT ident info when present, otherwise from a
        /// DeviceIdentification element; with both null the list holds only the protocol and DTM
        /// data set at the end.
        /// </summary>
        public clsCatalogueMatch(IQuaneVelCatalogueNode catnode, PBDtmIDT protocol, XmlElement identelement, Fdt.Dtm.DeviceIdentInfo identinfo)
        {
            m_CatalogueNode = catnode;

            clsXml xml = new clsXml();

            m_SemanticIdList = new clsSemanticIdList(protocol);

            // identinfo takes priority; identelement is read only when identinfo is null.
            if (identinfo != null)
            {
                // FDT support levels map one to one onto enumSupportLevel; any other value leaves
                // the current level unchanged.
                FdtEnumDeviceSupportLevel s = identinfo.SupportLevel;

                switch (s)
                {
                    case FdtEnumDeviceSupportLevel.genericSupport: m_SupportLevel = enumSupportLevel.Generic; break;
                    case FdtEnumDeviceSupportLevel.profileSupport: m_SupportLevel = enumSupportLevel.Profile; break;
                    case FdtEnumDeviceSupportLevel.blockspecificProfileSupport: m_SupportLevel = enumSupportLevel.BlockSpecificProfile; break;
                    case FdtEnumDeviceSupportLevel.specificSupport: m_SupportLevel = enumSupportLevel.Specific; break;
                    case FdtEnumDeviceSupportLevel.identSupport: m_SupportLevel = enumSupportLevel.Ident; break;
                }

                m_SemanticIdList.FillByScanIdentification(identinfo);
            }
            else if (identelement != null)
            {
                XmlElement el = identelement;

                if (el != null)
                {
                    // Any other element name is ignored, leaving the support level at Specific and
                    // the list without ident values.
                    if (el.LocalName == "DeviceIdentification")
                    {
                        if (el.HasAttribute("ident:idDTMSupportLevel"))
                        {
                            // The attribute text must match exactly; an unrecognised value leaves
                            // Specific in place.
                            switch (el.Attributes["ident:idDTMSupportLevel"].Value)
                            {
                                case "genericSupport": m_SupportLevel = enumSupportLevel.Generic; break;
                                case "profileSupport": m_SupportLevel = enumSupportLevel.Profile; break;
                                case "blockspecificProfileSupport": m_SupportLevel = enumSupportLevel.BlockSpecificProfile; break;
                                case "specificSupport": m_SupportLevel = enumSupportLevel.Specific; break;
                                case "identSupport": m_SupportLevel = enumSupportLevel.Ident; break;
                            }
                        }

                        m_SemanticIdList.FillByScanIdentification(el, true);
                    }
                }
            }

            // For a catalogue node that supports the topology placement use case, a Specific entry
            // becomes Generic and its type ID and manufacturer are emptied and given a .* pattern,
            // which as a regular expression accepts any text.
            if (m_SupportLevel == enumSupportLevel.Specific)
            {
                if (m_CatalogueNode.UseCaseSupported(PWID.Enumerations.QuaneVelEnumDeviceUseCase.pacTopologyPlacement)) // when scan is use case topology placement then no specific identification should be done
                {
                    clsSemanticId m_SemanticId = null;

                    m_SupportLevel = enumSupportLevel.Generic;

                    // GetItem gives null when the ident data supplied no such id, so that reset is
                    // skipped.
                    m_SemanticId = m_SemanticIdList.GetItem(ID_TYPEID);
                    if (m_SemanticId != null)
                    {
                        m_SemanticId.SetValue("");
                        m_SemanticId.SetValueRegExpr(new List<string>(new string[] {".*"}), "");
                    }
                    m_SemanticId = m_SemanticIdList.GetItem(ID_MANUFACTURER);
                    if (m_SemanticId != null)
                    {
                        m_SemanticId.SetValue("");
                        m_SemanticId.SetValueRegExpr(new List<string>(new string[] {".*"}), "");
                    }

                }
            }

            // Protocol and DTM data are written last, whatever source filled the list; the version
            // is stored as the device type version and its date joined by " / ".
            m_SemanticIdList.SetData(enumSemanticId.Protocol, protocol.Name);

            m_SemanticIdList.SetData(enumSemanticId.DTMName, catnode.Name);
            m_SemanticIdList.SetData(enumSemanticId.DTMVendor, catnode.Vendor);
            m_SemanticIdList.SetData(enumSemanticId.DTMDescription, catnode.Description);
            m_SemanticIdList.SetData(enumSemanticId.DTMVersion, catnode.DeviceTypeVersion + " / " + catnode.DeviceTypeVersionDate);
        }

        ////////////////////////
        // Dispose            //
        ////////////////////////
        protected override bool Dispose(bool disposing)
        {
            // Only the catalogue node reference is cleared; the semantic id list is left as is,
            // and copies made by the copy constructor still share it.
            m_CatalogueNode = null;

            return base.Dispose(disposing);
        }

        /////////////////////////
        // Private             //
        /////////////////////////
        private bool SemanticIdValuesMatch(clsSemanticIdList list)
        {
            // match if idvalues flag is set and idvalues match

            bool match = true;

            // Only entries with IdValuesFlag set are checked; an empty scan list or one without
            // flagged entries counts as a match, and the first failing id ends the loop.
            foreach (clsSemanticId m_SemanticId in list.List)
            {
                if (m_SemanticId.IdValuesFlag && !SemanticIdMatch(list, m_SemanticId.SemanticName))
                {
                    match = false;
                    break;
                }
            }

            return match;
        }
        private bool SemanticIdMatch(clsSemanticIdList list, string idname)
        {
            // match if on idscan not availavle then true, 
            //     else if not equal in catalogue then false 
            //     else if compare does not result in match then false
            //     else true
            bool match = true;

            clsSemanticId m_SemanticIdOther = list.GetItem(idname);
            if (m_SemanticIdOther != null && m_SemanticIdOther.NotAppliccable == false) // id possible
            {
                clsSemanticId m_SemanticId = this.m_SemanticIdList.GetItem(idname);
                if (m_SemanticId != null)
                {
                    // A scanned id that the catalogue marks not applicable fails just like one the
                    // catalogue lacks.
                    if (m_SemanticId.NotAppliccable == true)
                    {
                        match = false;
                    }
                    else
                    {
                        // The scanned id is the receiver of Compare and the catalogue id its
                        // argument; any result other than Match fails.
                        if (m_SemanticIdOther.Compare(m_SemanticId) != enumSemanticMatch.Match)
                        {
                            match = false;
                        }
                    }
                }
                else
                {
                    match = false;
                }
            }

            return match;
        }

        /// <summary>
        /// Scores the IdValues group as one unit worth semanticincrement. Each flagged scan entry
        /// is scored by SemanticIdMatchValue with weight 2 into a throwaway count, so it gives 2 on
        /// match, -1 on mismatch and 0 when the catalogue lacks or excludes the id. The first 0
        /// makes the group 0, the first -1 makes it -semanticincrement/2, otherwise it earns the
        /// full increment; with increment 2 that is 2, -1 or 0.
        /// </summary>
        private int SemanticIdValuesMatchValue(clsSemanticIdList list, int semanticincrement, ref int semanticcount, out bool scanavailable)
        {
            // match if idvalues flag is set and idvalues match

            int matchvalue = semanticincrement;
            int semcount = 0;
            int idmatch = 0;
            bool irrel = false;
            scanavailable = false;

            foreach (clsSemanticId m_SemanticId in list.List)
            {
                if (m_SemanticId.IdValuesFlag)
                {
                    scanavailable = true;
                    idmatch = SemanticIdMatchValue(list, m_SemanticId.SemanticName, 2, ref semcount, out irrel);

                    if (idmatch == 0) // no match at all
                    {
                        matchvalue = 0;
                        break;
                    }
                    else if (idmatch == -1)
                    {
                        matchvalue = -semanticincrement / 2;
                        break;
                    }
                }
            }
            // The group adds to the caller's denominator only when at least one flagged entry
            // exists; otherwise it adds nothing to score or count.
            if (scanavailable)
            {
                semanticcount = semanticcount + semanticincrement;
            }
            else
            {
                matchvalue = 0;
            }

            return matchvalue;
        }
        private int SemanticIdMatchValue(clsSemanticIdList list, string idname, int semanticincrement, ref int semanticcount, out bool scanavailable)
        {
            // on idscan not available then 0, 
            //     else if not equal in catalogue then 0 
            //     else if compare does not result in match then negative half increment
            //     else increment
            int ret = 0;

            clsSemanticId m_SemanticIdOther = list.GetItem(idname);
            if (m_SemanticIdOther != null && m_SemanticIdOther.NotAppliccable == false) // id possible
            {
                clsSemanticId m_SemanticId = this.m_SemanticIdList.GetItem(idname);

                // The weight joins the denominator as soon as the scan offers the id, even when
                // the catalogue lacks it and the id earns 0, which lowers the final percentage.
                semanticcount = semanticcount + semanticincrement;

                scanavailable = true;

                if (m_SemanticId != null)
                {
                    if (m_SemanticId.NotAppliccable == true)
                    {
                        m_SemanticId = null;
                    }
                    else
                    {
                        if (m_SemanticIdOther.Compare(m_SemanticId) == enumSemanticMatch.Match)
                        {
                            ret = semanticincrement;
                        }
                        else
                        {
                            // Integer division: weight 8 gives -4, weight 6 gives -3, weight 2
                            // gives -1.
                            ret = -semanticincrement / 2;
                        }
                    }
                }
            }
            else
            {
                scanavailable = false;
            }

            return ret;
        }
        ////////////////////////
        // Properties         //
        ////////////////////////

        // CatalogueNode //
        public IQuaneVelCatalogueNode CatalogueNode
        {
            get
            {
                return m_CatalogueNode;
            }
        }

        // SemanticIdList //
        public clsSemanticIdList SemanticIdList
        {
            get
            {
                return m_SemanticIdList;
            }
        }

        // SupportLevel //
        public enumSupportLevel SupportLevel
        {
            get
            {
                return m_SupportLevel;
            }
        }

        // SupportLevel string //
        public string SupportLevelString
        {
            get
            {
                // UserAdded gets a readable label; every other level shows its enum name.
                string mySupportLevelString = "";

                if (m_SupportLevel == enumSupportLevel.UserAdded)
                {
                    mySupportLevelString = "User added";
                }
                else
                {
                    mySupportLevelString = m_SupportLevel.ToString();
                }

                return mySupportLevelString;
            }
        }

        // MatchValue //
        public int MatchValue
        {
            get
            {
                return m_MatchValue;
            }
        }

        // MatchCalcStr //
        public string MatchCalcStr
        {
            get
            {
                return m_MatchCalcStr;
            }
        }


        ////////////////////////
        // Public             //
        ////////////////////////

        public int CalculateMatchValue(clsSemanticIdList idlist)
        {
            // matching:
            // Blockspecific profile: 40% (profileid true)  
            // Profile:               30% (profileid true)  
            // Specific:              50% (typeid true)  (matching on manufacturerid and typeid always!!!)
            // Generic:               20%  
            int matchvalue = 0;

            int semanticcount = 0;
            // Six slots, one per weighted id; index i of every array refers to the same id.
            int[] matchvaluearr = new int[6];
            int[] semanticcountarr = new int[6];
            string[] idname = new string[6];
            bool[] scanavailable = new bool[6];


            // Reset first, so a level with no case below, such as UserAdded, keeps base 0 and the
            // Nothing label.
            m_MatchValue = 0;
            m_MatchCalcStr = "Nothing(0%/0%)";

            switch (m_SupportLevel)
            {
                case enumSupportLevel.Generic:
                    m_MatchCalcStr = "Generic";
                    // Generic earns its 20 without any id check.
                    m_MatchValue = 20;
                    m_MatchCalcStr = m_MatchCalcStr + "(20%/20%)";
                    break;
                case enumSupportLevel.Profile:
                    m_MatchCalcStr = "Profile";
                    if (SemanticIdValuesMatch(idlist) == true)
                    {
                        m_MatchValue = 30;
                        m_MatchCalcStr = m_MatchCalcStr + "(30%/30%)";
                    }
                    else
                    {
                        m_MatchCalcStr = m_MatchCalcStr + "(0%/30%)";
                    }
                    break;
                case enumSupportLevel.BlockSpecificProfile:
                    m_MatchCalcStr = "BLProfile";
                    if (SemanticIdValuesMatch(idlist) == true)
                    {
                        m_MatchValue = 40;
                        m_MatchCalcStr = m_MatchCalcStr + "(40%/40%)";
                    }
                    else
                    {
                        m_MatchCalcStr = m_MatchCalcStr + "(0%/40%)";
                    }
                    break;
                case enumSupportLevel.Specific:
                    m_MatchCalcStr = "Specific";
                    // Specific needs both manufacturer and type ID to pass SemanticIdMatch, Ident
                    // only the manufacturer; an id the scan lacks passes.
                    if (SemanticIdMatch(idlist, ID_MANUFACTURER) == true && SemanticIdMatch(idlist, ID_TYPEID) == true)
                    {
                        m_MatchValue = 50;
                        m_MatchCalcStr = m_MatchCalcStr + "(50%/50%)";
                    }
                    else
                    {
                        m_MatchCalcStr = m_MatchCalcStr + "(0%/50%)";
                    }
                    break;
                case enumSupportLevel.Ident:
                    m_MatchCalcStr = "Ident"; 
                    if (SemanticIdMatch(idlist, ID_MANUFACTURER) == true)
                    {
                        m_MatchValue = 50;
                        m_MatchCalcStr = m_MatchCalcStr + "(50%/50%)";
                    }
                    else
                    {
                        m_MatchCalcStr = m_MatchCalcStr + "(0%/50%)";
                    }
                    break;
            }

            matchvalue = 0;

            // Weights: bus protocol version 4, manufacturer 8, type ID 6, each revision 2 and the
            // IdValues group 2, 24 in total; the empty name in slot 5 routes to IdValues scoring.
            idname[0] = ID_BUSPROTOCOLVERSION;
            semanticcountarr[0] = 4;

            idname[1] = ID_MANUFACTURER;
            semanticcountarr[1] = 8;

            idname[2] = ID_TYPEID;
            semanticcountarr[2] = 6;

            idname[3] = ID_SOFTWAREREVISION;
            semanticcountarr[3] = 2;

            idname[4] = ID_HARDWAREREVISION;
            semanticcountarr[4] = 2;

            idname[5] = "";
            semanticcountarr[5] = 2;

            for (int i = 0; i < 6; i++)
            {

                if (idname[i] != "") // handle normal ids
                {
                    // Each id adds its points to matchvalue and, only when the scan has it, its
                    // weight to semanticcount.
                    matchvaluearr[i] = SemanticIdMatchValue(idlist, idname[i], semanticcountarr[i], ref semanticcount, out scanavailable[i]);
                }
                else // handle ids expected via idvalues
                {
                    matchvaluearr[i] = SemanticIdValuesMatchValue(idlist, semanticcountarr[i], ref semanticcount, out scanavailable[i]);
                }

                matchvalue = matchvalue + matchvaluearr[i];

            }

            // calculate percentual
            if (semanticcount > 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (scanavailable[i] == true)
                    {
                        switch (i)
                        {
                            case 0: m_MatchCalcStr = m_MatchCalcStr + " + IdBusProtocolVersion"; break;
                            case 1: m_MatchCalcStr = m_MatchCalcStr + " + IdManufacturer"; break;
                            case 2: m_MatchCalcStr = m_MatchCalcStr + " + IdTypeID"; break;
                            case 3: m_MatchCalcStr = m_MatchCalcStr + " + IdSoftwareRevision"; break;
                            case 4: m_MatchCalcStr = m_MatchCalcStr + " + IdHardwareRevision"; break;
                            case 5: m_MatchCalcStr = m_MatchCalcStr + " + IdValues"; break;
                        }

                        // Each part shows points and weight against the available weight on the 50
                        // scale; with 18 available, a matching manufacturer shows (22.2%/22.2%).
                        m_MatchCalcStr = m_MatchCalcStr + "(" + ((float)matchvaluearr[i] / (float)semanticcount * 50.0F).ToString("0.0") + "%/"
                                                            + ((float)semanticcountarr[i] / (float)semanticcount * 50.0F).ToString("0.0") + "%)";
                    }
                }
                // Example: Specific with manufacturer and type ID matching gives base 50; if the
                // scan also has a mismatching bus protocol version, points are 8+6-2=12 over
                // weight 4+8+6=18, and 12/18*50=33.3 truncates to 33, for 83. All ids matching
                // gives 100.
                m_MatchValue = m_MatchValue + (int)((float)matchvalue / (float)semanticcount * 50.0F);
            }
            else
            {
                // With no comparable scan id the whole result is 0, dropping the base score as
                // well, so even a Generic entry scores 0.
                m_MatchValue = 0;
            }

            return m_MatchValue;
        }
    }
}
