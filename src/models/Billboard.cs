using System;
using System.IO;
using System.Xml;
using appupdatercommon.utilities;

namespace appupdatercore.models
{
    /// <summary>
    /// One Billboard_Info: a zip of pages in one language, checked against its signed SHA-256 and
    /// unpacked into its own folder.
    /// </summary>
    public class Billboard
    {
        public string Language { get; private set; }
        public string ZipUrl { get; private set; }
        public string Signature { get; private set; }
        public string DownloadFolder { get; private set; }
        public string DownloadZipPath { get; private set; }

        public static string DownloadRootFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MelvaTo\\Update\\Billboards\\";
            }
        }

        private Billboard()
        {
        }

        /// <summary>
        /// The folder is named after the build's patch without the extension, then the zip's name
        /// without its extension.
        /// </summary>
        public static Billboard CreateFromXml(BuildIdentifier build, XmlNode node, XmlNamespaceManager ns)
        {
            Billboard billboard = new Billboard
            {
                Language = XmlUtility.GetXmlChildNodeText(node, "Language", ns),
                ZipUrl = XmlUtility.GetXmlChildNodeText(node, "ZipUrl", ns),
                Signature = XmlUtility.GetXmlChildNodeText(node, "Signature", ns)
            };
            string zipName = Path.GetFileName(new Uri(billboard.ZipUrl).AbsolutePath);
            billboard.DownloadFolder = DownloadRootFolder + Path.GetFileNameWithoutExtension(build.UpdateRecord.PatchFilename) + "\\" + Path.GetFileNameWithoutExtension(zipName) + "\\";
            billboard.DownloadZipPath = billboard.DownloadFolder + zipName;
            return billboard;
        }
    }
}
