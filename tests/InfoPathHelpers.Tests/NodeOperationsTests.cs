/*
 * Exercises two node helper classes against the same fields of a sample form, holding both to the
 * same attribute, nil, date and typed get and set behaviour: the one in the root namespace, and
 * the one under the InfoPath namespace imported by alias. Each test selects fields through a
 * FormContext created with the test class instance, and xUnit makes a new instance for every test,
 * so edits in one test do not carry into another. The assertions read attributes straight off the
 * navigator, where an empty string from GetAttribute means the attribute is absent.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Xunit;
using InfoPathNodeOperations = InfoPathHelpers.InfoPath.NodeOperations;

namespace InfoPathHelpers.Tests
{
    public class NodeOperationsTests
    {
        /// <summary>
        /// Namespace of the xsi:nil attribute that the date and value setters add or remove to mark
        /// a field as empty.
        /// </summary>
        private const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private readonly FormContext _Context = new FormContext(Forms.OpenSample());

        /// <summary>
        /// Flags lets the helpers parse a comma list such as Red, Blue into the combined value 3,
        /// while a name not declared here, like Green, fails to parse.
        /// </summary>
        [Flags]
        public enum Colours
        {
            Red = 1,
            Blue = 2
        }

        /// <summary>
        /// Builds the XPath under the form root with the my prefix, so name must be a local field
        /// name such as Title or Age.
        /// </summary>
        private XPathNavigator Field(string name)
        {
            return _Context.SelectSingleNode("/my:myFields/my:" + name);
        }

        [Fact]
        public void AttributesAreAddedUpdatedReplacedAndRemoved()
        {
            XPathNavigator title = Field("Title");

            NodeOperations.SetAttribute(title, "Lang", "en");
            NodeOperations.SetAttribute(title, "Code", "T1");
            Assert.Equal("en", title.GetAttribute("Lang", title.NamespaceURI));
            // Replacing renames the attribute and by default carries its value across, so Key
            // holds T1 and Code is gone.
            NodeOperations.ReplaceAttribute(title, "Code", "Key");
            Assert.Equal("T1", title.GetAttribute("Key", title.NamespaceURI));
            Assert.False(title.MoveToAttribute("Code", title.NamespaceURI));
            // With the last argument false the value is not carried, leaving Id present but empty.
            NodeOperations.ReplaceAttribute(title, "Key", "Id", false);
            Assert.Equal(string.Empty, title.GetAttribute("Id", title.NamespaceURI));
            NodeOperations.RemoveAttribute(title, "Id");
            Assert.False(title.MoveToAttribute("Id", title.NamespaceURI));
            // The attribute calls must leave the navigator back on the element itself, or later
            // calls on title would act on the wrong node.
            Assert.Equal("Title", title.LocalName);

            InfoPathNodeOperations.SetAttribute(title, "Lang", "fr");
            InfoPathNodeOperations.ReplaceAttribute(title, "Lang", "Language");
            Assert.Equal("fr", title.GetAttribute("Language", title.NamespaceURI));
            InfoPathNodeOperations.RemoveAttribute(title, "Language");
            Assert.False(title.MoveToAttribute("Language", title.NamespaceURI));
        }

        [Fact]
        public void ReadOnlyNodeIsLeftAlone()
        {
            // Copying the Title node into an XPathDocument gives a navigator that cannot be
            // edited; MoveToFirstChild steps from the document root onto the copied element.
            XPathNavigator readOnly = new XPathDocument(new XmlNodeReader(((IHasXmlNode)Field("Title")).GetNode())).CreateNavigator();
            readOnly.MoveToFirstChild();

            // Both helpers are expected to skip a node they cannot edit without throwing.
            NodeOperations.SetAttribute(readOnly, "Code", "T1");
            InfoPathNodeOperations.SetAttribute(readOnly, "Code", "T1");

            Assert.False(readOnly.MoveToAttribute("Code", readOnly.NamespaceURI));
        }

        [Fact]
        public void DatesAndNil()
        {
            XPathNavigator age = Field("Age");

            NodeOperations.SetDateTime(age, new DateTime(2026, 12, 10, 13, 5, 0));
            // The stored text uses the sortable pattern with seconds always written, and setting a
            // value leaves no nil attribute.
            Assert.Equal("2026-12-10T13:05:00", age.Value);
            Assert.Equal(string.Empty, age.GetAttribute("nil", Xsi));
            // A null value blanks the field and marks it with xsi:nil set to true, which
            // GetNullableDateTime reads back as null.
            NodeOperations.SetNullableDateTime(age, null);
            Assert.Equal("true", age.GetAttribute("nil", Xsi));
            Assert.Null(NodeOperations.GetNullableDateTime(age));
            NodeOperations.SetNullableDateTime(age, new DateTime(2026, 1, 2));
            Assert.Equal(new DateTime(2026, 1, 2), NodeOperations.GetNullableDateTime(age));
            Assert.Equal(string.Empty, age.GetAttribute("nil", Xsi));

            InfoPathNodeOperations.SetNullableDateTime(age, null);
            Assert.Equal("true", age.GetAttribute("nil", Xsi));
            // A null navigator yields null rather than an exception.
            Assert.Null(InfoPathNodeOperations.GetNullableDateTime(null));
            InfoPathNodeOperations.SetDateTime(age, new DateTime(2026, 1, 2));
            Assert.Equal(new DateTime(2026, 1, 2), InfoPathNodeOperations.GetNullableDateTime(age));
            // Adding and then removing nil must leave the attribute absent.
            InfoPathNodeOperations.AddNilAttribute(age);
            InfoPathNodeOperations.RemoveNilAttribute(age);
            Assert.Equal(string.Empty, age.GetAttribute("nil", Xsi));
        }

        [Fact]
        public void TryGetValueByType()
        {
            XPathNavigator name = Field("Name");
            string text;
            int number;
            Colours colours;
            DateTime date;
            bool flag;

            name.SetValue("12");
            Assert.True(NodeOperations.TryGetValue(name, out text) && text == "12");
            Assert.True(NodeOperations.TryGetValue(name, out number) && number == 12);
            // A null navigator makes TryGetValue return false instead of throwing.
            Assert.False(NodeOperations.TryGetValue(null, out number));
            name.SetValue("Red, Blue");
            Assert.True(NodeOperations.TryGetValue(name, out colours) && colours == (Colours.Red | Colours.Blue));
            name.SetValue("Green");
            Assert.False(NodeOperations.TryGetValue(name, out colours));
            Assert.False(NodeOperations.TryGetValue(name, out number));
            // Object is not a supported target type, so the call throws rather than returning
            // false.
            Assert.Throws<InvalidOperationException>(() => { object value; NodeOperations.TryGetValue(name, out value); });
            name.SetValue("false");
            Assert.True(NodeOperations.TryGetValue(name, out flag) && !flag);
            name.SetValue("yes");
            // The word yes is rejected, so the bool conversion accepts only true or false
            // spellings such as the one above.
            Assert.False(NodeOperations.TryGetValue(name, out flag));

            name.SetValue("Blue");
            Assert.True(InfoPathNodeOperations.TryGetValue(name, out colours) && colours == Colours.Blue);
            name.SetValue("2026-01-02");
            // The same text converts to a DateTime or stays a string, depending only on the type
            // of the out variable.
            Assert.True(InfoPathNodeOperations.TryGetValue(name, out date) && date == new DateTime(2026, 1, 2));
            Assert.True(InfoPathNodeOperations.TryGetValue(name, out text) && text == "2026-01-02");
            Assert.Throws<InvalidOperationException>(() => { object value; InfoPathNodeOperations.TryGetValue(name, out value); });
        }

        [Fact]
        public void SetValueByType()
        {
            XPathNavigator age = Field("Age");
            bool flag;
            DateTime? date;

            // Bools are written as 1 or 0 rather than true or false, and TryGetValue reads 1 back
            // as true.
            NodeOperations.SetValue(age, true, true);
            Assert.Equal("1", age.Value);
            Assert.True(NodeOperations.TryGetValue(age, out flag) && flag);
            Assert.Equal(string.Empty, age.GetAttribute("nil", Xsi));
            NodeOperations.SetValue(age, false, true);
            Assert.Equal("0", age.Value);
            // A nullable bool with a value is written the same way as a plain bool.
            NodeOperations.SetValue<bool?>(Field("Urgent"), true, false);
            Assert.Equal("1", Field("Urgent").Value);
            NodeOperations.SetValue<DateTime?>(Field("Due"), new DateTime(2025, 4, 2, 14, 15, 0), true);
            Assert.Equal("2025-04-02T14:15:00", Field("Due").Value);
            Assert.True(NodeOperations.TryGetValue(Field("Due"), out date) && date == new DateTime(2025, 4, 2, 14, 15, 0));
            NodeOperations.SetValue(age, new DateTime(2026, 1, 2, 3, 4, 5), true);
            Assert.Equal("2026-01-02T03:04:05", age.Value);
            // Enums are written as their underlying number, so Blue becomes 2.
            NodeOperations.SetValue(age, Colours.Blue, true);
            Assert.Equal("2", age.Value);
            NodeOperations.SetValue(age, 7, true);
            Assert.Equal("7", age.Value);
            // With the last argument true an empty string marks the field nil; with false, as for
            // Name below, a null string leaves no nil attribute.
            NodeOperations.SetValue(age, string.Empty, true);
            Assert.Equal("true", age.GetAttribute("nil", Xsi));
            NodeOperations.SetValue(Field("Name"), (string)null, false);
            Assert.Equal(string.Empty, Field("Name").GetAttribute("nil", Xsi));
        }
    }
}
