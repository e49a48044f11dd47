/*
 * Builds an XmlNamespaceManager that holds every namespace in scope on a document's root element,
 * so prefixes in later XPath queries resolve. Declarations made only on deeper elements are not
 * registered.
 */
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;

namespace InfoPathHelpers.TemplateExplorer
{
	public static class NamespaceResolution
	{
		public static XmlNamespaceManager GetNamespaceManager(XmlDocument document)
		{
			return CreateNamespaceManager(document.CreateNavigator());
		}

		public static XmlNamespaceManager GetNamespaceManager(XPathDocument document)
		{
			return CreateNamespaceManager(document.CreateNavigator());
		}

		public static XmlNamespaceManager GetNamespaceManager(XPathNavigator node)
		{
			// A clone is moved to the root, because CreateNamespaceManager moves the navigator it
			// is given.
			XPathNavigator root = node.Clone();
			root.MoveToRoot();
			return CreateNamespaceManager(root);
		}

		private static XmlNamespaceManager CreateNamespaceManager(XPathNavigator node)
		{
			XmlNamespaceManager manager = new XmlNamespaceManager(node.NameTable);
			node.MoveToFollowing(XPathNodeType.Element);

			IDictionary<string,string> namespaces = node.GetNamespacesInScope(XmlNamespaceScope.All);
			foreach(var ns in namespaces)
			{
				manager.AddNamespace(ns.Key, ns.Value);
			}
	
			return manager;
		}
	}
}
