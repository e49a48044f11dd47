/*
 * Internal class that holds no state and has only an empty parameterless constructor.
 */
using InfoPathHelpers.TemplateExplorer;

namespace InfoPathHelpers.CodeGeneration
{
    class DataSourceGenerator
    {
        public DataSourceGenerator()
        {
        }
    }
}
