/*
 * Checks the Validation rules against a sample form. Each test sets the Name field, passes a
 * validating event for it to a rule, then reads the errors the rule left in the form's Errors
 * collection. Change is the single entry point each test uses, and its operation argument decides
 * which kind of edit the rule is told it is checking. Error indexes in the assertions follow the
 * order of failing calls, since passing calls add nothing.
 */
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class ValidationTests
    {
        private readonly XmlFormHostItem _Form = Forms.OpenSample();

        /// <summary>
        /// ValueChange is the default so most calls mimic a user edit; tests pass other operations
        /// to see which ones are skipped.
        /// </summary>
        private XmlValidatingEventArgs Change(string value, XmlOperation operation = XmlOperation.ValueChange)
        {
            XPathNavigator site = _Form.CreateNavigator().SelectSingleNode("/my:myFields/my:Name", _Form.NamespaceManager);
            site.SetValue(value);
            return new XmlValidatingEventArgs(_Form, site, operation);
        }

        [Fact]
        public void FailureReportsTheErrorOnTheSite()
        {
            // Longer than three characters fails, and the error is attached to the Name node with
            // a detail line stating the limit.
            Assert.False(Validation.MaxLength(Change("Annabel"), 3));

            FormError error = Assert.Single(_Form.Errors);
            Assert.Equal("Name", error.Site.LocalName);
            Assert.Equal("Too many characters entered", error.Message);
            Assert.Equal("This field allows only 3 characters", error.MessageDetails);
        }

        [Fact]
        public void NoneAndDeleteAreNotValidated()
        {
            // None and Delete operations return true without checking the value or adding errors.
            Assert.True(Validation.MaxLength(Change("Annabel", XmlOperation.None), 3));
            Assert.True(Validation.IsEmail(Change("x", XmlOperation.Delete)));
            Assert.Empty(_Form.Errors);
        }

        [Fact]
        public void DialogOnlyWhenAskedAndNotOnInsert()
        {
            // The third argument asks for a dialog titled Invalid Entry as well as the error; for
            // an Insert no dialog is expected within the three second wait, yet the error is still
            // recorded.
            var watcher = Forms.Answer("Invalid Entry");
            Assert.False(Validation.MaxLength(Change("Annabel"), 3, true));
            Assert.True(Forms.Answered(watcher));

            watcher = Forms.Answer("Invalid Entry", seconds: 3);
            Assert.False(Validation.MaxLength(Change("Annabel", XmlOperation.Insert), 3, true));
            Assert.False(Forms.Answered(watcher));
            Assert.Equal(2, _Form.Errors.Count);
        }

        [Fact]
        public void MinLengthAndBlanks()
        {
            // The two extra arguments let a blank value pass; with the defaults a blank reports
            // Cannot be blank instead of the length message.
            Assert.True(Validation.MinLength(Change(""), 2, true, false));
            Assert.True(Validation.MinLength(Change("Ann"), 2));
            Assert.False(Validation.MinLength(Change("A"), 2));
            Assert.False(Validation.MinLength(Change(""), 2));
            Assert.Equal(new[] { "Too few characters entered", "Cannot be blank." }, new[] { _Form.Errors[0].Message, _Form.Errors[1].Message });
        }

        [Fact]
        public void IsEmailAndBlanks()
        {
            Assert.True(Validation.IsEmail(Change("ann@example.com")));
            // A long top-level domain is accepted, while an address embedded in other text is
            // rejected below, so the whole value must be the address.
            Assert.True(Validation.IsEmail(Change("ann@example.museum")));
            Assert.True(Validation.IsEmail(Change(""), true, false));
            Assert.False(Validation.IsEmail(Change("ann@")));
            Assert.False(Validation.IsEmail(Change("")));
            Assert.Equal(new[] { "Invalid email address entered.", "Cannot be blank." }, new[] { _Form.Errors[0].Message, _Form.Errors[1].Message });
            Assert.False(Validation.IsEmail(Change("see joanna@example.com or ask")));
        }

        [Fact]
        public void IsOfTypeEachType()
        {
            Assert.True(Validation.IsOfType(Change("12"), Validation.ValidatedTypes.Integer));
            Assert.False(Validation.IsOfType(Change("1.5"), Validation.ValidatedTypes.Integer));
            Assert.True(Validation.IsOfType(Change("1.5"), Validation.ValidatedTypes.Double));
            Assert.True(Validation.IsOfType(Change("true"), Validation.ValidatedTypes.Boolean));
            Assert.False(Validation.IsOfType(Change("yes"), Validation.ValidatedTypes.Boolean));
            Assert.True(Validation.IsOfType(Change("2026-12-10"), Validation.ValidatedTypes.DateTime));
            Assert.True(Validation.IsOfType(Change(""), Validation.ValidatedTypes.DateTime, true, false));
            Assert.False(Validation.IsOfType(Change(""), Validation.ValidatedTypes.DateTime));
            // Errors come from the 1.5 integer, yes boolean and blank date checks in that order,
            // so index 2 is the blank one, and the type message names the expected type.
            Assert.Equal("The value must be a valid Integer", _Form.Errors[0].Message);
            Assert.Equal("Cannot be blank.", _Form.Errors[2].Message);
        }
    }
}
