/*
 * A validation rule pairs an error condition with an error message. The condition is made of a
 * match, an expression context and an expression. The message has a Type from ErrorMessageTypes
 * plus short and display texts.
 */
using System;

namespace InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions
{
    public class ValidationRule
    {
        public ErrorCondition ErrorCondition { get; set; }
        public ErrorMessage ErrorMessage { get; set; }
    }

    public class ErrorCondition
    {
        public string Match { get; set; }
        public string ExpressionContext { get; set; }
        public string Expression { get; set; }
    }

    public class ErrorMessage
    {
        public ErrorMessageTypes Type { get; set; }
        public string ShortMessage { get; set; }
        public string DisplayMessage { get; set; }
    }
}
