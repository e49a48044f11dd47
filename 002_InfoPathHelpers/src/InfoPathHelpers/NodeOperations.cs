/*
 * Reads and writes InfoPath form field values through an XPathNavigator, and manages the xsi:nil
 * attribute that marks a nillable field as empty. The attribute helpers edit attributes on the
 * element the navigator is positioned on, and the nil helpers are built from them. SetValue and
 * TryGetValue convert between CLR values and field text: booleans are stored as 1/0, DateTime
 * values in the sortable "s" pattern, and non-nullable enums as their numeric value. The
 * IDataSourceContext overloads first resolve an XPath and then delegate to the navigator versions.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace InfoPathHelpers
{
    public static class NodeOperations
    {
        public static void SetAttribute(XPathNavigator node, string localName, string value)
        {
            // The attribute takes the element's prefix; an unprefixed element gets an attribute in
            // no namespace. For example, on element my:field the attribute becomes my:localName in
            // the element's namespace URI.
            SetAttribute(node, node.Prefix, localName, node.Prefix.Length == 0 ? string.Empty : node.NamespaceURI, value);
        }

        public static void SetAttribute(XPathNavigator node, string prefix, string localName, string namespaceURI, string value)
        {
            // A read-only navigator makes the call a silent no-op rather than an exception.
            if (!node.CanEdit)
            {
                return;
            }

            XmlNamespaceManager ns = new XmlNamespaceManager(node.NameTable);
            ns.AddNamespace(prefix, namespaceURI);

            // The attribute is created only when it is absent, so an existing attribute is
            // overwritten below instead of being duplicated.
            if (node.SelectSingleNode("@" + (string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ":") + localName, ns) == null)
            {
                node.CreateAttribute(prefix, localName, namespaceURI, value);
            }

            // The navigator steps onto the attribute to set its value and then moves back, so the
            // caller's navigator ends on the element again. This assumes the navigator started on
            // an element.
            node.MoveToAttribute(localName, namespaceURI);
            node.SetValue(value);
            node.MoveToParent();
        }

        public static void RemoveAttribute(XPathNavigator node, string localName)
        {
            RemoveAttribute(node, localName, node.Prefix.Length == 0 ? string.Empty : node.NamespaceURI);
        }

        public static void RemoveAttribute(XPathNavigator node, string localName, string namespaceURI)
        {
            // A missing attribute is ignored. DeleteSelf on an attribute leaves the navigator on
            // its parent element.
            if (node.MoveToAttribute(localName, namespaceURI))
            {
                node.DeleteSelf();
            }
        }

        public static void ReplaceAttribute(XPathNavigator node, string oldAttributeName, string newAttributeName)
        {
            ReplaceAttribute(node, oldAttributeName, newAttributeName, true);
        }

        public static void ReplaceAttribute(XPathNavigator node, string oldAttributeName, string newAttributeName, bool keepValue)
        {
            // An identical name returns early; otherwise the attribute would be deleted and
            // re-created.
            if (oldAttributeName == newAttributeName)
                return;

            // The value is read before the removal destroys it. GetAttribute yields an empty
            // string when the old attribute is missing, so the new attribute is then created
            // empty.
            string val = node.GetAttribute(oldAttributeName, node.Prefix.Length == 0 ? string.Empty : node.NamespaceURI);
            RemoveAttribute(node, oldAttributeName);
            SetAttribute(node, newAttributeName, (keepValue) ? val : string.Empty);
        }

        public static void RemoveNilAttribute(XPathNavigator node)
        {
            // Removing nil when it is not present does nothing, so callers may clear it
            // unconditionally.
            RemoveAttribute(node, "nil", "http://www.w3.org/2001/XMLSchema-instance");
        }

        public static void SetNilAttribute(XPathNavigator node)
        {
            NodeOperations.SetAttribute(node, "xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
        }

        public static void SetDateTime(XPathNavigator node, DateTime value)
        {
            // Nil is cleared before content is written, because xsi:nil="true" declares the
            // element empty.
            RemoveNilAttribute(node);
            node.SetValue(value.ToString("s"));
        }

        public static void SetNullableDateTime(XPathNavigator node, DateTime? value)
        {
            if (value.HasValue)
            {
                RemoveNilAttribute(node);
                node.SetValue(value.Value.ToString("s"));
            }
            else
            {
                // The text is cleared before nil is set, so the element is empty when it is marked
                // nil.
                node.SetValue(string.Empty);
                SetNilAttribute(node);
            }
        }

        public static DateTime? GetNullableDateTime(XPathNavigator node)
        {
            DateTime? result = null;         
            DateTime dt;

            // A null node or unparseable text yields null. TryParse here uses the current culture.
            if (node != null && DateTime.TryParse(node.Value, out dt))
                result = dt;

            return result;
        }

        public static bool TryGetValue<T>(XPathNavigator node, out T result)
        {
            if (node == null)
            {
                result = default(T);
                return false;
            }

            if (typeof(T) == typeof(string))
            {
                // Strings are returned as-is and always succeed, including empty text.
                result = (T)node.ValueAs(typeof(T));
                return true;
            }

            if (typeof(T).IsEnum)
            {
                try
                {
                    // Enum.Parse accepts names, comma lists and numeric strings. A number with no
                    // defined member passes Parse, so IsDefined rejects it, while flag
                    // combinations, whose ToString contains a comma, are accepted. A parse
                    // ArgumentException falls through to false.
                    T enumResult = (T)Enum.Parse(typeof(T), node.Value);
                    if (Enum.IsDefined(typeof(T), enumResult) || enumResult.ToString().Contains(","))
                    {
                        result = enumResult;
                        return true;
                    }
                }
                catch (ArgumentException)
                {
                }
                result = default(T);
                return false;
            }
            
            // a nillable field: empty is null, else the underlying type is parsed
            var parseType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // For Nullable<X>, empty text means null and counts as success. A non-nullable type
            // with empty text goes on to TryParse instead.
            if (parseType != typeof(T) && string.IsNullOrEmpty(node.Value))
            {
                result = default(T);
                return true;
            }

            // an xsd:boolean stands in a form as 1, 0, true or false
            if (parseType == typeof(bool))
            {
                string text = node.Value.Trim();
                // "1" or "true" gives true. "0" or "false" gives false and returns true. Any other
                // text gives false and returns false.
                bool isTrue = text == "1" || text == "true";
                result = (T)(object)isTrue;
                return isTrue || text == "0" || text == "false";
            }

            var tryParseMethod = parseType.GetMethod("TryParse", new Type[] { typeof(string), parseType.MakeByRefType() });
            if (tryParseMethod == null)
            {
                throw new System.InvalidOperationException("The supplied type cannot be parsed");
            }

            T parsed = default(T);
            var args = new object[] { node.Value, parsed };
            // Invoke copies the out argument back into args[1].
            bool success = (bool)tryParseMethod.Invoke(null, args);
            if (success)
            {
                parsed = (T)args[1];
            }
            result = parsed;
            return success;
        }

        public static bool TryGetValue<T>(IDataSourceContext context, string xPath, out T result)
        {
            return TryGetValue(context.SelectSingleNode(xPath), out result);
        }

        public static T GetValue<T>(IDataSourceContext context, string xPath)
        {
            T result;
            // Success is ignored, so a missing node or unparseable text yields default(T).
            TryGetValue(context.SelectSingleNode(xPath), out result);
            return result;
        }

        public static XPathNavigator GetNavigator(IDataSourceContext context, string xPath)
        {
            return context.SelectSingleNode(xPath);
        }

        public static void SetValue<T>(IDataSourceContext context, string xPath, T value, bool isNillable)
        {
            SetValue(context.SelectSingleNode(xPath), value, isNillable);
        }

        public static void SetValue<T>(XPathNavigator node, T value, bool isNillable)
        {
            object box = value;
            var t = typeof(T);
            // Null and values whose text is empty clear the field; nil is added only when the
            // field is nillable.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                node.SetValue(string.Empty);
                if (isNillable)
                {
                    SetNilAttribute(node);
                }
                return;
            }

            RemoveNilAttribute(node);

            // For bool?, a non-null value is boxed as a plain bool, so the cast works. It is
            // written as 1/0, matching what TryGetValue reads.
            if (t == typeof(bool) || t == typeof(bool?))
            {
                node.SetValue((bool)box ? "1" : "0");
                return;
            }

            if (t == typeof(DateTime) || t == typeof(DateTime?))
            {
                node.SetValue(((DateTime)box).ToString("s", System.Globalization.CultureInfo.CurrentCulture));
                return;
            }

            if (t.IsEnum)
            {
                // "D" writes the numeric value, which Enum.Parse accepts on read. A nullable enum
                // is not IsEnum, so it takes the ToString path and writes the member name.
                node.SetValue(((Enum)box).ToString("D"));
            }
            else
            {
                node.SetValue(box.ToString());
            }

        }
    }
}
