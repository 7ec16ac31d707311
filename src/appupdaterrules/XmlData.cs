/*
 * Carries an error code, a pass flag and a failure-resolution URL, with helpers that turn it into
 * XML text and back through XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace appupdaterrules
{
    public class XmlData
    {
        public long errorCode;
        public bool pass;
        /// <summary>
        /// Starts empty, not null, so a new instance serializes with this element present.
        /// </summary>
        public string urlFailureResolution = "";
    }

    public class XmlMessage
    {
        public static XmlData Deserialize(string xml)
        {
            XmlData data = null;
            XmlSerializer ser = new XmlSerializer(typeof(XmlData));
            using (TextReader reader = new StringReader(xml))
            {
                // Malformed XML, or a root element other than XmlData, makes XmlSerializer throw
                // InvalidOperationException.
                data = (XmlData)ser.Deserialize(reader);
            }
            return data;
        }

        public static string Serialize(XmlData xd)
        {
            string xml = "";
            XmlSerializer ser = new XmlSerializer(typeof(XmlData));
            using (StringWriter writer = new StringWriter())
            {
                ser.Serialize(writer, xd);
                // Text taken from a StringWriter declares utf-16 in its XML declaration.
                xml = writer.ToString();
            }
            return xml;
        }
    }
}
