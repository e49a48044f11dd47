/*
 * Action data naming the adapter whose query is to run.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class QueryActionDefinition : Action
    {
        public string AdapterName { get; set; }
    }
}
