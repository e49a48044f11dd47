using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.XPath;

namespace InfoPathHelpers.InfoPath
{
    /// <summary>
    /// Provides methods for encrypting and decrypting <see cref="XPathNavigator"/> object instances.
    /// Includes methods for performing Base64 encoding or encoding of nodes.
    /// </summary>
    /// <remarks>
    /// It's recommended to use Base64 encoding to encode node values and types to prevent backward compatibility issues
    /// with existing forms and code. Of course, other encoding schemes could always be used provided forms/developers
    /// are mindful of those changes.
    /// </remarks>
    public static class Cryptography
    {
        #region private members

        /// <summary>
        /// The delegate acts in place on the navigator it receives. ProcessAllNodes passes the
        /// clone it is walking, so a delegate must leave that navigator on the same node.
        /// </summary>
        private delegate void ProcessNodeDelegate(XPathNavigator node);

        /// <summary>
        /// Salt used when deriving the key and IV for both encryption and decryption (placeholder value)
        /// </summary>
        private static readonly byte[] Salt = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A };

        /// <summary>
        /// Uses Unicode encoding to encode the specific node value
        /// </summary>
        /// <param name="node"></param>
        public static void EncodeBase64Node(XPathNavigator node)
        {
            // Empty values are left as they are. Encoding.Unicode is UTF-16, so "AB" becomes bytes
            // 41 00 42 00 and is stored as "QQBCAA==". DecodeBase64Node must use the same
            // encoding.
            if (node == null || String.IsNullOrEmpty(node.Value))
                return;

            byte[] encoded = Encoding.Unicode.GetBytes(node.Value);

            string value = Convert.ToBase64String(encoded);

            node.SetValue(value);
        }

        /// <summary>
        /// Uses Unicode encoding to decode the specific node value
        /// </summary>
        /// <param name="node"></param>
        public static void DecodeBase64Node(XPathNavigator node)
        {
            if (node == null || String.IsNullOrEmpty(node.Value))
                return;

            // A value that is not valid Base64, such as one never encoded, throws FormatException
            // here.
            byte[] decoded = Convert.FromBase64String(node.Value);

            string value = Encoding.Unicode.GetString(decoded);

            node.SetValue(value);
        }

        /// <summary>
        /// Encodes (using <see cref="EncodeBase64Node"/>) all nodes of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT encoded only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        public static void EncodeChildNodes(XPathNavigator rootNode)
        {
            ProcessAllNodes(rootNode, null, EncodeBase64Node);
        }

        /// <summary>
        /// Encodes (using <see cref="EncodeBase64Node"/>) all nodes of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT encoded only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="nodesToIgnore">A list of node local names that should NOT be encoded</param>
        public static void EncodeChildNodes(XPathNavigator rootNode, List<string> nodesToIgnore)
        {
            ProcessAllNodes(rootNode, nodesToIgnore, EncodeBase64Node);
        }

        /// <summary>
        /// Decodes (using <see cref="DecodeBase64Node"/>) all nodes of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT decoded only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        public static void DecodeChildNodes(XPathNavigator rootNode)
        {
            ProcessAllNodes(rootNode, null, DecodeBase64Node);
        }

        /// <summary>
        /// Decodes (using <see cref="DecodeBase64Node"/>) all nodes of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT decoded only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="nodesToIgnore">A list of node local names that should NOT be decoded</param>
        public static void DecodeChildNodes(XPathNavigator rootNode, List<string> nodesToIgnore)
        {
            ProcessAllNodes(rootNode, nodesToIgnore, DecodeBase64Node);
        }

        /// <summary>
        /// Encrypts the specific node
        /// </summary>
        /// <param name="node"></param>
        /// <param name="key"></param>
        public static void EncryptNode(XPathNavigator node, string key)
        {
            // The group check runs before the empty check, so a node with element children throws
            // even when its text is empty. node must not be null, since NodeIsGroup reads it
            // before any null test.
            if (NodeIsGroup(node))
            {
                throw new ArgumentException("Must be a simple element to perform encryption", "node");
            }
            if (NodeIsNullOrEmpty(node))
                return;

            InternalEncryptNode(node, key);
        }

