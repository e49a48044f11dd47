/*
 * Reads the sample template's manifest through ManifestExplorer and checks the typed definitions
 * it returns. These cover email, XML file and ADO adapters, the submit settings, rule sets with
 * their actions, views, package files and roles. Variants come from text edits on a copy of the
 * manifest, so a test can drop or change one element and see how the explorer reports it. The last
 * test covers NamespaceResolution on an XmlDocument, an XPathDocument and a navigator below the
 * root.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using InfoPathHelpers.TemplateExplorer;
using InfoPathHelpers.TemplateExplorer.Definitions;
using InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class ManifestExplorerTests
    {
        /// <summary>
        /// Built over the unchanged sample; xUnit creates a new instance, and so a new explorer,
        /// for each test.
        /// </summary>
        private readonly ManifestExplorer _Manifest = new ManifestExplorer(new FormContext(Forms.OpenSample()));

        [Fact]
        public void ReadsTheEmailAdapters()
        {
            EmailAdapterDefinition email = _Manifest.GetEmailAdapter("Email Submit");

            Assert.Single(_Manifest.GetEmailAdapters());
            // An unknown adapter name gives null rather than an exception.
            Assert.Null(_Manifest.GetEmailAdapter("Other"));
            Assert.True(email.SubmitAllowed);
            Assert.Equal("my:Name", email.To.Value);
            // To names a field and is typed Field, while CC and BCC hold literal text typed Text.
            Assert.Equal(ValueTypes.Field, email.To.ValueType);
            Assert.Equal(ValueTypes.Text, email.CC.ValueType);
            Assert.Equal("audit@example.com", email.BCC.Value);
            Assert.Equal(ValueTypes.Text, email.BCC.ValueType);
            Assert.Equal("Sample", email.Subject.Value);
            Assert.Equal("Attached.", email.Intro);
            Assert.Equal("Sample.xml", email.AttachmentFileName.Value);

            // Removing the intro element makes Intro null, not empty, and the submit definition
            // still links to the same adapter.
            var noIntro = new ManifestExplorer(new FormContext(Forms.OpenSample(x => x.Replace("<xsf:intro value=\"Attached.\"></xsf:intro>", ""))));
            Assert.Null(Assert.Single(noIntro.GetEmailAdapters()).Intro);
            Assert.Equal("Email Submit", noIntro.GetSubmitDefinition().EmailAdapter.Name);
        }

        [Fact]
        public void ReadsTheDataAdapters()
        {
            List<XmlFileAdapterDefinition> files = _Manifest.GetXmlFileAdapters();
            AdoAdapterDefinition ado = Assert.Single(_Manifest.GetAdoAdapters());

            // File adapters come back in manifest order. Help is packaged with the template and
            // loads on open, while Codes is not packaged and carries a file path instead.
            Assert.Equal(new[] { "Help", "Codes" }, files.ConvertAll(x => x.Name));
            Assert.True(files[0].IsIncludedInTemplate);
            Assert.True(files[0].IsInitialzedOnLoad);
            Assert.Equal("Help.xsd", files[0].SchemaName);
            Assert.False(files[1].IsIncludedInTemplate);
            Assert.Equal("/tmp/InfoPathHelpers.Tests/Codes.xml", files[1].Path);
            // The single ADO adapter keeps its command text exactly as written in the manifest.
            Assert.Equal("Orders", ado.Name);
            Assert.Equal("select * from Orders", ado.CommandText);
            Assert.True(ado.QueryAllowed);
        }

        [Fact]
        public void ReadsTheSubmit()
        {
            SubmitDefinition submit = _Manifest.GetSubmitDefinition();

            Assert.True(submit.SubmitAllowed);
            Assert.Equal("Send", submit.Caption);
            Assert.True(submit.IsMenuItemDisabled);
            Assert.True(submit.ShowStatusDialog);
            // The openNew value of the submit's after-submit attribute maps to OpenNewForm.
            Assert.Equal(AfterSubmitActions.OpenNewForm, submit.AfterSubmitAction);
            Assert.Equal("Sent.", submit.SuccessMessage);
            Assert.Equal("Not sent.", submit.ErrorMessage);
            Assert.Equal("Email Submit", submit.EmailAdapter.Name);
            Assert.Equal("ruleSet_1", submit.RuleSetAction.Name);
            Assert.True(submit.CustomCode);
        }

        [Fact]
        public void AfterSubmitActionsAndNoSubmit()
        {
            // The other template's submit closes the form. Changing openNew to keepOpen, or
            // dropping the attribute, both give DoNothing. Removing the whole submit element still
            // returns a definition, with SubmitAllowed false rather than null.
            var closing = new ManifestExplorer(new FormContext(FormHost.New(Forms.Cryptography, "Senders").Start(null)));
            var keepOpen = new ManifestExplorer(new FormContext(Forms.OpenSample(x => x.Replace("onAfterSubmit=\"openNew\"", "onAfterSubmit=\"keepOpen\""))));
            var absent = new ManifestExplorer(new FormContext(Forms.OpenSample(x => x.Replace("onAfterSubmit=\"openNew\"", ""))));
            var none = new ManifestExplorer(new FormContext(Forms.OpenSample(x => Regex.Replace(x, "<xsf:submit .*</xsf:submit>", "", RegexOptions.Singleline))));

            Assert.Equal(AfterSubmitActions.CloseTheForm, closing.GetSubmitDefinition().AfterSubmitAction);
            Assert.Equal(AfterSubmitActions.DoNothing, keepOpen.GetSubmitDefinition().AfterSubmitAction);
            Assert.Equal(AfterSubmitActions.DoNothing, absent.GetSubmitDefinition().AfterSubmitAction);
            Assert.False(none.GetSubmitDefinition().SubmitAllowed);
        }

        [Fact]
        public void ReadsTheRuleSets()
        {
            RuleSetDefinition ruleSet = Assert.Single(_Manifest.GetRuleSets());
            // Rules keep manifest order. The first rule stops later rules and holds seven actions
            // of different kinds, each read back by casting to its definition type.
            RuleDefinition check = ruleSet.Rules[0];

            // Looking up a rule set that is not in the manifest gives null.
            Assert.Null(_Manifest.GetRuleSet("ruleSet_2"));
            Assert.Equal("ruleSet_1", _Manifest.GetRuleSet("ruleSet_1").Name);
            Assert.Equal(2, ruleSet.Rules.Count);
            Assert.Equal("Check", check.Caption);
            // Conditions and expressions come back as the XPath text in the manifest, quotes
            // included.
            Assert.Equal("my:Name = \"\"", check.Condition);
            Assert.True(check.IsEnabled);
            Assert.False(check.AreRemainingRulesRun);
            Assert.False(ruleSet.Rules[1].IsEnabled);
            Assert.True(ruleSet.Rules[1].AreRemainingRulesRun);
            Assert.Equal("my:Name", ((AssignmentActionDefinition)check.Actions[0]).TargetField);
            Assert.Equal("\"Ann\"", ((AssignmentActionDefinition)check.Actions[0]).Expression);
            Assert.Equal("V_Failed", ((SwitchViewActionDefinition)check.Actions[1]).ViewName);
            Assert.Equal("Codes", ((QueryActionDefinition)check.Actions[2]).AdapterName);
            Assert.Equal("Email Submit", ((SubmitActionDefinition)check.Actions[3]).AdapterName);
            Assert.Equal("Done", ((DialogBoxMessageActionDefinition)check.Actions[4]).Message);
            Assert.Equal("concat(\"Hi \", my:Name)", ((DialogBoxExpressionActionDefinition)check.Actions[5]).Expression);
            Assert.Equal("urn:sample", ((OpenNewDocumentActionDefinition)check.Actions[6]).solutionURI);
            Assert.Equal(7, check.Actions.Count);
        }

        [Fact]
        public void ReadsViewsPackageFilesAndRoles()
        {
            List<ViewDefinition> views = _Manifest.GetViews();
            List<PackageFileDefinition> files = _Manifest.GetPackageFiles();
            List<RoleDefinition> roles = _Manifest.GetRoles();

            Assert.Equal(new[] { "V_Main", "V_Failed" }, views.ConvertAll(x => x.Name));
            Assert.Equal("Main", views[0].Caption);
            Assert.Equal("view2.xsl", views[1].MainPaneTransform);
            Assert.Equal(new[] { "mySchema.xsd", "template.xml", "Help.xml" }, files.ConvertAll(x => x.Name));
            // Package file properties are indexed in manifest order; the schema file's second
            // property is its root element name, of type string.
            Assert.Equal("rootElement", files[0].Properties[1].Name);
            Assert.Equal("myFields", files[0].Properties[1].Value);
            Assert.Equal("string", files[0].Properties[1].Type);
            Assert.Equal(new[] { "Editors", "Managers" }, roles.ConvertAll(x => x.Name));
            Assert.True(roles[0].IsDefault && roles[0].IsInitiator);
            Assert.False(roles[1].IsDefault || roles[1].IsInitiator);
            // The first role's single member is form data selected by an XPath; the second role
            // has two members, the first given by a user name.
            Assert.Equal("/my:myFields/my:Name", ((RoleFormDataDefinition)Assert.Single(roles[0].Members)).Select);
            Assert.Equal("CONTOSO\\ann", ((RoleUserNameDefinition)roles[1].Members[0]).Name);
            Assert.Equal(2, roles[1].Members.Count);
        }

        [Fact]
        public void NamespaceManagerOfDocumentAndNavigator()
        {
            var document = new XmlDocument();
            // The child declares its own prefix, so the root's prefix must be found from documents
            // and from a navigator placed below the root.
            document.LoadXml("<?xml version=\"1.0\"?><a:root xmlns:a=\"urn:a\"><b:child xmlns:b=\"urn:b\"/></a:root>");
            XPathNavigator child = document.CreateNavigator().SelectSingleNode("//*[local-name() = 'child']");

            // The document, the XPathDocument built from it, and the child navigator each yield a
            // manager that resolves the root's prefix.
            Assert.Equal("urn:a", NamespaceResolution.GetNamespaceManager(document).LookupNamespace("a"));
            Assert.Equal("urn:a", NamespaceResolution.GetNamespaceManager(new XPathDocument(new XmlNodeReader(document))).LookupNamespace("a"));
            Assert.Equal("urn:a", NamespaceResolution.GetNamespaceManager(child).LookupNamespace("a"));
        }
    }
}
