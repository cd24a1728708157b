/*
 * Loads the XMLMetadata.xml template and sets the root's GuidDocument, Hash and TimeStamp
 * attributes. It then appends the parsed content under the template's Document element typed XML,
 * and saves the tree through FileUtil.saveXML under the company and document guids.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace UtilityCommon.Util
{
    public class XMLUtil
    {
        public static void getXMLMetadata(String guidCompany, String guidDocument, String hash, String timeStamp, String content) {
            XElement doc = XElement.Parse(FileUtil.loadFile(@"XMLMetadata.xml"));
            // Parse throws FormatException on unparsable text; the value is then rewritten with
            // millisecond precision.
            DateTime date = DateTime.Parse(timeStamp);
            String dateStr = date.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            doc.Attribute("GuidDocument").SetValue(guidDocument);
            doc.Attribute(@"Hash").SetValue(hash);
            doc.Attribute(@"TimeStamp").SetValue(dateStr);
            updateContent(ref doc, content);
            FileUtil.saveXML(guidCompany, doc, guidDocument);
        }
        
        private static void updateAttributeValue(ref XElement elem, String node, String attr, String value) {
            elem.Descendants(node).FirstOrDefault().Attribute(attr).SetValue(value);
        }

        private static void updateContent(ref XElement elem, String content) {
            XElement doc = XElement.Parse(content, LoadOptions.None);
            // The template needs a Document element with Type XML, else FirstOrDefault yields
            // null.
            elem.Descendants("Document").Where(document => (String)document.Attribute("Type") == "XML").FirstOrDefault().Add(doc);
        }

    }
}