        /// <summary>
        /// The absolute private method used to perform the *actual* encryption of the specific *simple* node. No 
        /// error checking is performed in this method. Encryption of nodes uses RijndaelManaged and Base64 encoding
        /// </summary>
        /// <param name="node"></param>
        /// <param name="key"></param>
        private static void InternalEncryptNode(XPathNavigator node, string key)
        {
            RijndaelManaged rijndael = new RijndaelManaged();

            Rfc2898DeriveBytes rfc;
            MemoryStream memoryStream;
            byte[] toEncryptBytes;
            CryptoStream cryptoStream;

            // Key and IV come from one PBKDF2 stream over the key string and Salt. The first
            // KeySize/8 bytes become the key (32 with the default 256-bit key) and the next
            // BlockSize/8 bytes become the IV (16 with the default 128-bit block). Decryption must
            // draw them in the same order and sizes or nothing round-trips.
            rfc = new Rfc2898DeriveBytes(key, Salt);
            rijndael.Key = rfc.GetBytes(rijndael.KeySize / 8);
            rijndael.IV = rfc.GetBytes(rijndael.BlockSize / 8);

            memoryStream = new MemoryStream();

            // Text is taken as UTF-8 here, unlike the UTF-16 used by the Base64 node helpers.
            // InternalDecryptNode must decode with UTF-8 as well.
            toEncryptBytes = Encoding.UTF8.GetBytes(node.Value);

            cryptoStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write);

            // Disposing the CryptoStream writes the final padded block, so memoryStream must be
            // read only after this finally block. Example: a 5-byte UTF-8 value pads to one
            // 16-byte block and is stored as 24 Base64 characters; a 20-byte value becomes 32
            // bytes and 44 characters.
            try
            {
                cryptoStream.Write(toEncryptBytes, 0, toEncryptBytes.Length);
            }
            finally
            {
                if (cryptoStream != null)
                    cryptoStream.Dispose();
            }

