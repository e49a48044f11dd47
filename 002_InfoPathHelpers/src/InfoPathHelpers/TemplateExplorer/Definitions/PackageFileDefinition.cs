/*
 * Describes a package file by name, with a list of named and typed property values.
 */
using System.Collections.Generic;
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class PackageFileDefinition
    {
        public PackageFileDefinition()
        {
            // Created here because the setter is private, so callers add to this list rather than
            // replace it.
            Properties = new List<PackageFilePropertyDefinition>();
        }

        public string Name { get; set; }
        public List<PackageFilePropertyDefinition> Properties { get; private set; }
    }

    public class PackageFilePropertyDefinition
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
