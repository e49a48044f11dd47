/*
 * Action data pairing a target field with the expression to assign to it.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class AssignmentActionDefinition : Action
    {
        public string TargetField { get; set; }
        public string Expression { get; set; }
    }
}
