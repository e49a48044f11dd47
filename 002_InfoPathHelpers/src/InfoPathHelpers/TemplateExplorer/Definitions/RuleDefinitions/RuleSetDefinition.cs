/*
 * A named set of rules. The Rules list is created in the constructor and cannot be replaced from
 * outside the class.
 */
using System.Collections.Generic;
namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class RuleSetDefinition
    {
        public RuleSetDefinition() {
            Rules = new List<RuleDefinition>();
        }

        public string Name { get; set; }
        public List<RuleDefinition> Rules { get; private set; }
    }
}
