/*
 * Checks that a FormContext resolves the form's my: prefix in Select, SelectSingleNode and
 * Evaluate. It also checks that Root sits above the document element, since selecting its first
 * child gives myFields.
 */
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class FormContextTests
    {
        [Fact]
        public void SelectsAndEvaluatesWithTheFormsPrefixes()
        {
            var context = new FormContext(Forms.OpenSample());
            // A second form's context, with another my: namespace, leaves this one reading its own form
            new FormContext(FormHost.New(Forms.Cryptography, "Senders").Start(null));
            context.SelectSingleNode("/my:myFields/my:Name").SetValue("Ann");

            Assert.Equal("Ann", context.SelectSingleNode("/my:myFields/my:Name").Value);
            Assert.Equal(1, context.Select("//my:Order").Count);
            // Evaluate returns the XPath number as a double, so sum over the attachment values
            // compares with 4.5.
            Assert.Equal(4.5, context.Evaluate("sum(//my:Attachments/*)"));
            Assert.Equal("myFields", context.Root.SelectSingleNode("*").LocalName);
        }
    }
}
