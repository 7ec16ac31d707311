using System.Xml;

namespace appupdatercommon.utilities
{
    public class XmlUtility
    {
        private XmlUtility()
        {
        }

        /// <summary>
        /// The update documents have no XML namespace of their own, so the manager only carries
        /// the document's name table.
        /// </summary>
        public static XmlNamespaceManager CreateXmlNamespaceManager(XmlDocument xml)
        {
            return new XmlNamespaceManager(xml.NameTable);
        }

        /// <summary>
        /// Returns null when the node has no child of that name.
        /// </summary>
        public static string GetXmlChildNodeText(XmlNode node, string name, XmlNamespaceManager ns)
        {
            XmlNode child = node.SelectSingleNode(name, ns);
            return child == null ? null : child.InnerText;
        }
    }
}
