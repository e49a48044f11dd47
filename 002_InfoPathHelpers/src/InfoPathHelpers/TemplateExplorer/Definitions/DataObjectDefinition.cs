/*
 * Holds plain settings read for a data object. AdoAdapterDefinition adds the connection string,
 * the command text and whether querying is allowed.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class DataObjectDefinition
    {
        public string Name { get; set; }
        public string SchemaName { get; set; }
        public bool IsInitialzedOnLoad { get; set; }
    }

    public class AdoAdapterDefinition : DataObjectDefinition
    {
        public string ConnectionString { get; set; }
        public string CommandText { get; set; }
        public bool QueryAllowed { get; set; }
    }
}
