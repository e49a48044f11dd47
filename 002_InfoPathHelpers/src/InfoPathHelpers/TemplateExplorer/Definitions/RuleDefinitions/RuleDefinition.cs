/*
 * One rule: its caption, condition and enabled flag, whether the remaining rules still run, and
 * its list of actions.
 */
using System.Collections.Generic;

namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class RuleDefinition
    {
        public RuleDefinition()
        {
            // Made here since the setter is private.
            Actions = new List<Action>();
        }

        public string Caption { get; set; }
        public string Condition { get; set; }
        public bool IsEnabled { get; set; }
        public bool AreRemainingRulesRun { get; set; }
        public List<Action> Actions { get; private set; }
    }
}
