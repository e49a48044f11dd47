using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using InfoPathHelpers.CodeGeneration;
using Microsoft.CSharp;
using Microsoft.Office.InfoPath;
using Xunit;

namespace SampleForm
{
    /// <summary>The sample form's code, as the generators see it: they write into its namespace.</summary>
    public class FormCode : XmlFormHostItem
    {
        public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract initArgs) : base(initArgs)
        {
        }
    }
}

namespace InfoPathHelpers.Tests
{
    public class GeneratorTests
    {
        private const string PartialFormCode = "namespace SampleForm { public partial class FormCode : Microsoft.Office.InfoPath.XmlFormHostItem { public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract a) : base(a) { } } }";

        /// <summary>Runs a generator in a folder named bin\Debug, as the generators expect; returns the folder above.</summary>
        private static string Generate(Action<XmlFormHostItem> generator)
        {
            string project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string output = Directory.CreateDirectory(project + "/bin\\Debug").FullName;
            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(output);
            try
            {
                generator(FormHost.New(Forms.Sample, "Editors").Start(typeof(SampleForm.FormCode)));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            return project;
        }

        private static Type Compile(string properties)
        {
            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Xml.dll", "System.Core.dll", typeof(FormContext).Assembly.Location, typeof(XmlFormHostItem).Assembly.Location });
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, PartialFormCode, File.ReadAllText(properties));
            Assert.Empty(results.Errors);
            return results.CompiledAssembly.GetType("SampleForm.FormCode");
        }

        private static object Get(object target, string name, params object[] index)
        {
            return target.GetType().GetProperty(name, index.Length == 0 ? Type.EmptyTypes : new[] { typeof(int) }).GetValue(target, index);
        }

        [Fact]
        public void ConstantsGeneratorWritesTheTemplatesNames()
        {
            string project = Generate(sample => ConstantsGenerator.Generate(new FormContext(sample)));

            string constants = File.ReadAllText(Path.Combine(project, "Constants.Generated.cs"));
            Assert.Contains("namespace SampleForm.Constants", constants);
            foreach (string name in new[] { "Editors = \"Editors\"", "Managers = \"Managers\"", "Help = \"Help\"", "Codes = \"Codes\"", "EmailSubmit = \"Email Submit\"", "V_Main = \"V_Main\"", "Codes = \"/tmp/InfoPathHelpers.Tests/Codes.xml\"" })
            {
                Assert.Contains(name, constants);
            }
        }

        [Fact]
        public void PropertyGeneratorWritesWorkingProperties()
        {
            string project = Generate(sample => InfoPathHelpers.CodeGeneration.PropertyGenerator.Generate(new FormContext(sample)));
            Type formCode = Compile(Path.Combine(project, "FormCode.Properties.cs"));
            XmlFormHostItem form = FormHost.New(Forms.Sample, "Editors").Start(formCode);
            var context = new FormContext(form);

            formCode.GetProperty("Name").SetValue(form, "Ann");
            Assert.Null(formCode.GetProperty("Age").GetValue(form));
            formCode.GetProperty("Age").SetValue(form, 42);
            object address = formCode.GetProperty("Address").GetValue(form);
            address.GetType().GetProperty("City").SetValue(address, "Oslo");
            object tags = formCode.GetProperty("Tags").GetValue(form);
            object tag = Get(tags, "Tag");
            tag.GetType().GetMethod("Add", new[] { typeof(string) }).Invoke(tag, new object[] { "red" });
            object orders = Get(formCode.GetProperty("Orders").GetValue(form), "Order");
            orders.GetType().GetMethod("Add", Type.EmptyTypes).Invoke(orders, null);
            object order = Get(orders, "Item", 2);
            order.GetType().GetProperty("Product").SetValue(order, "Tea");

            Assert.Equal("Ann", context.SelectSingleNode("//my:Name").Value);
            Assert.Equal("42", context.SelectSingleNode("//my:Age").Value);
            Assert.Equal(42, formCode.GetProperty("Age").GetValue(form));
            Assert.Equal("Oslo", context.SelectSingleNode("//my:City").Value);
            Assert.Equal(2, Get(tag, "Count"));
            Assert.Equal("red", Get(tag, "Item", 2));
            Assert.Equal(2, Get(orders, "Count"));
            Assert.Equal("Tea", context.SelectSingleNode("//my:Order[2]/my:Product").Value);
        }

        [Fact]
        public void OlderPropertyGeneratorWritesWorkingProperties()
        {
            string project = Generate(sample => InfoPathHelpers.PropertyGenerator.Build(sample, new Dictionary<string, Type>()));
            Type formCode = Compile(Path.Combine(project, "FormCode.Properties.cs"));
            XmlFormHostItem form = FormHost.New(Forms.Sample, "Editors").Start(formCode);
            var context = new FormContext(form);

            formCode.GetProperty("Name").SetValue(form, "Ann");
            formCode.GetProperty("Age").SetValue(form, 42);
            formCode.GetProperty("Lang").SetValue(form, "en");
            object tags = formCode.GetProperty("Tags").GetValue(form);
            tags.GetType().GetProperty("Item").SetValue(tags, "blue", new object[] { 2 });

            Assert.Equal("Ann", context.SelectSingleNode("//my:Name").Value);
            Assert.Equal(42, formCode.GetProperty("Age").GetValue(form));
            Assert.Equal("en", context.SelectSingleNode("//my:Title/@my:Lang").Value);
            Assert.Equal(2, Get(tags, "Count"));
            Assert.Equal("blue", Get(tags, "Item", 2));
        }
    }
}
