/*
 * Abstracts a named XML data source: its root, a navigator, a read-only flag, and XPath select and
 * evaluate calls.
 */
using System.Xml.XPath;

namespace InfoPathHelpers
{
    public interface IDataSourceContext
    {
        string Name { get; }
        bool IsReadOnly { get; }
        FixedPositionNavigator Root { get; }
        XPathNavigator Navigator { get; }
        XPathNavigator SelectSingleNode(string xPath);
        XPathNodeIterator Select(string xPath);
        object Evaluate(string xPath);
    }
}
