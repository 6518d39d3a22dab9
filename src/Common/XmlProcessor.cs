/*
 * Reads text from XML nodes and returns an empty string instead of null when the child element or
 * attribute is missing.
 */
using System.Xml;

namespace CalvaZa.Common
{
    /// <summary>
    /// XML 节点读取辅助类
    /// </summary>
    public sealed class XmlProcessor
    {
        /// <summary>
        /// 返回指定子元素的文本，没有该子元素时返回空串
        /// </summary>
        public static string ExecGetSubNodeValue(XmlNode node, string strName)
        {
            // strName is an XPath expression relative to node, and only the first match is used.
            XmlNode subNode = node.SelectSingleNode(strName);
            return subNode == null ? "" : subNode.InnerText;
        }

        /// <summary>
        /// 返回指定属性的值，没有该属性时返回空串
        /// </summary>
        public static string sfGetNodeAttribute(XmlNode node, string strName)
        {
            // Attributes is null for nodes that are not elements, such as text nodes.
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[strName];
            return attribute == null ? "" : attribute.Value;
        }
    }
}
