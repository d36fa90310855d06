using Fdt;
using Fdt.Dtm.Network;
using PWBaseAddin;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Classes;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace PWBaseAddin.TopologyScan.Classes
{
    /// <summary>
    /// One identification entry of a device. Known entries carry an enumSemanticId; protocol
    /// specific entries are Undefined and are told apart by SemanticName, and may hold regular
    /// expressions instead of a plain value.
    /// </summary>
    public class clsSemanticId : clsPWBaseClass
    {
        private enumSemanticId m_SemanticId;
        private string m_Name = "";
        private string m_SemanticName = "";
        private string m_Value = "";
        private List<string> m_ValueMatch;
        private string m_ValueNoMatch = "";
        private bool m_RegExprFlag = false;
        private bool m_IdValuesFlag = false;
        private bool m_NotApplicableFlag = false;
        /// <summary>
        /// Constructor for a known entry. SemanticName is taken from the enum name, so it always
        /// equals SemanticId.ToString(); ValueMatch stays null and RegExprFlag false.
        /// </summary>
        public clsSemanticId(enumSemanticId semanticid,
            string name, 
            string value)
        {
            m_SemanticId = semanticid;
            m_SemanticName = semanticid.ToString();
            m_Value = value;
            m_Name = name;
        }
        /// <summary>
        /// Constructor for a protocol specific entry. SemanticId is always Undefined here, so
        /// lookups and compares of such entries go by SemanticName or Name.
        /// </summary>
        public clsSemanticId(string name, string semaniticname, bool idvaluesflag, string value, List<string> valuematch, string valuenomatch, bool regexrflag, bool notapliccableflag)
        {
            m_SemanticId = enumSemanticId.Undefined;
            m_Name = name;
            m_SemanticName = semaniticname;
            m_Value = value;
            m_ValueMatch = valuematch;
            m_ValueNoMatch = valuenomatch;
            m_IdValuesFlag = idvaluesflag;
            m_RegExprFlag = regexrflag;
            m_NotApplicableFlag = notapliccableflag;

        }
        public enumSemanticId SemanticId { get { return m_SemanticId; } }
        public List<string> ValueMatch { get { return m_ValueMatch; } }
        public string ValueNoMatch { get { return m_ValueNoMatch; } }
        /// <summary>
        /// Text shown to the user. For a regex entry the match patterns are joined with " AND " and
        /// the nomatch pattern follows as " AND NOT(...)", e.g. match "^1" and "2$" with nomatch
        /// "3" gives "^1 AND 2$ AND NOT(3)". A nomatch alone is shown without NOT.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                string displayvalue = "";
                if (m_RegExprFlag == false)
                    displayvalue = m_Value;
                else
                {
                    // SetValueRegExpr can set RegExprFlag with a null match list and a nomatch
                    // pattern; the nomatch pattern is then shown alone.
                    foreach (string currentregexpr in m_ValueMatch ?? new List<string>())
                    {
                        if (displayvalue != "")
                            displayvalue += " AND ";
                        displayvalue += currentregexpr;
                    }
                    if (m_ValueNoMatch != "")
                    {
                        if (displayvalue != "")
                            displayvalue = displayvalue + " AND NOT(" + m_ValueNoMatch + ")";
                        else
                            displayvalue = m_ValueNoMatch;
                    }
                }
                return displayvalue;
            }
        }
        public string Value { get { return m_Value; } }
        public bool IdValuesFlag
        {
            get { return m_IdValuesFlag; }
            set { m_IdValuesFlag = value; }
        }
        // Name of the SemanticId
        public string Name
        {
            get
            {
                if (m_Name != "")
                    return m_Name;
                else
                    return m_SemanticId.ToString();
                
            }
            set { m_Name = value; }
        }
        /// <summary>
        /// SemanticName to identiy the SemanticId (usually the fdt2 Scan Semantic Id, same as value of the xml tag SemanticId)
        /// </summary>
        public string SemanticName { get { return m_SemanticName; } }
        /// <summary>
        /// Flag whether the value is given as <b>regular expressions</b>
        /// </summary>
        public bool RegExprFlag { get { return m_RegExprFlag; } }
        public bool NotAppliccable { get { return m_NotApplicableFlag; } }
        /// <summary>
        /// Compare the value wth the given one
        /// </summary>
        /// <param name="comp">given value. If <b>NULL</b>, compare is <b>NotAvailable</b></param>
        /// <returns>result of compare</returns>
        public enumSemanticMatch Compare(clsSemanticId comp)
        {
            enumSemanticMatch retmatch = enumSemanticMatch.Info;
            switch(m_SemanticId)
            {
                default:
                    // NotApplicable on either side wins over any value compare, so a value is
                    // never checked against an entry marked "not applicable".
                    if (comp != null)
                    {
                        if (m_NotApplicableFlag == true)
                            retmatch = enumSemanticMatch.NotApplicable;
                        else if (comp.NotAppliccable == true)
                            retmatch = enumSemanticMatch.NotApplicable;
                        else
                        {
                            // Only comp's patterns are used; this entry's value is the text being
                            // tested. A regex on this side is ignored.
                            if (comp.RegExprFlag == false)
                            {
                                if (m_Value == comp.Value)
                                    retmatch = enumSemanticMatch.Match;
                                else
                                    retmatch = enumSemanticMatch.NoMatch;
                            }
                            else
                            {
                                List<string> valuematchlist=comp.ValueMatch;
                                if (valuematchlist != null)
                                {
                                    // All match patterns must hit; the first miss ends the loop
                                    // with NoMatch. An empty or null list leaves the result at
                                    // Info unless a nomatch pattern follows.
                                    foreach (string currentmatch in valuematchlist)
                                    {
                                        // Patterns are built from stored text on each compare; an
                                        // invalid pattern throws ArgumentException out of Compare.
                                        Regex regm = new Regex(currentmatch);
                                        if (regm.IsMatch(m_Value))
                                            retmatch = enumSemanticMatch.Match;
                                        else
                                        {
                                            retmatch = enumSemanticMatch.NoMatch;
                                            break;
                                        }
                                    }
                                }
                                // The nomatch pattern is checked only when no match pattern
                                // failed, and it decides the result alone: no hit gives Match even
                                // if the result was still Info.
                                if((retmatch != enumSemanticMatch.NoMatch) && (comp.ValueNoMatch != ""))
                                {
                                    Regex regnom = new Regex(comp.ValueNoMatch);
                                    if (regnom.IsMatch(m_Value))
                                        retmatch = enumSemanticMatch.NoMatch;
                                    else
                                        retmatch = enumSemanticMatch.Match;
                                }
                            }

                        }
                    }
                    else
                        retmatch = enumSemanticMatch.NotAvailable;
                    break;
                case enumSemanticId.Protocol:
                   
                    // Protocol starts at NoMatch, so a null comp gives NoMatch here, not
                    // NotAvailable as for the other kinds.
                    retmatch = enumSemanticMatch.NoMatch;
                    if (comp != null)
                    {
                        // Protocol values hold several protocols joined by '|' (see SetValue),
                        // e.g. "A|B" matches a comp value of "B". Comparison is exact and case
                        // sensitive.
                        string[] protocollist = m_Value.Split('|');
                        foreach (string currentprotocol in protocollist)
                        {
                            if (currentprotocol == comp.Value)
                            {
                                retmatch = enumSemanticMatch.Match;
                                break;
                            }
                        }
                    }
                    break;
                case enumSemanticId.IdDeviceTag:
                case enumSemanticId.IdSerialNumber:
                case enumSemanticId.IdAddress:
                    break;

            }
            return retmatch;

        }
        /// <summary>
        /// Set the Value for SemanticId, for the protocol it is appended to the existing value
        /// </summary>
        /// <param name="value">the value for SemanticId</param>
        public void SetValue(string value)
        {
            if ((m_SemanticId == enumSemanticId.Protocol)
                && (m_Value != ""))
            {
                // Always true here, since the outer condition already checked it.
                if (m_Value != "")
                    m_Value = m_Value + "|" + value;
                else
                    m_Value = value;

            }
            else
                m_Value = value;
            m_RegExprFlag=false;

        }
        /// <summary>
        /// Set the contribution to identify a device individually
        /// </summary>
        /// <param name="valuematch">regex for matching SemanticId</param>
        /// <param name="valuenomatch">regex for ignoring SemanticId</param>
        public void SetValueRegExpr(List<string> valuematch, string valuenomatch)
        {
            m_ValueMatch = valuematch;
            m_ValueNoMatch = valuenomatch;
            // ValueNoMatch must not be null here: null != "" is true and the flag would be set
            // with no pattern at all.
            m_RegExprFlag = (m_ValueMatch !=null || m_ValueNoMatch !="");

        }
        /// <summary>
        /// Set the NotApplicable Flag
        /// </summary>
        /// <param name="flag">NotApplicable Flag</param>
        public void SetNotApplicableFlag(bool flag)
        {
            m_NotApplicableFlag = flag;
        }
        /// <summary>
        /// Set the Name
        /// </summary>
        /// <param name="name">Name</param>
        public void SetName(string name)
        {
            m_Name = name;
        }
    }
    /// <summary>
    /// Class to discribe the FDT2 semanticids and the protocolspecific semnaticids
    /// </summary>
    class clsSemanticIdDescription
    {
        /// <summary>
        /// fdt12 semanticid to be used
        /// </summary>
        public readonly string Fdt12SemanticId; 
        /// <summary>
        /// fdt20 semanticid to the fdt12SeamnticId
        /// </summary>
        public readonly string Fdt20SemanticId;
        /// <summary>
        /// Value of the fdt12semanticId
        /// </summary>
        public readonly string Value;
        /// <summary>
        /// The regular expression to the identified value of the semanticId
        /// </summary>
        public readonly string RegExpr;
        /// <summary>
        /// Flag if the fdt12semanticid is only be used in IdValues Section
        /// </summary>
        public readonly bool IdValuesFlag;
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="fdt12semanticid">Fdt12SemanticId</param>
        /// <param name="fdt20semanticid">Fdt20SemanticId</param>
        /// <param name="idvaluesflag">Flag if the fdt12semanticid is only be used in IdValues Section</param>
        /// <param name="value">value of the fdt12semanticid</param>
        /// <param name="regexpr">Regular expression to identfiy the value of the fdt12semanticid</param>
        public clsSemanticIdDescription(string fdt12semanticid, string fdt20semanticid, bool idvaluesflag = false, string value = null, string regexpr = null)
        {
            Fdt12SemanticId = fdt12semanticid;
            Fdt20SemanticId = fdt20semanticid;
            Value = value;
            RegExpr = regexpr;
            IdValuesFlag = idvaluesflag;
            
        }

    }
    /// <summary>
    /// The SemanticId Descriptions of the device protocol
    /// </summary>
    class clsSemanticIdDescriptionList
    {
        /// <summary>
        /// Shared by all callers and filled on first use per protocol; there is no locking, so it
        /// is only consistent when used from one thread.
        /// </summary>
        private static Dictionary<string, clsSemanticIdDescriptionList> m_ProtocolList = new Dictionary<string, clsSemanticIdDescriptionList>();
        
        private List<clsSemanticIdDescription> m_SemanticIdDescList;
        /// <summary>
        /// The protocolId to the protocol id list, all uppercase
        /// </summary>
        public readonly string ProtocolId;
        /// <summary>
        /// List of semanticids which are only valid for identtype="ProtocolSpecific"
        /// </summary>
        private List<clsSemanticIdDescription> m_FDT2ImplicitSemanticIdList;
        /// <summary>
        /// List of semanticids which are only valid for identtype="protocolspecific"
        /// </summary>
        private List<clsSemanticIdDescription> m_FDT12ImplicitSemanticIdList;
        /// <summary>
        /// To create the SemanticIdDescriptionList object to a specific protocol
        /// </summary>
        /// <param name="protocolid">the protocol id, either Guid as string or short id like "HART", case insensitive</param>
        /// <returns>A <see cref="clsSemanticIdDescriptionList"/> object the given protocol</returns>
        public static clsSemanticIdDescriptionList GetSemanticIdDescriptionList(string protocolid)
        {
            clsSemanticIdDescriptionList retsemanticiddesclist = null;
            protocolid = protocolid.ToUpper();
            if (m_ProtocolList.ContainsKey(protocolid))
                retsemanticiddesclist = m_ProtocolList[protocolid];
            else
            {
                retsemanticiddesclist = new clsSemanticIdDescriptionList(protocolid);
                m_ProtocolList.Add(protocolid, retsemanticiddesclist);
            }
            return retsemanticiddesclist;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public clsSemanticIdDescriptionList(string protocolid)
        {
            ProtocolId = protocolid;
            m_SemanticIdDescList = new List<clsSemanticIdDescription>();
            m_FDT2ImplicitSemanticIdList = new List<clsSemanticIdDescription>();
            m_FDT12ImplicitSemanticIdList = new List<clsSemanticIdDescription>();

            switch(ProtocolId)
            {
                case "98503B8F-0FFB-4EB7-BB67-F4D6BD16DB8D":
                case "74D29D22-F752-40EF-A747-ACA72C791155":
                case "58001A08-C178-4A59-A76B-9EF9111CB83D":
                case "EF708CB7-A2A1-42AF-890C-15CEB680CC12":
                case "D122D172-F0C7-4B03-965B-512CD4C0871E":
                case "036D1498-387B-11D4-86E1-00E0987270B9":

                    m_SemanticIdDescList.Add(new clsSemanticIdDescription("DeviceFlag", "Device Flags"));
                    m_SemanticIdDescList.Add(new clsSemanticIdDescription("DeviceCommandRevisionLevel", "Device Command Revision Level"));
                    m_SemanticIdDescList.Add(new clsSemanticIdDescription("IdBusProtocolVersion", "Bus Protocol Version"));
                    m_FDT12ImplicitSemanticIdList.Add(new clsSemanticIdDescription("PhysicalSignalingCode", "PhysicalSignalingCode", true, null, ".*"));
                    break;

            }
        }
        /// <summary>
        /// Return the semanticid of fdt12 matching to the semanticid of fdt2
        /// </summary>
        /// <param name="fdt2SemanticId">The semantid of fdt20</param>
        /// <returns>The matching semanticid of fdt12</returns>
        public string GetFDT12SemanticId(string fdt2SemanticId)
        {
            string retfdt12semanticid = fdt2SemanticId.Replace(" ", ""); // replace spaces as it no longer exists in fdt1.2
            foreach (var currentitem in m_SemanticIdDescList)
            {
                if (currentitem.Fdt20SemanticId == fdt2SemanticId)
                {
                    retfdt12semanticid = currentitem.Fdt12SemanticId;
                    break;
                }
            }
            return retfdt12semanticid;
        }
        /// <summary>
        /// Get the list of the fdt12semnaticids to use with the fdt2 protocol
        /// </summary>
        /// <returns>List of the fdt12semnaticids to use to be used with the fdt2 protocol</returns>
        public List<clsSemanticIdDescription> GetFDT2ImplicitSemanticIdList(bool? idvaluesflag)
        {
            List<clsSemanticIdDescription> retlist = new List<clsSemanticIdDescription>();
            foreach (clsSemanticIdDescription currentdesc in m_FDT2ImplicitSemanticIdList)
            {
                if (idvaluesflag != null)
                {
                    if (currentdesc.IdValuesFlag != idvaluesflag)
                        continue;
                }
                retlist.Add(currentdesc);
            }
            return retlist;
        }
        /// <summary>
        /// Same filter as GetFDT2ImplicitSemanticIdList, for the entries added when reading FDT 1.2
        /// device identification XML.
        /// </summary>
        public List<clsSemanticIdDescription> GetFDT12ImplicitSemanticIdList(bool? idvaluesflag)
        {
            List<clsSemanticIdDescription> retlist = new List<clsSemanticIdDescription>();
            foreach (clsSemanticIdDescription currentdesc in m_FDT12ImplicitSemanticIdList)
            {
                if (idvaluesflag != null)
                {
                    if (currentdesc.IdValuesFlag != idvaluesflag)
                        continue;
                }
                retlist.Add(currentdesc);
            }
            return retlist;
        }


    }
}
