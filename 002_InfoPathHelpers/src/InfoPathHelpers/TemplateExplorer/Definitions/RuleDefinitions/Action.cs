/*
 * Empty base type that lets a rule hold its different action kinds in one list.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public abstract class Action { }
}
