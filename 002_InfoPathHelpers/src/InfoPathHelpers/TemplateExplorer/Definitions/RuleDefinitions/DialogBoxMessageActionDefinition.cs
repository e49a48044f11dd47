/*
 * Two dialog-box actions: one carries a fixed message text, the other an expression.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class DialogBoxMessageActionDefinition : Action
    {
        public string Message { get; set; }
    }

    public class DialogBoxExpressionActionDefinition : Action
    {
        public string Expression { get; set; }
    }
}
