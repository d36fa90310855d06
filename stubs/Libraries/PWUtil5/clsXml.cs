// Replacement for the utility library PWUtil5: an XmlDocument with prefix-aware XPath helpers.
using System.Xml;

namespace PWUtil5
{
    /// <summary>
    /// XPath queries use the prefix given to the constructor for its namespace. Without one, the
    /// prefix "x" stands for the default namespace of the loaded document, and paths without a
    /// prefix address a document without namespace.
    /// </summary>
    public class clsXml : XmlDocument
    {
        private string m_Prefix;
        private string m_NamespaceUri;

        public clsXml()
        {
        }

        public clsXml(string prefix, string namespaceuri)
        {
            m_Prefix = prefix;
            m_NamespaceUri = namespaceuri;
        }

        /// <summary>Loads the document from an XML string.</summary>
        public string XmlStream
        {
            set { LoadXml(value); }
        }

        /// <summary>First element at xpath below context (the document when null), or null.</summary>
        public XmlElement GetFirstElement(string xpath, XmlElement context)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(NameTable);
            if (m_Prefix != null)
            {
                nsmgr.AddNamespace(m_Prefix, m_NamespaceUri);
            }
            else if (DocumentElement != null && DocumentElement.NamespaceURI != "")
            {
                nsmgr.AddNamespace("x", DocumentElement.NamespaceURI);
            }
            return (context != null ? (XmlNode)context : this).SelectSingleNode(xpath, nsmgr) as XmlElement;
        }

        public XmlElement GetFirstChildElement(XmlElement element)
        {
            return NextElement(element.FirstChild);
        }

        public XmlElement GetNextElement(XmlElement element)
        {
            return NextElement(element.NextSibling);
        }

        /// <summary>The last step of xpath names an attribute of the element the other steps select.</summary>
        public string GetInformation(string xpath, XmlElement context, string defaultvalue)
        {
            int pos = xpath.LastIndexOf('/');
            XmlElement element = pos < 0 ? context : GetFirstElement(xpath.Substring(0, pos), context);
            return element == null ? defaultvalue : GetInformationByElement(element, xpath.Substring(pos + 1), defaultvalue);
        }

        public string GetInformationByElement(XmlElement element, string attributename, string defaultvalue)
        {
            return element.HasAttribute(attributename) ? element.GetAttribute(attributename) : defaultvalue;
        }

        private static XmlElement NextElement(XmlNode node)
        {
            while (node != null && !(node is XmlElement))
            {
                node = node.NextSibling;
            }
            return (XmlElement)node;
        }
    }
}
