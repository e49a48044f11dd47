using System.IO;
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    /// <summary>
    /// Defines a XmlFileAdapter. 
    /// The Path property is set to an absolute path if the xml file resides on the file system.
    /// The Path property is set to a relative path if the xml file is included in the package.
    /// </summary>
    public class XmlFileAdapterDefinition : DataObjectDefinition
    {
        public string Path { get; set; }

        public bool IsIncludedInTemplate
        {
            get { return !System.IO.Path.IsPathRooted(Path); }
        }
    }
}
