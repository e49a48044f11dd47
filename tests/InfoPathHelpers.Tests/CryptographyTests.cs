/*
 * Tests the InfoPath cryptography helpers on a sample form that the constructor fills with a text
 * field, a field with a Lang attribute, a number and a nested City. Each test pairs an encoding or
 * encryption call with its reverse and checks that values come back: base64 of a single node and
 * of child nodes, keyed encryption of a node, of a group's children and of the whole document,
 * with lists of field names left alone. The tests also pin the edge cases: a null node, group
 * nodes, empty and nil fields, decrypting plain text, and the navigator's position afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Xunit;
using InfoPathCryptography = InfoPathHelpers.InfoPath.Cryptography;

namespace InfoPathHelpers.Tests
{
    public class CryptographyTests
    {
        /// <summary>
        /// xUnit builds the class anew for each test, so encryption done in one test never carries
        /// into another.
        /// </summary>
        private readonly XmlFormHostItem _Form = Forms.OpenSample();
        private readonly FormContext _Context;

        public CryptographyTests()
        {
            _Context = new FormContext(_Form);
            Field("Name").SetValue("Ann");
            Field("Title").SetValue("Dr");
            Field("Title/@my:Lang").SetValue("en");
            // Age is set as the number 42 through NodeOperations.SetValue; the schema-aware
            // document test expects it unchanged.
            NodeOperations.SetValue(Field("Age"), 42, true);
            Field("Address/my:City").SetValue("Oslo");
        }

        private XPathNavigator Field(string xPath)
        {
            return _Context.SelectSingleNode("/my:myFields/my:" + xPath);
        }

        private XPathNavigator Root
        {
            // The parent of Name, the my:myFields group.
            get { return Field("Name").SelectSingleNode(".."); }
        }

        [Fact]
        public void Base64NodesAndChildNodes()
        {
            InfoPathCryptography.EncodeBase64Node(Field("Name"));
            // Encoding is base64 of the UTF-16 bytes: Ann gives 6 bytes, which become 8 base64
            // characters.
            Assert.Equal(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("Ann")), Field("Name").Value);
            InfoPathCryptography.DecodeBase64Node(Field("Name"));
            Assert.Equal("Ann", Field("Name").Value);
            // A null node is accepted without an exception.
            InfoPathCryptography.EncodeBase64Node(null);

            // City is named without a prefix in the ignore list and is left as it is, though it
            // sits one level down, under Address.
            InfoPathCryptography.EncodeChildNodes(Root, new List<string> { "City" });
            Assert.NotEqual("Ann", Field("Name").Value);
            Assert.Equal("Oslo", Field("Address/my:City").Value);
            InfoPathCryptography.DecodeChildNodes(Root);
            Assert.Equal("Ann", Field("Name").Value);
            // Decoding the children brings the Lang attribute back to en as well.
            Assert.Equal("en", Field("Title/@my:Lang").Value);
        }

        [Fact]
        public void EncryptNodeRules()
        {
            InfoPathCryptography.EncryptNode(Field("Name"), "key");
            string encrypted = Field("Name").Value;
            InfoPathCryptography.DecryptNode(Field("Name"), "key");
            // City is encrypted with a different key; the test checks only that its value changed.
            InfoPathCryptography.EncryptNode(Field("Address/my:City"), "other");

            Assert.NotEqual("Ann", encrypted);
            Assert.Equal("Ann", Field("Name").Value);
            Assert.NotEqual("Oslo", Field("Address/my:City").Value);
            // Address, a group with a child element, is refused by both encrypt and decrypt.
            Assert.Throws<ArgumentException>(() => InfoPathCryptography.EncryptNode(Field("Address"), "key"));
            Assert.Throws<ArgumentException>(() => InfoPathCryptography.DecryptNode(Field("Address"), "key"));
            // An empty field stays empty after encryption.
            InfoPathCryptography.EncryptNode(Field("Tags/my:Tag"), "key");
            Assert.Equal(string.Empty, Field("Tags/my:Tag").Value);
            // Name holds plain text again at this point, so decrypting it fails, and the message
            // quotes the field name.
            CryptographicException error = Assert.Throws<CryptographicException>(() => InfoPathCryptography.DecryptNode(Field("Name"), "key"));
            Assert.Contains("\"Name\"", error.Message);
        }

        [Fact]
        public void ChildNodesWithIgnoreListAndAttributes()
        {
            // The ignore list is passed as separate string arguments here and as a List in the
            // decrypt call below; both forms skip Name.
            InfoPathCryptography.EncryptChildNodes(Root, "key", "Name");

            Assert.Equal("Ann", Field("Name").Value);
            // The Lang attribute and the number Age are encrypted along with the text fields.
            Assert.NotEqual("en", Field("Title/@my:Lang").Value);
            Assert.NotEqual("42", Field("Age").Value);
            Assert.Equal(string.Empty, Field("Tags/my:Tag").Value);
            InfoPathCryptography.DecryptChildNodes(Root, "key", new List<string> { "Name" });
            Assert.Equal("en", Field("Title/@my:Lang").Value);
            Assert.Equal("Dr", Field("Title").Value);
            Assert.Equal("42", Field("Age").Value);
            NodeOperations.SetValue(Field("Age"), string.Empty, true);
            InfoPathCryptography.EncryptChildNodes(Root, "key");
            // Emptying Age with the true argument gives it xsi:nil="true", and encrypting keeps
            // that attribute.
            Assert.Equal("true", Field("Age").GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance"));
        }

        [Fact]
        public void ChildNodesOfALastChildGroupStayWithinItAndLeaveTheNavigator()
        {
            Field("Orders/my:Order/my:Product").SetValue("Tea");
            Field("Tags/my:Tag").SetValue("red");
            // Kept so the test can check that the navigator passed in still ends on the Order
            // node.
            XPathNavigator order = Field("Orders/my:Order");
            string xml = Root.OuterXml;

            // Only Order's descendants change; the Tags group outside Order is untouched.
            InfoPathCryptography.EncryptChildNodes(order, "key");

            Assert.True(order.IsSamePosition(Field("Orders/my:Order")));
            Assert.NotEqual("Tea", Field("Orders/my:Order/my:Product").Value);
            Assert.Equal("red", Field("Tags/my:Tag").Value);
            InfoPathCryptography.DecryptChildNodes(order, "key");
            // The whole my:myFields XML taken before encryption comes back character for
            // character.
            Assert.Equal(xml, Root.OuterXml);
        }

        [Fact]
        public void DocumentPlainAndSchemaAware()
        {
            // With true, the numbers Age and MaxAttachments keep their values while text and the
            // Lang attribute are encrypted.
            InfoPathCryptography.EncryptDocument(_Form, "key", true);
            Assert.NotEqual("Ann", Field("Name").Value);
            Assert.NotEqual("en", Field("Title/@my:Lang").Value);
            Assert.Equal("42", Field("Age").Value);
            Assert.Equal("2", Field("Attachments/my:MaxAttachments").Value);
            InfoPathCryptography.DecryptDocument(_Form, "key", true);
            Assert.Equal("Ann", Field("Name").Value);
            Assert.Equal("en", Field("Title/@my:Lang").Value);

            // With City as the ignore argument, Age is encrypted as well, so this overload treats
            // the number like any other field.
            InfoPathCryptography.EncryptDocument(_Form, "key", "City");
            Assert.NotEqual("42", Field("Age").Value);
            Assert.Equal("Oslo", Field("Address/my:City").Value);
            InfoPathCryptography.DecryptDocument(_Form, "key", "City");
            Assert.Equal("42", Field("Age").Value);
            Assert.Equal("Dr", Field("Title").Value);
        }
    }
}
