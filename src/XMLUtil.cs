/*
 * Reads a named parameter from sysarg.xml as the text of the first element with that tag anywhere
 * in the document, or null when the file or the tag is missing.
 */
using System.Xml;

namespace WindowsFormsApplication1
{
    class XMLUtil
    {
        //读取数据目录下sysarg.xml里的参数，没有文件或没有这个参数返回null
        public static string getsysarg(string name)
        {
            string xml = Util.getfile("sysarg.xml");
            if (xml == null)
                return null;
            XmlDocument doc = new XmlDocument();
            // Malformed XML makes LoadXml throw; only a missing file returns null.
            doc.LoadXml(xml);
            XmlNodeList nodes = doc.GetElementsByTagName(name);
            return nodes.Count > 0 ? nodes[0].InnerText : null;
        }
    }
}
