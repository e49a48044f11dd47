/*
 * Action data naming the view to switch to.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class SwitchViewActionDefinition : Action
    {
        public string ViewName { get; set; }
    }
}
