/*
 * Action data naming the adapter to submit through.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
	public class SubmitActionDefinition : Action
	{
		public string AdapterName { get; set; }
	}
}
