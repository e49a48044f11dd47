/*
 * Wraps an InfoPath DataSource for XPath queries. The constructor records the source's name and an
 * optional namespace resolver, and builds one FixedPositionNavigator over the source's navigator.
 * Select and SelectSingleNode query from that shared root with the stored resolver. Navigator
 * returns Root.Clone() rather than the root itself.
 */
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;

namespace InfoPathHelpers
{
    public abstract class ContextBase
    {
        private FixedPositionNavigator _Root;

        /// <summary>
        /// Passes a null resolver on, so this form of the context queries without any namespace
        /// prefix mappings.
        /// </summary>
        public ContextBase(DataSource dataSource) : this(dataSource, null) { }

        public ContextBase(DataSource dataSource, IXmlNamespaceResolver namespaceManager) {
            Name = dataSource.Name;
            NamespaceManager = namespaceManager;
            _Root = new FixedPositionNavigator(dataSource.CreateNavigator()); 
        }
	    public string Name { get; private set; }

		public FixedPositionNavigator Root
	    {
			get { return _Root; }
		}

		public XPathNavigator Navigator
	    {
			get { return _Root.Clone(); }
		}

		public IXmlNamespaceResolver NamespaceManager { get; private set; }

		public XPathNavigator SelectSingleNode(string xPath)
	    {
			return _Root.SelectSingleNode(xPath, NamespaceManager);
		}

		public XPathNodeIterator Select(string xPath)
	    {
			return _Root.Select(xPath, NamespaceManager);
		}
	}
}
