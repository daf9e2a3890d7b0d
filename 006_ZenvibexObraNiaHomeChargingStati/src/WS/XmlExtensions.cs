using System.Linq;
using System.Xml.Linq;
using System.Xml;

namespace Zenvibex.ObraNia.HomeChargingStation.WS
    {
    public static class XmlExtensions
        {
        /// <summary>
        /// Converts an XML Node to an XML Element.
        /// </summary>
        /// <param name="node">The XML Node to convert.</param>
        /// <returns>An XML Element that represents the given XML Node.</returns>
        public static XElement GetXElement (this XmlNode node)
            {
            XDocument xDoc = new XDocument();
            // The writer must be disposed before Root is read, since disposing flushes the node
            // into xDoc; reading Root inside the using block can give an incomplete or null root.
            using (XmlWriter xmlWriter = xDoc.CreateWriter())
                node.WriteTo (xmlWriter);

            return xDoc.Root;
            }

        /// <summary>
        /// Converts an XML Element to an XML Node.
        /// </summary>
        /// <param name="element">The XML Element to convert.</param>
        /// <returns>An XML Node constructed from the input XML Element.</returns>
        public static XmlNode GetXmlNode (this XElement element)
            {
            // Returns the whole XmlDocument rather than its document element, so callers get a
            // document node wrapping the element.
            using (XmlReader xmlReader = element.CreateReader())
                {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load (xmlReader);
                return xmlDoc;
                }
            }
        }
    }
