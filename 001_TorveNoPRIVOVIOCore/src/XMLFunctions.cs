using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TorveNo.PRIVOVIO.Core
{
    /// <summary>
    /// Path lookups on XML replies: each step of "A/B/C" is searched in the node itself and its
    /// descendants.
    /// </summary>
    public class XMLFunctions
    {
        public static XElement SelectSingleNode(XContainer node, string path)
        {
            foreach (string name in path.Split('/'))
            {
                if (node == null) return null;
                node = node is XElement e ? e.DescendantsAndSelf(name).FirstOrDefault() : node.Descendants(name).FirstOrDefault();
            }
            return (XElement)node;
        }

        /// <summary>
        /// The child elements of the element at the path, one row each.
        /// </summary>
        public static IEnumerable<XElement> SelectNodes(XContainer node, string path)
        {
            XElement e = SelectSingleNode(node, path);
            return e == null ? Enumerable.Empty<XElement>() : e.Elements();
        }

        public static string GetXMLNodeText(XContainer node, string path)
        {
            XElement e = SelectSingleNode(node, path);
            return e == null ? "" : e.Value;
        }
    }
}
