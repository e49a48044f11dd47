/*
 * Checks the node descriptions that FormInfo builds from the sample form's schema. These cover the
 * XPath, the InfoPath node kind, the XML type, parent and previous sibling names, the nillable and
 * repeating flags, and the empty XML of a repeating group. A second test narrows the list to one
 * parent's direct children. It also checks that GetFullXPath adds positional predicates once a
 * repeating node has more than one instance.
 */
using System.Collections.Generic;
using System.Xml.Schema;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class FormInfoTests
    {
        [Fact]
        public void GetAllNodeInfoReadsTheNodesOfTheSchema()
        {
            List<NodeInfo> nodes = FormInfo.GetAllNodeInfo(new FormContext(Forms.OpenSample()));
            // Nodes are looked up by prefixed name; if a name is missing, Find returns null and
            // the asserts below fail with a null reference.
            NodeInfo name = nodes.Find(x => x.Name == "my:Name");
            NodeInfo age = nodes.Find(x => x.Name == "my:Age");
            NodeInfo title = nodes.Find(x => x.Name == "my:Title");
            NodeInfo lang = nodes.Find(x => x.Name == "my:Lang");
            NodeInfo order = nodes.Find(x => x.Name == "my:Order");
            NodeInfo tag = nodes.Find(x => x.Name == "my:Tag");

            Assert.Equal("/my:myFields/my:Name", name.XPath);
            Assert.Equal(InfoPathNodeType.Element, name.InfoPathType);
            Assert.Equal(XmlTypeCode.String, name.XmlType);
            // The first child of myFields has no previous sibling, reported as an empty string
            // rather than null.
            Assert.Equal(string.Empty, name.PreviousSiblingName);
            Assert.True(age.IsNillable);
            Assert.Equal(XmlTypeCode.Integer, age.XmlType);
            Assert.Equal("my:Name", age.PreviousSiblingName);
            Assert.True(title.HasAttibutes);
            Assert.Equal(InfoPathNodeType.Attribute, lang.InfoPathType);
            // An attribute's path ends in @my:Lang under its owning element, and that element is
            // reported as its parent.
            Assert.Equal("/my:myFields/my:Title/@my:Lang", lang.XPath);
            Assert.Equal("my:Title", lang.ParentName);
            Assert.Equal(InfoPathNodeType.Group, nodes.Find(x => x.Name == "my:Address").InfoPathType);
            Assert.Equal("my:Address", nodes.Find(x => x.Name == "my:City").ParentName);
            Assert.True(order.IsRepeating);
            Assert.Equal(InfoPathNodeType.Group, order.InfoPathType);
            // The default XML of a repeating group holds every child element empty, including the
            // nested Part group with its own field, and carries no values.
            Assert.Equal("<my:Order><my:Product></my:Product><my:Count></my:Count><my:Gift></my:Gift><my:Part><my:PartName></my:PartName></my:Part></my:Order>", order.DefaultElementXml);
            // A repeating field is still an Element, unlike a repeating group, and its path goes
            // through the Tags group that holds it.
            Assert.True(tag.IsRepeating);
            Assert.Equal(InfoPathNodeType.Element, tag.InfoPathType);
            Assert.Equal("/my:myFields/my:Tags/my:Tag", tag.XPath);
        }

        [Fact]
        public void GetAllNodeInfoOfAParentAndFullXPath()
        {
            var context = new FormContext(Forms.OpenSample());

            // The parent is given by local name without the prefix, and only its direct children
            // come back, in schema order: PartName under Part is not listed.
            List<NodeInfo> nodes = FormInfo.GetAllNodeInfo(context, "Order");

            Assert.Equal(new[] { "my:Product", "my:Count", "my:Gift", "my:Part" }, nodes.ConvertAll(x => x.Name));
            // With a single Order and a single Product, the full path carries no position
            // predicates, and an attribute ends in its @ step.
            Assert.Equal("/my:myFields/my:Orders/my:Order/my:Product", FormInfo.GetFullXPath(context.SelectSingleNode("//my:Order[1]/my:Product")));
            Assert.Equal("/my:myFields/my:Title/@my:Lang", FormInfo.GetFullXPath(context.SelectSingleNode("//my:Title/@my:Lang")));

            // Appending a second Order with two Parts makes Order repeat, so the same query now
            // gains [1]. The B part resolves to Order[2]/Part[2].
            context.SelectSingleNode("//my:Orders").AppendChild("<my:Order><my:Part><my:PartName>A</my:PartName></my:Part><my:Part><my:PartName>B</my:PartName></my:Part></my:Order>");
            Assert.Equal("/my:myFields/my:Orders/my:Order[1]/my:Product", FormInfo.GetFullXPath(context.SelectSingleNode("//my:Order[1]/my:Product")));
            Assert.Equal("/my:myFields/my:Orders/my:Order[2]/my:Part[2]/my:PartName", FormInfo.GetFullXPath(context.SelectSingleNode("//my:PartName[.='B']")));
        }
    }
}