            node.SetValue(Convert.ToBase64String(memoryStream.ToArray()));
        }

        /// <summary>
        /// Decrypts the specific node
        /// </summary>
        /// <param name="node"></param>
        /// <param name="key"></param>
        public static void DecryptNode(XPathNavigator node, string key)
        {
            if (NodeIsGroup(node))
            {
                throw new ArgumentException("Must be a simple element to perform decryption", "node");
            }
            if (NodeIsNullOrEmpty(node))
                return;

            InternalDecryptNode(node, key);
        }

        /// <summary>
        /// The absolute private method used to perform the *actual* decryption of the specific *simple* node. No 
        /// error checking is performed in this method. Decryption of nodes uses RijndaelManaged and Base64 encoding
        /// </summary>
        /// <param name="node"></param>
        /// <param name="key"></param>
        private static void InternalDecryptNode(XPathNavigator node, string key)
        {
            RijndaelManaged rijndael = new RijndaelManaged();

            // Must mirror InternalEncryptNode: same Salt, same sizes, key drawn before IV.
            Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(key, Salt);
            rijndael.Key = rfc.GetBytes(rijndael.KeySize / 8);
            rijndael.IV = rfc.GetBytes(rijndael.BlockSize / 8);

            MemoryStream memoryStream = new MemoryStream();

            try
            {
                // Only a value that is not Base64 is mapped to the node-specific exception below.
                // Plain text left in a node, for example one skipped during encryption, usually
                // fails here.
                byte[] decryptedMessage = Convert.FromBase64String(node.Value);

                // Leaving the using block flushes the final block and strips the padding, and only
                // then is the buffer read. A wrong key or altered cipher text usually surfaces as
                // a CryptographicException from this disposal, and that exception is not caught
                // below.
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(),
                                                                    CryptoStreamMode.Write))
                {
                    cryptoStream.Write(decryptedMessage, 0, decryptedMessage.Length);
                }

                string output = Encoding.UTF8.GetString(memoryStream.ToArray());

                node.SetValue(output);
            }
            catch (FormatException)
            {
                throw new System.Security.Cryptography.CryptographicException(
                    String.Format("The node \"{0}\" could not be decrypted, the value was not of the correct format.",
                                  node.LocalName));
            }
        }

        #endregion


        /// <summary>
        /// Encrypts all child nodes (using <see cref="InternalEncryptNode"/>) of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT encrypted only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        public static void EncryptChildNodes(XPathNavigator rootNode, string key)
        {
            EncryptChildNodes(rootNode, key, new List<string>());
        }

        /// <summary>
        /// Encrypts all child nodes (using <see cref="EncryptChildNodes"/>) of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT encrypted only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore">A comma delimited list of node names to ignore</param>
        public static void EncryptChildNodes(XPathNavigator rootNode, string key, params string[] nodesToIgnore)
        {
            EncryptChildNodes(rootNode, key, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Encrypts all child nodes (using <see cref="EncryptChildNodes"/>) of the specific XPathNavigator
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore"></param>
        public static void EncryptChildNodes(XPathNavigator rootNode, string key, List<string> nodesToIgnore)
        {
            // This path has no group or empty check of its own; it relies on ProcessAllNodes to
            // filter nodes.
            ProcessAllNodes(rootNode, nodesToIgnore, (delegate(XPathNavigator node) { InternalEncryptNode(node, key); }));
        }

        /// <summary>
        /// Decrypts all child nodes (using <see cref="EncryptChildNodes"/>) of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT decrypted only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        public static void DecryptChildNodes(XPathNavigator rootNode, string key)
        {
            DecryptChildNodes(rootNode, key, new List<string>());
        }

        /// <summary>
        /// Decrypts all child nodes (using <see cref="DecryptChildNodes"/>) of the specific XPathNavigator
        /// </summary>
        /// <remarks>
        /// Note that the specific root node is NOT decrypted only all nodes following the root
        /// </remarks>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore">A comma delimited list of node names to ignore</param>
        public static void DecryptChildNodes(XPathNavigator rootNode, string key, params string[] nodesToIgnore)
        {
            DecryptChildNodes(rootNode, key, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Decrypts all child nodes (using <see cref="DecryptChildNodes"/>) of the specific XPathNavigator
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore"></param>
        public static void DecryptChildNodes(XPathNavigator rootNode, string key, List<string> nodesToIgnore)
        {
            // Pass the same ignore list used for encryption. A node ignored there but not here
            // still holds plain text and fails to decrypt.
            ProcessAllNodes(rootNode, nodesToIgnore, (delegate(XPathNavigator node) { InternalDecryptNode(node, key); }));
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="EncryptChildNodes(XPathNavigator, string)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key)
        {
            EncryptDocument(form, key, new List<string>());
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="EncryptChildNodes(XPathNavigator, string)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <remarks>
        /// This method will encrypt *only* those string types according to the implied schema or
        /// it will *only* encrypt simple elements where no schema is implied. If preventing the encrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, bool isSchemaAware)
        {
            EncryptDocument(form, key, isSchemaAware, new List<string>());
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="EncryptChildNodes(XPathNavigator, string, string[])"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore">A comma delimited list of node names to ignore</param>
        /// <remarks>
        /// This method will encrypt *only* those string types according to the implied schema or
        /// it will *only* encrypt simple elements where no schema is implied. If preventing the encrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key,
                                           params string[] nodesToIgnore)
        {
            EncryptDocument(form, key, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="EncryptChildNodes(XPathNavigator, string, string[])"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <param name="nodesToIgnore">A collection of node names to ignore</param>
        /// <remarks>
        /// This method will encrypt *only* those string types according to the implied schema or
        /// it will *only* encrypt simple elements where no schema is implied. If preventing the encrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, bool isSchemaAware,
                                           params string[] nodesToIgnore)
        {
            EncryptDocument(form, key, isSchemaAware, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="EncryptChildNodes(XPathNavigator, string, List)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore"></param>
        /// <remarks>
        /// This method will encrypt *only* those string types according to the implied schema or
        /// it will *only* encrypt simple elements where no schema is implied. If preventing the encrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, List<string> nodesToIgnore)
        {
            // List overloads without the flag use the walk that is not schema-aware.
            EncryptDocument(form, key, false, nodesToIgnore);
        }

        /// <summary>
        /// Encrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="InternalEncryptNode(XPathNavigator, string)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <param name="nodesToIgnore">A list of node names to ignore</param>
        /// <remarks>
        /// This method will encrypt *only* those string types according to the implied schema or
        /// it will *only* encrypt simple elements where no schema is implied. If preventing the encrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key,
                                           bool isSchemaAware, List<string> nodesToIgnore)
        {
            // CreateNavigator starts at the document node, and moving to the first element child
            // makes the walk start under the document element. The document element itself and its
            // attributes are therefore never changed.
            XPathNavigator root = form.MainDataSource.CreateNavigator();
            root.MoveToChild(XPathNodeType.Element);

            if (isSchemaAware)
            {
                // The schema check runs only for nodes ProcessAllNodes already accepted. Ignored
                // names, xsi attributes, groups and empty elements are filtered out before the
                // schema is consulted.
                ProcessAllNodes(root, nodesToIgnore,
                                (delegate(XPathNavigator node)
                                    {
                                        SchemaAwareProcessNode(GetSchemaSet(form), node,
                                                               (delegate(XPathNavigator process)
                                                                  { InternalEncryptNode(node, key); }));
                                    }));
            }
            else
            {
                EncryptChildNodes(root, key, nodesToIgnore);
            }
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key)
        {
            DecryptDocument(form, key, new List<string>());
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <remarks>
        /// This method will decrypt *only* those string types according to the implied schema or
        /// it will *only* decrypt simple elements where no schema is implied. If preventing the decrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="EncryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, bool isSchemaAware)
        {
            DecryptDocument(form, key, isSchemaAware, new List<string>());
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string, string[])"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore">A comma delimited list of node names to ignore</param>
        /// <remarks>
        /// This method will decrypt *only* those string types according to the implied schema or
        /// it will *only* decrypt simple elements where no schema is implied. If preventing the decrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key,
                                           params string[] nodesToIgnore)
        {
            DecryptDocument(form, key, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string, string[])"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <param name="nodesToIgnore">A collection of node names to ignore</param>
        /// <remarks>
        /// This method will decrypt *only* those string types according to the implied schema or
        /// it will *only* decrypt simple elements where no schema is implied. If preventing the decrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, bool isSchemaAware,
                                           params string[] nodesToIgnore)
        {
            DecryptDocument(form, key, isSchemaAware, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string, List)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="nodesToIgnore"></param>
        /// <remarks>
        /// This method will decrypt *only* those string types according to the implied schema or
        /// it will *only* decrypt simple elements where no schema is implied. If preventing the decrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key, List<string> nodesToIgnore)
        {
            DecryptDocument(form, key, false, new List<string>(nodesToIgnore));
        }

        /// <summary>
        /// Decrypts all child nodes by iterating through the root of given form instance and then
        /// <see cref="DecryptChildNodes(XPathNavigator, string, List)"/> the *root* XPathNavigator
        /// </summary>
        /// <param name="form">The current executing InfoPath form</param>
        /// <param name="key"></param>
        /// <param name="isSchemaAware"></param>
        /// <param name="nodesToIgnore">A list of node names to ignore</param>
        /// <remarks>
        /// This method will decrypt *only* those string types according to the implied schema or
        /// it will *only* decrypt simple elements where no schema is implied. If preventing the decrypting
        /// of certain simple nodes (for reasons such as validation), then you should use one of the
        /// <see cref="DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem,string,string[])"/> overloads.
        /// </remarks>
        public static void DecryptDocument(Microsoft.Office.InfoPath.XmlFormHostItem form, string key,
                                           bool isSchemaAware, List<string> nodesToIgnore)
        {
            // Use the same isSchemaAware flag and ignore list as the matching EncryptDocument
            // call. Otherwise nodes that were never encrypted are fed to the decryptor.
            XPathNavigator root = form.MainDataSource.CreateNavigator();
            root.MoveToChild(XPathNodeType.Element);

            if (isSchemaAware)
            {
                ProcessAllNodes(root, nodesToIgnore,
                                (delegate(XPathNavigator node)
                                    {
                                        SchemaAwareProcessNode(GetSchemaSet(form), node,
                                                               (delegate(XPathNavigator process)
                                                                  { InternalDecryptNode(node, key); }));
                                    }));
            }
            else
            {
                DecryptChildNodes(root, key, nodesToIgnore);
            }
        }

        #region private utility

        /// <summary>
        /// Grabs the schema for the specified form from the manifest .xsd file located at the *root*
        /// of the xsn file
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        private static System.Xml.Schema.XmlSchemaSet GetSchemaSet(Microsoft.Office.InfoPath.XmlFormHostItem form)
        {
            System.Xml.Schema.XmlSchema schema;
            using (Stream stream = form.Template.OpenFileFromPackage("mySchema.xsd"))
            {
                // With a null validation handler, Read throws on schema errors instead of
                // reporting them.
                schema = System.Xml.Schema.XmlSchema.Read(stream, null);
            }
            System.Xml.Schema.XmlSchemaSet schemaSet = new System.Xml.Schema.XmlSchemaSet();
            schemaSet.Add(schema);
            // Compile fills GlobalElements, GlobalAttributes and the resolved schema types that
            // SchemaAwareProcessNode reads.
            schemaSet.Compile();

            return schemaSet;
        }

        /// <summary>
        /// Performs the specified action (denoted via the <see cref="ProcessNodeDelegate"/>) on the specified
        /// XPathNavigator ONLY IF the schema set contains the given node AND it's schema type is a string type
        /// </summary>
        /// <param name="schemaSet"></param>
        /// <param name="node"></param>
        /// <param name="processNode"></param>
        private static void SchemaAwareProcessNode(System.Xml.Schema.XmlSchemaSet schemaSet, 
            XPathNavigator node, ProcessNodeDelegate processNode)
        {
            // Lookup uses local name plus namespace URI and searches only global declarations.
            // Every node reaching here must be declared globally in the schema set.
            System.Xml.XmlQualifiedName lookup = new System.Xml.XmlQualifiedName(node.LocalName, node.NamespaceURI);

            System.Xml.Schema.XmlSchemaType schemaType = null;
            if (node.NodeType == XPathNodeType.Attribute)
            {
                System.Xml.Schema.XmlSchemaAttribute att = (System.Xml.Schema.XmlSchemaAttribute)schemaSet.GlobalAttributes[lookup];
                schemaType = att.AttributeSchemaType;
            }
            else
            {
                System.Xml.Schema.XmlSchemaElement el = (System.Xml.Schema.XmlSchemaElement)schemaSet.GlobalElements[lookup];
                schemaType = el.ElementSchemaType;
            }

            // Only an exact xs:string passes. Derived types such as xs:normalizedString or
            // xs:token report their own TypeCode and are skipped, as are numbers, dates and
            // booleans, so their values stay in their schema format.
            if (schemaType.TypeCode != System.Xml.Schema.XmlTypeCode.String)
                return;

            processNode(node);
        }

        /// <summary>
        /// Iterates through all nodes of the root node and performs the specified action
        /// (via the <see cref="ProcessNodeDelegate"/>)
        /// </summary>
        /// <param name="rootNode"></param>
        /// <param name="nodesToIgnore"></param>
        /// <param name="processNode"></param>
        private static void ProcessAllNodes(XPathNavigator rootNode, List<string> nodesToIgnore, ProcessNodeDelegate processNode)
        {
            // Null means no names are ignored.
            if (nodesToIgnore == null)
                nodesToIgnore = new List<string>();

            // A root with no children and no text has nothing beneath it to process.
            if (!rootNode.HasChildren && NodeIsNullOrEmpty(rootNode))
            {
                return;
            }

            // The walk ends at the first node after the root node's descendants, and moves a copy
            XPathNavigator nextNode = rootNode.SelectSingleNode("following::node()");
            rootNode = rootNode.Clone();

            // MoveToFollowing visits elements in document order and stops before nextNode. The
            // following axis places nextNode after every descendant, so only the root's descendant
            // elements are visited. When nextNode is null the walk runs to the end of the
            // document.
            while (rootNode.MoveToFollowing(XPathNodeType.Element, nextNode))
            {
                // Names are compared by local name only, in any namespace. Ignoring an element
                // skips its own text and attributes but not its descendants, which the walk
                // reaches next.
                if (nodesToIgnore.Contains(rootNode.LocalName))
                    continue;

                // Take care of any attributes (xmlns ones are automatically excluded)
                if (rootNode.HasAttributes)
                {
                    rootNode.MoveToFirstAttribute();

                    do
                    {
                        // A continue inside do-while still evaluates MoveToNextAttribute, so
                        // skipping an attribute does not end the loop. xsi attributes such as
                        // xsi:nil are never changed.
                        if (rootNode.Prefix == "xsi" || nodesToIgnore.Contains(rootNode.LocalName))
                            continue;
                        
                        // Attributes reach the delegate without an empty check.
                        processNode(rootNode);

                    } while (rootNode.MoveToNextAttribute());

                    // Returning to the element is required so the checks below test the element,
                    // not its last attribute, and the next MoveToFollowing starts from the
                    // element.
                    rootNode.MoveToParent();
                }

                // An element with element children is skipped because its Value joins all
                // descendant text; its leaf descendants are handled on their own visits.
                if (NodeIsGroup(rootNode) || NodeIsNullOrEmpty(rootNode))
                {
                    continue;
                }

                processNode(rootNode);
            }
        }

        /// <summary>
        /// Determines if the specific XPathNavigator has a null or empty value 
        /// (not to be confused with a simple element has an xsi:nil attribute)
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static bool NodeIsNullOrEmpty(XPathNavigator node)
        {
            // For an element, Value joins the text of all descendants, so a group with any filled
            // leaf is not empty.
            return (node == null || String.IsNullOrEmpty(node.Value));
        }

        /// <summary>
        /// Determines if the specific <see cref="XPathNavigator"/> is a complex element or
        /// a simple element (e.g. will it select child nodes?)
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private static bool NodeIsGroup(XPathNavigator node)
        {
            // Only element children count; text, comments and attributes do not make a node a
            // group.
            return node.SelectChildren(XPathNodeType.Element).Count != 0;
        }

        #endregion
    }
}
