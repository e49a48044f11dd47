/*
 * Lists every attribute, element, group and choice below a form's document element as a flat list
 * of NodeInfo, reading the schema packed in the template rather than the form's current data. The
 * public overloads take the template, navigator and namespace resolver from a FormContext or an
 * XmlFormHostItem. The private GetAllNodeInfo compiles the schema and finds the global declaration
 * of the data's first element, and AddChildren and AddParticle then recurse through it in schema
 * order, listing each element's attributes before its content and each node before its
 * descendants. For each element, WriteDefaultXml and WriteDefaultParticle also build an empty
 * instance as XML text. GetFullXPath stands apart and builds a positional path upward from a live
 * node.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace InfoPathHelpers
{
    /// <summary>
    /// Reads the nodes of a form's main data source from the form's schema (mySchema.xsd in the template).
    /// </summary>
    public static class FormInfo
    {
        private const string SchemaFileName = "mySchema.xsd";

        public static List<NodeInfo> GetAllNodeInfo(FormContext formContext)
        {
            return GetAllNodeInfo(formContext.Template, formContext.Navigator, formContext.NamespaceManager);
        }

        public static List<NodeInfo> GetAllNodeInfo(XmlFormHostItem form)
        {
            return GetAllNodeInfo(form.Template, form.CreateNavigator(), form.NamespaceManager);
        }

        /// <summary>
        /// The nodes whose parent element has the given local name.
        /// </summary>
        public static List<NodeInfo> GetAllNodeInfo(FormContext formContext, string parentLocalName)
        {
            // Compares only the part after the first colon, so "my:group1" matches "group1"; with
            // no colon IndexOf gives -1 and Substring(0) keeps the whole name. Attributes and
            // choice markers are matched by their ParentName too.
            return GetAllNodeInfo(formContext).FindAll(x => x.ParentName.Substring(x.ParentName.IndexOf(':') + 1) == parentLocalName);
        }

        public static Type GetCLRType(XmlTypeCode xmlType)
        {
            return PropertyGenerator.GetCLRType(xmlType);
        }

        /// <summary>
        /// The path of the node from the root, with an element's position where it has same-named siblings.
        /// </summary>
        public static string GetFullXPath(XPathNavigator node)
        {
            XPathNavigator current = node.Clone();
            string xPath = string.Empty;
            if (current.NodeType == XPathNodeType.Attribute)
            {
                xPath = "/@" + current.Name;
                current.MoveToParent();
            }
            // The loop ends at the document root node, which is not an Element, so the path begins
            // with the document element's name.
            while (current.NodeType == XPathNodeType.Element)
            {
                // Siblings count as same-named by local name and namespace URI, so a different
                // prefix for the same namespace still counts.
                string sameName = string.Format("[local-name()='{0}' and namespace-uri()='{1}']", current.LocalName, current.NamespaceURI);
                double preceding = (double)current.Evaluate("count(preceding-sibling::*" + sameName + ")");
                bool hasSiblings = preceding > 0 || (double)current.Evaluate("count(following-sibling::*" + sameName + ")") > 0;
                // Positions are 1-based and added only when a same-named sibling exists. For the
                // second of three my:item elements, preceding is 1, giving "/my:item[2]"; an only
                // child gets no index. An attribute id on that item under my:myFields yields
                // "/my:myFields/my:item[2]/@id".
                xPath = "/" + current.Name + (hasSiblings ? "[" + (preceding + 1) + "]" : string.Empty) + xPath;
                current.MoveToParent();
            }
            return xPath;
        }

        private static List<NodeInfo> GetAllNodeInfo(FormTemplate template, XPathNavigator navigator, IXmlNamespaceResolver resolver)
        {
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            using (var stream = template.OpenFileFromPackage(SchemaFileName))
            {
                schemaSet.Add(XmlSchema.Read(stream, null));
            }
            // Compiling fills in the data read below: GlobalElements, ElementSchemaType,
            // AttributeUses and ContentTypeParticle.
            schemaSet.Compile();

            // Moves the passed navigator itself, not a copy, to the first element in document
            // order, which is taken as the data's document element.
            navigator.MoveToFollowing(XPathNodeType.Element);
            var root = (XmlSchemaElement)schemaSet.GlobalElements[new XmlQualifiedName(navigator.LocalName, navigator.NamespaceURI)];

            var nodes = new List<NodeInfo>();
            // The document element gets no NodeInfo of its own. Its path uses the prefix found in
            // the data, while the nodes below it use prefixes from the resolver.
            AddChildren(root, navigator.Name, "/" + navigator.Name, resolver, nodes, schemaSet);
            return nodes;
        }

        private static string GetName(XmlQualifiedName name, IXmlNamespaceResolver resolver)
        {
            string prefix = resolver.LookupPrefix(name.Namespace);
            // An unmapped or default namespace gives a bare local name; a namespace mapped to my
            // gives "my:field1".
            return string.IsNullOrEmpty(prefix) ? name.Name : prefix + ":" + name.Name;
        }

        /// <summary>
        /// InfoPath puts nillable on the global declaration, not on the reference.
        /// </summary>
        private static bool IsNillable(XmlSchemaElement element, XmlSchemaSet schemaSet)
        {
            var declaration = (XmlSchemaElement)schemaSet.GlobalElements[element.QualifiedName];
            // A declaration missing from GlobalElements gives null, and then only the element's
            // own flag counts.
            return element.IsNillable || (declaration != null && declaration.IsNillable);
        }

        private static void AddChildren(XmlSchemaElement parent, string parentName, string parentXPath, IXmlNamespaceResolver resolver, List<NodeInfo> nodes, XmlSchemaSet schemaSet)
        {
            var type = parent.ElementSchemaType as XmlSchemaComplexType;
            if (type == null)
            {
                return;
            }

            foreach (XmlSchemaAttribute attribute in type.AttributeUses.Values)
            {
                string name = GetName(attribute.QualifiedName, resolver);
                nodes.Add(new NodeInfo
                {
                    Name = name,
                    LocalName = attribute.QualifiedName.Name,
                    XPath = parentXPath + "/@" + name,
                    ParentName = parentName,
                    PreviousSiblingName = string.Empty,
                    InfoPathType = InfoPathNodeType.Attribute,
                    XmlType = attribute.AttributeSchemaType.TypeCode
                });
            }

            // Child content starts with an empty previous-sibling name, so the first child element
            // records none.
            AddParticle(type.ContentTypeParticle, parentName, parentXPath, resolver, nodes, schemaSet, string.Empty);
        }

        private static string AddParticle(XmlSchemaParticle particle, string parentName, string parentXPath, IXmlNamespaceResolver resolver, List<NodeInfo> nodes, XmlSchemaSet schemaSet, string previousSibling)
        {
            var element = particle as XmlSchemaElement;
            if (element != null)
            {
                string name = GetName(element.QualifiedName, resolver);
                string xPath = parentXPath + "/" + name;
                var complexType = element.ElementSchemaType as XmlSchemaComplexType;
                // Only element-only content makes a Group; a mixed type, or simple content with
                // attributes, stays an Element.
                bool isGroup = complexType != null && complexType.ContentType == XmlSchemaContentType.ElementOnly;
                var node = new NodeInfo
                {
                    Name = name,
                    LocalName = element.QualifiedName.Name,
                    XPath = xPath,
                    ParentName = parentName,
                    PreviousSiblingName = previousSibling,
                    InfoPathType = isGroup ? InfoPathNodeType.Group : InfoPathNodeType.Element,
                    XmlType = element.ElementSchemaType.Datatype == null ? element.ElementSchemaType.TypeCode : element.ElementSchemaType.Datatype.TypeCode,
                    IsRepeating = element.MaxOccurs > 1,
                    IsNillable = IsNillable(element, schemaSet),
                    HasAttibutes = complexType != null && complexType.AttributeUses.Count > 0
                };
                nodes.Add(node);
                AddChildren(element, name, xPath, resolver, nodes, schemaSet);
                var xml = new StringBuilder();
                WriteDefaultXml(element, resolver, xml, schemaSet);
                node.DefaultElementXml = xml.ToString();
                // The returned name becomes the PreviousSiblingName of the next particle at this
                // level.
                return name;
            }

            var group = particle as XmlSchemaGroupBase;
            if (group != null)
            {
                if (group is XmlSchemaChoice)
                {
                    // A choice adds a marker with empty names and the parent's path ahead of its
                    // options. The options still pass previous-sibling names along through it.
                    nodes.Add(new NodeInfo { Name = string.Empty, LocalName = string.Empty, XPath = parentXPath, ParentName = parentName, PreviousSiblingName = previousSibling, InfoPathType = InfoPathNodeType.ChoiceGroup });
                }
                foreach (XmlSchemaParticle item in group.Items)
                {
                    previousSibling = AddParticle(item, parentName, parentXPath, resolver, nodes, schemaSet, previousSibling);
                }
            }
            return previousSibling;
        }

        /// <summary>
        /// Writes a new, empty instance of the element with its child fields, as InfoPath inserts it.
        /// </summary>
        private static void WriteDefaultXml(XmlSchemaElement element, IXmlNamespaceResolver resolver, StringBuilder xml, XmlSchemaSet schemaSet)
        {
            string name = GetName(element.QualifiedName, resolver);
            xml.Append("<").Append(name);
            var type = element.ElementSchemaType as XmlSchemaComplexType;
            if (type != null)
            {
                foreach (XmlSchemaAttribute attribute in type.AttributeUses.Values)
                {
                    xml.Append(" ").Append(GetName(attribute.QualifiedName, resolver)).Append("=\"\"");
                }
            }
            // The snippet declares no namespaces, so the xsi and element prefixes have meaning
            // only once it sits where those prefixes are declared.
            if (IsNillable(element, schemaSet))
            {
                xml.Append(" xsi:nil=\"true\"");
            }
            xml.Append(">");
            // For example, group1 holding a and a nillable b gives <my:group1><my:a></my:a><my:b
            // xsi:nil="true"></my:b></my:group1>. Simple or mixed content stays empty.
            if (type != null && type.ContentType == XmlSchemaContentType.ElementOnly)
            {
                WriteDefaultParticle(type.ContentTypeParticle, resolver, xml, schemaSet);
            }
            xml.Append("</").Append(name).Append(">");
        }

        private static void WriteDefaultParticle(XmlSchemaParticle particle, IXmlNamespaceResolver resolver, StringBuilder xml, XmlSchemaSet schemaSet)
        {
            var element = particle as XmlSchemaElement;
            if (element != null)
            {
                WriteDefaultXml(element, resolver, xml, schemaSet);
                return;
            }

            var group = particle as XmlSchemaGroupBase;
            if (group != null)
            {
                // A sequence writes every item once, optional ones included, while a choice writes
                // only its first option.
                foreach (XmlSchemaParticle item in group.Items)
                {
                    WriteDefaultParticle(item, resolver, xml, schemaSet);
                    if (group is XmlSchemaChoice)
                    {
                        break;
                    }
                }
            }
        }
    }
}
