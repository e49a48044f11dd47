using System;
using System.Linq;
using System.Xml.XPath;

namespace InfoPathHelpers.InfoPath
{
    /// <summary>
    /// Contains utility methods for performing operations on <see cref="XPathNavigator"/> instances
    /// </summary>
    public static class NodeOperations
    {
        #region Instance methods

        /// <summary>
        /// Sets or creates the attribute on the given node with the given value. Removes any xsi:nil
        /// attributes. Uses the prefix from the node.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="localName"></param>
        /// <param name="value"></param>
        /// <seealso cref="SetAttribute(XPathNavigator,string,string,string,string)"/>
        public static void SetAttribute(XPathNavigator node, string localName, string value)
        {
            // An element without a prefix gets an unqualified attribute with an empty namespace,
            // because XML default namespaces never apply to attributes. A prefixed element gets
            // its own prefix and namespace on the attribute.
            SetAttribute(node, node.Prefix, localName, node.Prefix.Length == 0 ? String.Empty : node.NamespaceURI, value);
        }

        /// <summary>
        /// Sets or creates the attribute on the given node with the given value. Respects the values
        /// provided for prefix and namespaceURI.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="prefix"></param>
        /// <param name="localName"></param>
        /// <param name="namespaceURI"></param>
        /// <param name="value"></param>
        public static void SetAttribute(XPathNavigator node, string prefix, string localName, string namespaceURI, string value)
        {
            // A read-only navigator is left untouched and no exception is raised, so callers
            // cannot tell that nothing was written.
            if (!node.CanEdit)
                return;

            // The prefix is registered here so that the prefixed attribute test below can be
            // resolved.
            System.Xml.XmlNamespaceManager xnm = new System.Xml.XmlNamespaceManager(node.NameTable);
            xnm.AddNamespace(prefix, namespaceURI);

            // The attribute is created only when it is absent. An existing attribute is updated in
            // place by the steps below.
            if (node.SelectSingleNode("@" + (String.IsNullOrEmpty(prefix) ? String.Empty : prefix + ":") + localName, xnm) == null)
                node.CreateAttribute(prefix, localName, namespaceURI, value);

            // The navigator steps onto the attribute to write it and then returns to the parent,
            // so the caller's navigator ends on the same element it started on.
            node.MoveToAttribute(localName, namespaceURI);
            node.SetValue(value);
            node.MoveToParent();
        }

        /// <summary>
        /// Removes the attribute with the given localName if exists
        /// </summary>
        /// <param name="node"></param>
        /// <param name="localName"></param>
        public static void RemoveAttribute(XPathNavigator node, string localName)
        {
            // This uses the same prefix rule as SetAttribute: an unprefixed element looks for an
            // attribute in the empty namespace.
            RemoveAttribute(node, localName, node.Prefix.Length == 0 ? String.Empty : node.NamespaceURI);
        }

        /// <summary>
        /// Removes the attribute with the given localName and namespaceURI
        /// </summary>
        /// <param name="node"></param>
        /// <param name="localName"></param>
        /// <param name="namespaceURI"></param>
        public static void RemoveAttribute(XPathNavigator node, string localName, string namespaceURI)
        {
            // A missing attribute leaves the navigator where it was. DeleteSelf on an attribute
            // leaves the navigator on the owning element, so either way the caller keeps its
            // position.
            if (node.MoveToAttribute(localName, namespaceURI))
                node.DeleteSelf();
        }

        /// <summary>
        /// Moves an attribute on the given node from its the current value of the given oldAttributeName to
        /// the given newAttributeName, specifying whether or not to keep the value. Keeps the value by default.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="oldAttributeName"></param>
        /// <param name="newAttributeName"></param>
        public static void ReplaceAttribute(XPathNavigator node, string oldAttributeName, string newAttributeName)
        {
            ReplaceAttribute(node, oldAttributeName, newAttributeName, true);
        }

        /// <summary>
        /// Moves an attribute on the given node from its the current value of the given oldAttributeName to
        /// the given newAttributeName, specifying whether or not to keep the value.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="oldAttributeName"></param>
        /// <param name="newAttributeName"></param>
        /// <param name="keepValue"></param>
        public static void ReplaceAttribute(XPathNavigator node, string oldAttributeName, string newAttributeName, bool keepValue)
        {
            // When both names are the same the attribute is left alone, even when keepValue is
            // false.
            if (oldAttributeName == newAttributeName)
                return;

            // The value is read before the removal. A missing attribute reads as an empty string,
            // so the new attribute is still created, with an empty value.
            string oldValue = node.GetAttribute(oldAttributeName, node.Prefix.Length == 0 ? String.Empty : node.NamespaceURI);

            RemoveAttribute(node, oldAttributeName);
            // The new attribute is always written, whether or not the old one existed.
            SetAttribute(node, newAttributeName, (keepValue ? oldValue : String.Empty));
        }

