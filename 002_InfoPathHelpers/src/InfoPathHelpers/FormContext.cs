/*
 * Wraps an InfoPath form host item as a data source context, passing its template, task pane, data
 * sources, connections, views and namespace manager straight through from the form. XPath calls
 * run against one root navigator built in the constructor, and namespace prefixes in queries are
 * resolved with the form's namespace manager.
 */
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
namespace InfoPathHelpers
{
    public sealed class FormContext : IDataSourceContext
    {
        private XmlFormHostItem _Form;
        private FixedPositionNavigator _Root;
        private string _Name;
       
        public FormContext(XmlFormHostItem form)
        {
            _Form = form;
            // The root navigator is created once here, and every later query starts from it.
            _Root = new FixedPositionNavigator(form.CreateNavigator());
            _Name = form.MainDataSource.Name;
        }

        public FormTemplate Template
        {
            get { return _Form.Template; }
        }

        internal string Namespace
        {
            get { return _Form.GetType().Namespace; }
        }

        public HtmlTaskPane CustomTaskPane
        {
            // If the first task pane is not an HtmlTaskPane, this cast throws.
            get { return (HtmlTaskPane)_Form.TaskPanes[0]; }
        }

        public DataSourceCollection DataSources
        {
            get { return _Form.DataSources; }
        }

        public DataConnectionCollection DataConnections
        {
            get { return _Form.DataConnections; }
        }

        public ViewInfoCollection Views
        {
            get { return _Form.ViewInfos; }
        }

		public IXmlNamespaceResolver NamespaceManager
        {
            get { return _Form.NamespaceManager; }
        }

		public string Name
        {
			get { return _Name; }
        }

		public bool IsReadOnly
        {
            get { return false; }
        }

		public FixedPositionNavigator Root
        {
			get { return _Root; }
        }

		public XPathNavigator Navigator
        {
			// Returns a clone, so callers can move it without shifting the shared root.
			get { return _Root.Clone(); }
        }

		public XPathNavigator SelectSingleNode(string xPath)
        {
			return _Root.SelectSingleNode(xPath, NamespaceManager);
        }

		public XPathNodeIterator Select(string xPath)
        {
			return _Root.Select(xPath, NamespaceManager);
        }

		public object Evaluate(string xPath)
        {
			// This resolves prefixes with the same manager the NamespaceManager property returns.
			return _Root.Evaluate(xPath, _Form.NamespaceManager);
        } 
	}
}
