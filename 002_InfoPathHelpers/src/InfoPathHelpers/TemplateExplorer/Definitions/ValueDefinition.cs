/*
 * A value string whose ValueType says whether it is text or a field.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class ValueDefinition
    {
        public string Value { get; set; }
        public ValueTypes ValueType { get; set; }
    }
}
