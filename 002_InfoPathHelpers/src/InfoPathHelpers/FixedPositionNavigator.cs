/*
 * Wraps an XPathNavigator and exposes only its read-only properties plus Select, SelectSingleNode
 * and Evaluate. Code holding this wrapper can query from the wrapped node but cannot move it.
 * Every member forwards to the one stored navigator, and Clone is the way to get a navigator that
 * can move on its own.
 */
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace InfoPathHelpers
{
	public class FixedPositionNavigator
	{
		/// <summary>
		/// Every member reads from this navigator's position. The class never calls a Move method
		/// on it, but whoever passed it in still holds the same reference.
		/// </summary>
		private XPathNavigator _Navigator;
		public FixedPositionNavigator(XPathNavigator root)
		{
			this._Navigator = root;
		}
		public string BaseURI { get { return _Navigator.BaseURI; } }
		public bool HasAttributes { get { return _Navigator.HasAttributes; } }
		public bool HasChildren { get { return _Navigator.HasChildren; } }
		public string InnerXml { get { return _Navigator.InnerXml; } }
		public bool IsEmptyElement { get { return _Navigator.IsEmptyElement; } }
		public bool IsNode { get { return _Navigator.IsNode; } }
		public string LocalName { get { return _Navigator.LocalName; } }
		public string Name { get { return _Navigator.Name; } }
		public string NamespaceURI { get { return _Navigator.NamespaceURI; } }
		public string OuterXml { get { return _Navigator.OuterXml; } }
		public string Prefix { get { return _Navigator.Prefix; } }
		public string Value { get { return _Navigator.Value; } }

		/// <summary>
		/// XPathNavigator.SelectSingleNode returns a new navigator for the match and leaves the
		/// wrapped one where it was.
		/// </summary>
		public XPathNavigator SelectSingleNode(string xPath)
		{ return this._Navigator.SelectSingleNode(xPath); }

		public XPathNavigator SelectSingleNode(string xPath, IXmlNamespaceResolver resolver)
		{ return this._Navigator.SelectSingleNode(xPath, resolver); }

		public XPathNodeIterator Select(string xPath)
		{ return this._Navigator.Select(xPath); }

		public XPathNodeIterator Select(string xPath, IXmlNamespaceResolver resolver)
		{ return this._Navigator.Select(xPath, resolver); }

		public object Evaluate(string xPath)
		{ return this._Navigator.Evaluate(xPath); }

		public object Evaluate(string xPath, IXmlNamespaceResolver namespaceManager)
		{ return this._Navigator.Evaluate(xPath, namespaceManager); }

		/// <summary>
		/// Clones the underlying Navigator, this method is included so that you
		/// may easily retrieve a navigator form this class.
		/// </summary>
		/// <returns>
		/// A clone of the context node.
		///</returns>
		public XPathNavigator Clone()
		{ return _Navigator.Clone(); }
	}
}
