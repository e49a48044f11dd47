/*
 * An Action subtype that adds a settable solutionURI string.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class OpenNewDocumentActionDefinition : Action
    {
        public string solutionURI { get; set; }
    }
}