        /// <summary>
        /// Removes the xsi:nil attribute on the given node, if it exists
        /// </summary>
        /// <param name="node"></param>
        public static void RemoveNilAttribute(XPathNavigator node)
        {
            // The match is on namespace URI and local name, so an xsi:nil written under any prefix
            // is removed.
            RemoveAttribute(node, "nil", "http://www.w3.org/2001/XMLSchema-instance");
        }

        /// <summary>
        /// Adds the xsi:nil="true" attribute on the given node
        /// </summary>
        /// <param name="node"></param>
        public static void AddNilAttribute(XPathNavigator node)
        {
            SetAttribute(node, "xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
        }

        /// <summary>
        /// Sets the value of the node to the string value of the given
        /// <see cref="DateTime"/> in "s" format and removes the xsi:nil attribute
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        public static void SetDateTime(XPathNavigator node, DateTime value)
        {
            // xsi:nil is removed first, because schema validation rejects an element that is
            // marked nil and also has content. The "s" format gives yyyy-MM-ddTHH:mm:ss, with no
            // offset and no fractional seconds.
            RemoveNilAttribute(node);
            node.SetValue(value.ToString("s"));
        }

        /// <summary>
        /// If the given value has a value, sets the value of the node to the string value of the given
        /// <see cref="DateTime"/> in "s" format and removes the xsi:nil attribute. If the given value
        /// doesn't have a value, clears the contents of the node and adds the xsi:nil attribute.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="value"></param>
        public static void SetNullableDateTime(XPathNavigator node, DateTime? value)
        {
            if (value.HasValue)
            {
                RemoveNilAttribute(node);
                node.SetValue(value.Value.ToString("s"));
            } 
            else 
            {
                // The content is cleared before xsi:nil="true" is added, because a nil element
                // must be empty.
                node.SetValue(String.Empty);
                AddNilAttribute(node); 
            }
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// A null node, an empty value or an unparsable value all give null. Parsing uses the
        /// current culture.
        /// </summary>
        public static DateTime? GetNullableDateTime(XPathNavigator node)
        {
            DateTime? result = null;

            DateTime temp;
            if ((node != null) && DateTime.TryParse(node.Value, out temp))
                result = temp;

            return result;
        }

        /// <summary>
        /// Attempts to get a value of the requested type from the given node.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node"></param>
        /// <param name="result"></param>
        /// <returns>Returns true if the value was successfully found, false otherwise
        /// </returns>
        /// <remarks>
        /// Attempts to parse the value of the node using the given generic type's TryParse method if
        /// it exists. If parsing cannot be performed by the generic type, performs the conversion
        /// using the node's ValueAs method</remarks>
        /// <exception cref="InvalidOperationException">The generic type doesn't support TryParse or ValueAs
        /// </exception>
        public static bool TryGetValue<T>(XPathNavigator node, out T result)
        {
            // A null node is a failed lookup rather than an error.
            if (node == null)
            {
                result = default(T);
                return false;
            }

            // A string doesn't have a TryParse, but calling ValueAs handles this case
            if (typeof(T) == typeof(string))
            {
                // A string conversion always succeeds, even when the node is empty.
                result = (T)node.ValueAs(typeof(T));
                return true;
            }

            if (typeof(T).IsEnum)
            {
                try
                {
                    // Enum.Parse accepts member names and also any numeric string. A number
                    // outside the declared members still parses, which is why the IsDefined test
                    // follows.
                    T parsed = (T)Enum.Parse(typeof(T), node.Value);

                    if (Enum.IsDefined(typeof(T), parsed) 
                        || parsed.ToString().Contains(",")) // bit flags won't be 'defined' in the traditional sense
                    {
                        // A flags combination formats as "A, B" and is never IsDefined, so a comma
                        // in its text is taken as a valid combination.
                        result = parsed;
                        return true;
                    }
                }
                catch (ArgumentException) { }

                // An unknown name or an empty value ends here with default(T).
                result = default(T);
                return false;
            }

            // Attempt to get TryParse method
            System.Reflection.MethodInfo theMethod = typeof(T).GetMethod("TryParse",
                new[] { typeof(string), typeof(T).MakeByRefType() });

            // Types without a public static TryParse(string, out T) throw here. This includes
            // nullable types, which have no TryParse of their own.
            if (theMethod == null)
                throw new InvalidOperationException("The supplied type cannot be parsed");

            T theResult = default(T);

            // Invoke writes the out argument back into slot 1 of this array, which is where the
            // parsed value is read from.
            object[] parameters = { node.Value, theResult };

            // call TryParse
            bool successful = (bool)theMethod.Invoke(null, parameters);

            // set our result variable to our parsed value
            if (successful) theResult = (T)parameters[1];

            // When parsing fails, result is default(T) and not a partial value.
            result = theResult;
            return successful;
        }
        #endregion
    }
}
