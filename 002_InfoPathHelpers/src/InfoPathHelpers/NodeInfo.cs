/*
 * Plain record that FormInfo fills for one schema node; names and XPath use the resolver's
 * prefixes, and ChoiceGroup entries leave Name and LocalName empty.
 */
using System.Xml.Schema;

namespace InfoPathHelpers
{
    public class NodeInfo
    {
        public string Name { get; set; }
        public string LocalName { get; set; }
        public string XPath { get; set; }
        public string ParentName { get; set; }
        public string PreviousSiblingName { get; set; }
        public InfoPathNodeType InfoPathType { get; set; }
        public XmlTypeCode XmlType { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsNillable { get; set; }
        public bool HasAttibutes { get; set; }
        public string DefaultElementXml { get; set; }
    }
}
