/*
 * Gives XPath access to one InfoPath data source, built either from a DataSource or by looking one
 * up by name in a form's DataSources. The name and read-only state are copied once at
 * construction. Queries run from a single FixedPositionNavigator root with no namespace resolver,
 * and ReQuery re-executes the source's query connection.
 */
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
namespace InfoPathHelpers
{
	public class DataSourceContext : IDataSourceContext
	{
		private DataSource _DataSource;
		private FixedPositionNavigator _Root;
		private string _Name;
		private bool _IsReadOnly;

        public DataSourceContext(DataSource dataSource)
        {
            _DataSource = dataSource;
            _Root = new FixedPositionNavigator(dataSource.CreateNavigator());
            _Name = dataSource.Name;
            // Copied once here, so IsReadOnly does not follow later changes to the source's
            // ReadOnly flag.
            _IsReadOnly = dataSource.ReadOnly;
        }

        public DataSourceContext(XmlFormHostItem form, string dataSourceName) :
            this(form.DataSources[dataSourceName]) { }

		public string Name
		{
			get { return _Name; }
		}

		public bool IsReadOnly
		{
			get { return _IsReadOnly; }
		}

		public FixedPositionNavigator Root
		{
			get { return _Root; }
		}

		public XPathNavigator Navigator
		{
			get { return _Root.Clone(); }
		}

		public XPathNavigator SelectSingleNode(string xPath)
		{
			return _Root.SelectSingleNode(xPath);
		}

		public XPathNodeIterator Select(string xPath)
		{
			return _Root.Select(xPath);
		}

		public void ReQuery()
		{
			_DataSource.QueryConnection.Execute();
		}

		public object Evaluate(string xPath)
		{
			return _Root.Evaluate(xPath);
		}
	}
}
