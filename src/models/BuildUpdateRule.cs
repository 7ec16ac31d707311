using System;
using System.IO;
using System.Xml;
using appupdatercommon.utilities;

namespace appupdatercore.models
{
    /// <summary>
    /// One Rule of a Rule_Master document: a DLL to fetch, checked against its signed SHA-256, and
    /// the class in it to run. Rules run in ascending Order.
    /// </summary>
    public class BuildUpdateRule
    {
        public string Url { get; private set; }
        public string ClassName { get; private set; }
        public string DllName { get; private set; }
        public string Signature { get; private set; }
        public int Order { get; private set; }
        public string DownloadFolder { get; private set; }

        public static string DownloadRootFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MelvaTo\\Update\\Rules\\";
            }
        }

        private BuildUpdateRule()
        {
        }

        /// <summary>
        /// A record's rules go in a folder named after its patch without the extension.
        /// </summary>
        public static BuildUpdateRule CreateFromXml(BuildUpdateRecord record, XmlNode node, XmlNamespaceManager ns)
        {
            int order;
            int.TryParse(XmlUtility.GetXmlChildNodeText(node, "Order", ns), out order);
            return new BuildUpdateRule
            {
                Url = XmlUtility.GetXmlChildNodeText(node, "Url", ns),
                ClassName = XmlUtility.GetXmlChildNodeText(node, "ClassName", ns),
                DllName = XmlUtility.GetXmlChildNodeText(node, "DllName", ns),
                Signature = XmlUtility.GetXmlChildNodeText(node, "Signature", ns),
                Order = order,
                DownloadFolder = DownloadRootFolder + Path.GetFileNameWithoutExtension(record.PatchFilename) + "\\"
            };
        }
    }
}
