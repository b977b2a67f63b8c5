using System;
using System.Collections;
using System.Text;
using System.Xml;

namespace TaxIM.Tools
{
    /// <summary>
    /// A message's map as XML and back: one element a key under the root, and the server code in
    /// the root's "dm" attribute.
    /// </summary>
    public class xmlhelper
    {
        public static XmlDocument map2Xml(Hashtable map)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("root");
            doc.AppendChild(root);
            foreach (DictionaryEntry entry in map)
            {
                root.AppendChild(doc.CreateElement(entry.Key.ToString())).InnerText = Convert.ToString(entry.Value);
            }
            return doc;
        }

        /// <summary>
        /// One datagram: the XML with its "dm" attribute, ended by a carriage return.
        /// </summary>
        public static byte[] map2Bytes(Hashtable map, string dm)
        {
            XmlDocument doc = map2Xml(map);
            doc.DocumentElement.SetAttribute("dm", dm);
            return Encoding.UTF8.GetBytes(doc.OuterXml + "\r");
        }

        /// <summary>
        /// The map of one datagram; the "dm" attribute stands under the key "dm".
        /// </summary>
        public static Hashtable xml2Map(byte[] buffer, int count)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(buffer, 0, count).Trim());
            Hashtable map = new Hashtable();
            map["dm"] = doc.DocumentElement.GetAttribute("dm");
            foreach (XmlElement element in doc.DocumentElement.ChildNodes)
            {
                map[element.Name] = element.InnerText;
            }
            return map;
        }
    }
}
