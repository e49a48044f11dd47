/*
 * Generates a C# source file of string constants that describe an InfoPath form template. Generate
 * reads the template manifest through a ManifestExplorer and turns each role, XML file connection,
 * email connection, view and external XML data file into a public const string field. It groups
 * these fields into five public sealed classes under the form namespace plus ".Constants", then
 * hands the compile unit to GenerateOutputFile.
 */
using System;
using System.IO;
using System.CodeDom;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.XPath;
using InfoPathHelpers.CodeGeneration.Core;
using InfoPathHelpers.TemplateExplorer;
using InfoPathHelpers.TemplateExplorer.Definitions;
using Microsoft.Office.InfoPath;
using System.Reflection.Emit;

namespace InfoPathHelpers.CodeGeneration
{
    public class ConstantsGenerator : CodeDomCSharpGenerator
    {
        public static void Generate(FormContext formContext)
        {
            var nspace = new CodeNamespace(formContext.Namespace + ".Constants");

            var targetUnit = new CodeCompileUnit();
            targetUnit.Namespaces.Add(nspace);

            ManifestExplorer manifestExplorer = new ManifestExplorer(formContext);

            nspace.Types.Add(CreateUsersClass(manifestExplorer));
            nspace.Types.Add(CreateFileConnectionsClass(manifestExplorer));
            nspace.Types.Add(CreateEmailConnectionsClass(manifestExplorer));
            nspace.Types.Add(CreateViewsClass(manifestExplorer));
            nspace.Types.Add(CreateDataSourceFilesClass(manifestExplorer));

            // The output path comes from swapping the bin\Debug segment of the working directory
            // for the file name. Running from ...\Project\bin\Debug therefore writes
            // ...\Project\Constants.Generated.cs and replaces any existing file.
            GenerateOutputFile(
                Directory.GetCurrentDirectory().Replace(@"bin\Debug", @"Constants.Generated.cs"), targetUnit);
        }

        /// <summary>
        /// Uses the value itself as the field name with its spaces removed, so a view named "Main
        /// View" becomes const MainView = "Main View". Other characters are kept as they are.
        /// </summary>
        private static CodeMemberField CreateConstString(string value)
        {
            return new CodeMemberField(typeof (string), value.Replace(" ", string.Empty))
                       {
                           Attributes = MemberAttributes.Public | MemberAttributes.Const,
                           InitExpression = new CodePrimitiveExpression(value)
                       };
        }

        /// <summary>
        /// Works like the one-argument overload, but the field name comes from name and the
        /// constant holds value, so the name and the stored text can differ.
        /// </summary>
        private static CodeMemberField CreateConstString(string name, string value)
        {
            return new CodeMemberField(typeof(string), name.Replace(" ", string.Empty))
            {
                Attributes = MemberAttributes.Public | MemberAttributes.Const,
                InitExpression = new CodePrimitiveExpression(value)
            };
        }

        private static CodeTypeDeclaration CreateViewsClass(ManifestExplorer manifestExplorer)
        {
            var cls = new CodeTypeDeclaration("Views");
            cls.IsClass = true;
            cls.TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public;

            // Adds one constant per view, named after the view name and holding it.
            foreach (ViewDefinition resource in manifestExplorer.GetViews())
                cls.Members.Add(CreateConstString(resource.Name));

            return cls;
        }

        private static CodeTypeDeclaration CreateDataSourceFilesClass(ManifestExplorer manifestExplorer)
        {
            var cls = new CodeTypeDeclaration("DataSourceFiles");
            cls.IsClass = true;
            cls.TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public;

            // Lists only the XML file adapters that are not included in the template, and each
            // constant holds the adapter's Path rather than its name.
            foreach (XmlFileAdapterDefinition resource in manifestExplorer.GetXmlFileAdapters())
                if (!resource.IsIncludedInTemplate)
                    cls.Members.Add(CreateConstString(resource.Name, resource.Path));

            return cls;
        }

        private static CodeTypeDeclaration CreateFileConnectionsClass(ManifestExplorer manifestExplorer)
        {
            var cls = new CodeTypeDeclaration("FileConnections");
            cls.IsClass = true;
            cls.TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public;

            // Lists every XML file adapter, whether it is included in the template or not, with
            // the adapter name as both field name and value.
            foreach (XmlFileAdapterDefinition resource in manifestExplorer.GetXmlFileAdapters())
                cls.Members.Add(CreateConstString(resource.Name, resource.Name));

            return cls;
        }

        private static CodeTypeDeclaration CreateEmailConnectionsClass(ManifestExplorer manifestExplorer)
        {
            var cls = new CodeTypeDeclaration("EmailConnections");
            cls.IsClass = true;
            cls.TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public;

            foreach (EmailAdapterDefinition resource in manifestExplorer.GetEmailAdapters())
                cls.Members.Add(CreateConstString(resource.Name));

            return cls;
        }

        private static CodeTypeDeclaration CreateUsersClass(ManifestExplorer manifestExplorer)
        {
            var cls = new CodeTypeDeclaration("Users");
            cls.IsClass = true;
            cls.TypeAttributes = TypeAttributes.Sealed | TypeAttributes.Public;

            // Role names become the constants of the class called Users.
            foreach (RoleDefinition resource in manifestExplorer.GetRoles())
                cls.Members.Add(CreateConstString(resource.Name));

            return cls;
        }
    }
}
