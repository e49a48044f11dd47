/*
 * Loads manifest.xsf from a form template package and reads its adapters, submit settings, rule
 * sets, views, package files and roles into definition objects. The constructor loads the document
 * once and builds one navigator and one namespace manager that every query reuses. Queries use the
 * xsf prefix, so that prefix must be declared on the manifest's root element. Public Get methods
 * select nodes by XPath and pass them to private Parse methods. GetSubmitDefinition reuses
 * ParseEmailAdapterDefinition and GetRuleSet.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using InfoPathHelpers.TemplateExplorer.Definitions;
using InfoPathHelpers.TemplateExplorer.Definitions.RuleDefinitions;

namespace InfoPathHelpers.TemplateExplorer
{
	public class ManifestExplorer : XmlDocument
	{
		/// <summary>
		/// A flag counts as true only when its attribute equals this exactly. A missing attribute
		/// reads as an empty string through GetAttribute and so counts as false, as does "Yes".
		/// </summary>
		private const string Yes = "yes";

		/// <summary>
		/// Navigator over the whole manifest; every query starts from it, mostly with // paths.
		/// </summary>
		private XPathNavigator _Navigator;
		private IXmlNamespaceResolver _NamespaceManager;

		public ManifestExplorer(FormContext formContext)
		{
			// The navigator and the namespace manager must be built after Load, because before it
			// the document is empty. The stream is disposed once loading ends.
			using (var stream = formContext.Template.OpenFileFromPackage("manifest.xsf"))
			{
				this.Load(stream);
				this._Navigator = this.CreateNavigator();
				this._NamespaceManager = NamespaceResolution.GetNamespaceManager(this);
			}
		}

		/// <summary>
		/// Turns a name into an XPath string literal that can be spliced into a predicate. Text
		/// without an apostrophe gets single quotes. Text with an apostrophe but no double quote
		/// gets double quotes. Text with both is split into a concat call: for example, a'b"c
		/// becomes concat('a',"'",'b"c'). Null becomes '', which matches only an attribute that is
		/// present and empty.
		/// </summary>
		private static string ToXPathLiteral(string value)
		{
			if (value == null)
				return "''";
			if (!value.Contains("'"))
				return "'" + value + "'";
			if (!value.Contains("\""))
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		#region Adapters
		/// <summary>
		/// Includes every emailAdapter at any depth, including one under submit, in document order;
		/// the list is empty when there are none.
		/// </summary>
		public List<EmailAdapterDefinition> GetEmailAdapters()
		{
			XPathNodeIterator iterator = this._Navigator.Select("//xsf:emailAdapter", this._NamespaceManager);
			var list = new List<EmailAdapterDefinition>();

			foreach (XPathNavigator node in iterator)
				list.Add(this.ParseEmailAdapterDefinition(node));

			return list;
		}

		public EmailAdapterDefinition GetEmailAdapter(string name)
		{
			XPathNavigator navigator = this._Navigator.SelectSingleNode("//xsf:emailAdapter[@name = " + ToXPathLiteral(name) + "]", this._NamespaceManager);
			if (navigator == null)
				return null;
			return this.ParseEmailAdapterDefinition(navigator);
		}

		/// <summary>
		/// Shared by GetEmailAdapters, GetEmailAdapter and GetSubmitDefinition. Each child is
		/// optional, and an absent one leaves its property at the default. Intro is the raw value
		/// attribute, while the other parts go through ParseValueDefinition, which also records
		/// whether each is text or an expression.
		/// </summary>
		private EmailAdapterDefinition ParseEmailAdapterDefinition(XPathNavigator node)
		{
			var definition = new EmailAdapterDefinition();

			definition.Name = node.GetAttribute("name", string.Empty);
			definition.SubmitAllowed = (node.GetAttribute("submitAllowed", string.Empty) == Yes);

			XPathNavigator to = node.SelectSingleNode("xsf:to", this._NamespaceManager);
			if (to != null)
				definition.To = this.ParseValueDefinition(to);

			XPathNavigator cc = node.SelectSingleNode("xsf:cc", this._NamespaceManager);
			if (cc != null)
				definition.CC = this.ParseValueDefinition(cc);

			XPathNavigator bcc = node.SelectSingleNode("xsf:bcc", this._NamespaceManager);
			if (bcc != null)
				definition.BCC = this.ParseValueDefinition(bcc);

			XPathNavigator subject = node.SelectSingleNode("xsf:subject", this._NamespaceManager);
			if (subject != null)
				definition.Subject = this.ParseValueDefinition(subject);

			XPathNavigator intro = node.SelectSingleNode("xsf:intro", this._NamespaceManager);
			if (intro != null)
				definition.Intro = intro.GetAttribute("value", string.Empty);

			XPathNavigator attachment = node.SelectSingleNode("xsf:attachmentFileName", this._NamespaceManager);
			if (attachment != null)
				definition.AttachmentFileName = this.ParseValueDefinition(attachment);

			return definition;
		}

		/// <summary>
		/// A dataObject counts only if an xmlFileAdapter lies somewhere below it, so objects with
		/// other adapter kinds are skipped. Name, schema and the load flag come from the
		/// dataObject, and the path comes from the adapter.
		/// </summary>
		public List<XmlFileAdapterDefinition> GetXmlFileAdapters()
		{
			XPathNodeIterator iterator = this._Navigator.Select("//xsf:dataObject", this._NamespaceManager);
			var list = new List<XmlFileAdapterDefinition>();
			foreach (XPathNavigator node in iterator)
			{
				XPathNavigator adapterNode = node.SelectSingleNode(".//xsf:xmlFileAdapter", this._NamespaceManager);
				if (adapterNode != null)
				{
					var definition = new XmlFileAdapterDefinition();
					definition.Name = node.GetAttribute("name", string.Empty);
					definition.SchemaName = node.GetAttribute("schema", string.Empty);
					definition.IsInitialzedOnLoad = (node.GetAttribute("initOnLoad", string.Empty) == Yes);

					definition.Path = adapterNode.GetAttribute("fileUrl", string.Empty);

					list.Add(definition);
				}
			}
			return list;
		}

		public List<AdoAdapterDefinition> GetAdoAdapters()
		{
			XPathNodeIterator iterator = this._Navigator.Select("//xsf:dataObject", this._NamespaceManager);
			var list = new List<AdoAdapterDefinition>();
			foreach (XPathNavigator node in iterator)
			{
				// Same pattern as GetXmlFileAdapters, but here the connection string, command text
				// and query flag come from the adoAdapter element.
				XPathNavigator adapterNode = node.SelectSingleNode(".//xsf:adoAdapter", this._NamespaceManager);
				if (adapterNode != null)
				{
					var definition = new AdoAdapterDefinition();
					definition.Name = node.GetAttribute("name", string.Empty);
					definition.SchemaName = node.GetAttribute("schema", string.Empty);
					definition.IsInitialzedOnLoad = (node.GetAttribute("initOnLoad", string.Empty) == Yes);

					definition.ConnectionString = adapterNode.GetAttribute("connectionString", string.Empty);
					definition.CommandText = adapterNode.GetAttribute("commandText", string.Empty);
					definition.QueryAllowed = (adapterNode.GetAttribute("queryAllowed", string.Empty) == Yes);

					list.Add(definition);
				}
			}
			return list;
		}
		#endregion

		#region Submit
		/// <summary>
		/// Reads the first submit element. When there is none, the result has only SubmitAllowed
		/// false and every other field at its default, so callers should check that flag first.
		/// </summary>
		public SubmitDefinition GetSubmitDefinition()
		{
			var definition = new SubmitDefinition();

			XPathNavigator submitNode = this._Navigator.SelectSingleNode("//xsf:submit", this._NamespaceManager);
			if (submitNode == null)
			{
				definition.SubmitAllowed = false;
				return definition;
			}

			definition.SubmitAllowed = true;
			definition.Caption = submitNode.GetAttribute("caption", string.Empty);
			definition.IsMenuItemDisabled = (submitNode.GetAttribute("disableMenuItem", string.Empty) == Yes);
			string onAfterSubmit = submitNode.GetAttribute("onAfterSubmit", string.Empty);
			// "close" maps to CloseTheForm and "openNew" to OpenNewForm; anything else, including
			// a missing attribute, maps to DoNothing.
			definition.AfterSubmitAction = (onAfterSubmit == "close") ? AfterSubmitActions.CloseTheForm : (onAfterSubmit == "openNew") ? AfterSubmitActions.OpenNewForm : AfterSubmitActions.DoNothing;
			definition.ShowStatusDialog = (submitNode.GetAttribute("showStatusDialog", string.Empty) == Yes);

			XPathNavigator onError = submitNode.SelectSingleNode("xsf:errorMessage", this._NamespaceManager);
			if (onError != null)
				definition.ErrorMessage = onError.Value;

			XPathNavigator onSuccess = submitNode.SelectSingleNode("xsf:successMessage", this._NamespaceManager);
			if (onSuccess != null)
				definition.SuccessMessage = onSuccess.Value;

			XPathNavigator email = submitNode.SelectSingleNode("xsf:emailAdapter", this._NamespaceManager);
			if (email != null)
				definition.EmailAdapter = this.ParseEmailAdapterDefinition(email);

			// The submit element names its rule set, which is then looked up among all ruleSet
			// elements. RuleSetAction stays null when no rule set has that name.
			XPathNavigator ruleSet = submitNode.SelectSingleNode("xsf:ruleSetAction", this._NamespaceManager);
			if (ruleSet != null)
			{
				string ruleSetName = ruleSet.GetAttribute("ruleSet", string.Empty);
				definition.RuleSetAction = this.GetRuleSet(ruleSetName);
			}

			// CustomCode is true as soon as a useScriptHandler child exists; its content is not
			// read.
			definition.CustomCode = submitNode.SelectSingleNode("xsf:useScriptHandler", this._NamespaceManager) != null;

			return definition;
		}

		/// <summary>
		/// A valueType of "expression" gives Field, and any other value or none gives Text. Value
		/// holds the raw value attribute in both cases.
		/// </summary>
		private ValueDefinition ParseValueDefinition(XPathNavigator node)
		{
			if (node == null)
				throw new System.ArgumentNullException("node");

			return new ValueDefinition()
			{
				Value = node.GetAttribute("value", string.Empty),
				ValueType = (node.GetAttribute("valueType", string.Empty) == "expression") ? ValueTypes.Field : ValueTypes.Text,
			};
		}
		#endregion

		#region RuleSets
		public List<RuleSetDefinition> GetRuleSets()
		{
			XPathNodeIterator iterator = this._Navigator.Select("//xsf:ruleSet", this._NamespaceManager);
			var list = new List<RuleSetDefinition>();
			foreach (XPathNavigator node in iterator)
				list.Add(this.ParseRuleSetDefinition(node));
			return list;
		}

		public RuleSetDefinition GetRuleSet(string name)
		{
			XPathNavigator navigator = this._Navigator.SelectSingleNode("//xsf:ruleSet[@name = " + ToXPathLiteral(name) + "]", this._NamespaceManager);
			if (navigator == null)
				return null;
			return this.ParseRuleSetDefinition(navigator);
		}

		private RuleSetDefinition ParseRuleSetDefinition(XPathNavigator node)
		{
			var definition = new RuleSetDefinition();

			definition.Name = node.GetAttribute("name", string.Empty);

			XPathNodeIterator iterator = node.Select("xsf:rule", this._NamespaceManager);
			foreach (XPathNavigator rule in iterator)
				definition.Rules.Add(this.ParseRuleDefinition(rule));

			return definition;
		}

		/// <summary>
		/// Reads the rule's flags, then turns each known child action element into an action
		/// definition, in child order. AreRemainingRulesRun is false exactly when an exitRuleSet
		/// child exists.
		/// </summary>
		private RuleDefinition ParseRuleDefinition(XPathNavigator node)
		{
			var definition = new RuleDefinition();

			definition.Caption = node.GetAttribute("caption", string.Empty);
			definition.Condition = node.GetAttribute("condition", string.Empty);
			definition.IsEnabled = (node.GetAttribute("isEnabled", string.Empty) == Yes);
			definition.AreRemainingRulesRun = (node.SelectSingleNode("xsf:exitRuleSet", this._NamespaceManager) == null);

			// This moves the navigator passed in, not a clone, from the rule to its first child.
			// The loop then visits each following sibling element until none is left.
			node.MoveToFirstChild();
			do
			{
				// Matching uses the local name only. Children with other names, such as
				// exitRuleSet, add no action.
				switch (node.LocalName)
				{
					case "submitAction":
						definition.Actions.Add(new SubmitActionDefinition()
						{
							AdapterName = node.GetAttribute("adapter", string.Empty)
						});
						break;
					case "switchViewAction":
						definition.Actions.Add(new SwitchViewActionDefinition()
						{
							ViewName = node.GetAttribute("view", string.Empty)
						});
						break;
					case "queryAction":
						definition.Actions.Add(new QueryActionDefinition()
						{
							AdapterName = node.GetAttribute("adapter", string.Empty)
						});
						break;
					case "assignmentAction":
						definition.Actions.Add(new AssignmentActionDefinition()
						{
							TargetField = node.GetAttribute("targetField", string.Empty),
							Expression = node.GetAttribute("expression", string.Empty)
						});
						break;
					// Both dialog actions take the element's text content, not an attribute.
					case "dialogBoxMessageAction":
						definition.Actions.Add(new DialogBoxMessageActionDefinition()
						{
							Message = node.Value,
						});
						break;
					case "dialogBoxExpressionAction":
						definition.Actions.Add(new DialogBoxExpressionActionDefinition()
						{
							Expression = node.Value,
						});
						break;
					case "openNewDocumentAction":
						definition.Actions.Add(new OpenNewDocumentActionDefinition()
						{
							solutionURI = node.GetAttribute("solutionURI", string.Empty)
						});
						break;
				}
			} while (node.MoveToNext(XPathNodeType.Element));

			return definition;
		}
		#endregion

		#region Views
		public List<ViewDefinition> GetViews()
		{
			XPathNodeIterator iterator = this._Navigator.Select("//xsf:view", this._NamespaceManager);
			var list = new List<ViewDefinition>();
			foreach (XPathNavigator node in iterator)
			{
				XPathNavigator mainPane = node.SelectSingleNode("xsf:mainpane", this._NamespaceManager);

				list.Add(new ViewDefinition()
					{
						Name = node.GetAttribute("name", string.Empty),
						Caption = node.GetAttribute("caption", string.Empty),
						MainPaneTransform = mainPane.GetAttribute("transform", string.Empty),
					});
			}

			return list;
		}
		#endregion

		public List<PackageFileDefinition> GetPackageFiles()
		{
			var list = new List<PackageFileDefinition>();
			// Each file entry gets every property element found at any depth below it.
			XPathNodeIterator files = this._Navigator.Select("//xsf:file", this._NamespaceManager);
			foreach (XPathNavigator file in files)
			{
				list.Add(this.ParsePackageFileDefinition(file));
			}
			return list;
		}

		private PackageFileDefinition ParsePackageFileDefinition(XPathNavigator node)
		{
			var definition = new PackageFileDefinition
			{
				Name = node.GetAttribute("name", string.Empty),
			};
			XPathNodeIterator properties = node.Select(".//xsf:property", this._NamespaceManager);
			foreach (XPathNavigator property in properties)
			{
				definition.Properties.Add(new PackageFilePropertyDefinition()
					{
						Name = property.GetAttribute("name", string.Empty),
						Type = property.GetAttribute("type", string.Empty),
						Value = property.GetAttribute("value", string.Empty)
					});
			}
			return definition;
		}

		/// <summary>
		/// Builds roles from the first roles element, or returns an empty list when there is none.
		/// </summary>
		public List<RoleDefinition> GetRoles()
		{
			var list = new List<RoleDefinition>();
			XPathNavigator root = this._Navigator.SelectSingleNode("//xsf:roles", this._NamespaceManager);
			if (root == null)
			{
				return list;
			}
			// Each role's flags come from comparing its name with these two attributes. For
			// example, default="Manager" marks only the role named Manager as the default.
			string defaultRole = root.GetAttribute("default", string.Empty);
			string initiator = root.GetAttribute("initiator", string.Empty);

			XPathNodeIterator roles = root.Select("xsf:role", this._NamespaceManager);
			foreach (XPathNavigator role in roles)
			{
				var definition = new RoleDefinition();
				definition.Name = role.GetAttribute("name", string.Empty);	
				definition.IsDefault = (definition.Name == defaultRole);
				definition.IsInitiator = (definition.Name == initiator);
				// Membership entries sit under roles/membership and point to a role through
				// memberOf, so an entry naming a missing role is never read. Only the three member
				// kinds below are kept.
				XPathNodeIterator members = root.Select("xsf:membership/*[@memberOf = " + ToXPathLiteral(definition.Name) + "]", this._NamespaceManager);
				foreach (XPathNavigator member in members)
				{
					switch (member.LocalName)
					{
						case "getUserNameFromData" :
							definition.Members.Add(
								new RoleFormDataDefinition()
								{
									Select = member.GetAttribute("select", string.Empty)
								});
							break;
						case "userName":
							definition.Members.Add(
								new RoleUserNameDefinition()
								{
									Name = member.GetAttribute("name", string.Empty)
								});
							break;
						case "group":
							definition.Members.Add(
								new RoleGroupDefinition()
								{
									Name = member.GetAttribute("name", string.Empty)
								});
							break;
					}
				}
				list.Add(definition);
			}

			return list;
		}
	}
}
