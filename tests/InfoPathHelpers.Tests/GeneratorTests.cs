/*
 * Runs the code generators on the sample form, then reads or compiles what they write and drives
 * the compiled properties through reflection and dynamic calls. This checks that the properties
 * read and write the form's nodes. Generate switches the current directory into a fresh bin\Debug
 * folder for one generator run, restores it afterwards, and returns the project folder where the
 * output files are read. Compile joins the generated properties with a minimal partial FormCode
 * and loads the result in memory. StartGenerated then opens the sample form with that compiled
 * type as its code.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using InfoPathHelpers.CodeGeneration;
using Microsoft.CSharp;
using Microsoft.Office.InfoPath;
using Xunit;
using Generator = InfoPathHelpers.CodeGeneration.PropertyGenerator;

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
        /// <summary>
        /// The generated file and this source are compiled together into one type, so both must
        /// declare a partial FormCode in the SampleForm namespace with a base class that matches.
        /// </summary>
        private const string PartialFormCode = "namespace SampleForm { public partial class FormCode : Microsoft.Office.InfoPath.XmlFormHostItem { public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract a) : base(a) { } } }";

        /// <summary>Runs a generator in a folder named bin\Debug, as the generators expect; returns the folder above.</summary>
        private static string Generate(Action<XmlFormHostItem> generator)
        {
            string project = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Each call gets a new random project folder, so generated files from earlier runs or
            // other options never mix.
            string output = Directory.CreateDirectory(project + "/bin\\Debug").FullName;
            string current = Directory.GetCurrentDirectory();
            // The generators take their output location from the current directory, so it must
            // point at the new folder while they run. The finally block restores it even when a
            // generator throws.
            Directory.SetCurrentDirectory(output);
            try
            {
                // Starting the form with SampleForm.FormCode gives the generators a form whose
                // code type lives in that namespace, which is where the generated code is written.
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
            // Besides the framework assemblies, the generated code needs the assemblies that
            // define FormContext and XmlFormHostItem.
            parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Xml.dll", "System.Core.dll", typeof(FormContext).Assembly.Location, typeof(XmlFormHostItem).Assembly.Location });
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, PartialFormCode, File.ReadAllText(properties));
            // Any compiler error fails the test here, before the type is looked up by name.
            Assert.Empty(results.Errors);
            return results.CompiledAssembly.GetType("SampleForm.FormCode");
        }

        /// <summary>Compiles the generated properties with the form code and starts the sample form with them.</summary>
        private static XmlFormHostItem StartGenerated(Action<XmlFormHostItem> generator)
        {
            return FormHost.New(Forms.Sample, "Editors").Start(Compile(Path.Combine(Generate(generator), "FormCode.Properties.cs")));
        }

        private static object Get(object target, string name, params object[] index)
        {
            // An indexed property is found by its int parameter type, and a plain property by an
            // empty type list. Example: Get(tags, "Item", 2) picks Item(int) and reads row 2.
            return target.GetType().GetProperty(name, index.Length == 0 ? Type.EmptyTypes : new[] { typeof(int) }).GetValue(target, index);
        }

        [Fact]
        public void ConstantsGeneratorWritesTheTemplatesNames()
        {
            string project = Generate(sample => ConstantsGenerator.Generate(new FormContext(sample)));

            string constants = File.ReadAllText(Path.Combine(project, "Constants.Generated.cs"));
            Assert.Contains("namespace SampleForm.Constants", constants);
            // Role, data source, adapter and view names each become a string constant. Codes
            // appears twice: once with its name as the value and once with the path of its XML
            // file.
            foreach (string name in new[] { "Editors = \"Editors\"", "Managers = \"Managers\"", "Help = \"Help\"", "Codes = \"Codes\"", "EmailSubmit = \"Email Submit\"", "V_Main = \"V_Main\"", "Codes = \"/tmp/InfoPathHelpers.Tests/Codes.xml\"" })
            {
                Assert.Contains(name, constants);
            }
        }

        [Fact]
        public void PropertyGeneratorWritesWorkingProperties()
        {
            XmlFormHostItem form = StartGenerated(sample => Generator.Generate(new FormContext(sample)));
            Type formCode = form.GetType();
            var context = new FormContext(form);

            formCode.GetProperty("Name").SetValue(form, "Ann");
            // Age reads as null while the field is empty; once set to 42, the node text is "42"
            // and the property returns the int 42.
            Assert.Null(formCode.GetProperty("Age").GetValue(form));
            formCode.GetProperty("Age").SetValue(form, 42);
            object address = formCode.GetProperty("Address").GetValue(form);
            address.GetType().GetProperty("City").SetValue(address, "Oslo");
            object tags = formCode.GetProperty("Tags").GetValue(form);
            // The Tags group exposes the repeating Tag field as a collection. The form starts with
            // one Tag, so the string added here becomes row 2, and rows count from 1.
            object tag = Get(tags, "Tag");
            tag.GetType().GetMethod("Add", new[] { typeof(string) }).Invoke(tag, new object[] { "red" });
            object orders = Get(formCode.GetProperty("Orders").GetValue(form), "Order");
            // Add with no arguments appends an empty Order after the existing one, which is why
            // the new row is read at index 2.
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

            // A true boolean is stored as "1" and a DateTime as text without an offset; both read
            // back as the typed values assigned.
            formCode.GetProperty("Urgent").SetValue(form, true);
            formCode.GetProperty("Due").SetValue(form, new DateTime(2025, 4, 2, 14, 15, 0));
            Assert.Equal("1", context.SelectSingleNode("//my:Urgent").Value);
            Assert.Equal("2025-04-02T14:15:00", context.SelectSingleNode("//my:Due").Value);
            Assert.Equal(true, formCode.GetProperty("Urgent").GetValue(form));
            Assert.Equal(new DateTime(2025, 4, 2, 14, 15, 0), formCode.GetProperty("Due").GetValue(form));
            // LastAccessFailed is static, read with a null target, and stays false after the
            // accesses above.
            Assert.False((bool)formCode.GetProperty("LastAccessFailed").GetValue(null));
        }

        [Fact]
        public void GeneratedRepeatingGroupsFindAddAndInsertRows()
        {
            XmlFormHostItem form = StartGenerated(sample => Generator.Generate(new FormContext(sample)));
            Type formCode = form.GetType();
            var context = new FormContext(form);
            // After appending, the rows are the form's empty Order, then Tea, then Sugar. So Sugar
            // is row 3, and Tea (count 5) and Sugar (count 4) are the rows with Count above 3.
            context.SelectSingleNode("//my:Orders").AppendChild("<my:Order><my:Product>Tea</my:Product><my:Count>5</my:Count><my:Part><my:PartName>T-1</my:PartName></my:Part><my:Part><my:PartName>T-2</my:PartName></my:Part></my:Order>"
                + "<my:Order><my:Product>Sugar</my:Product><my:Count>4</my:Count><my:Part><my:PartName>S-1</my:PartName></my:Part><my:Part><my:PartName>S-2</my:PartName></my:Part></my:Order>");
            dynamic orders = ((dynamic)form).Orders.Order;
            // Builds a detached row container of a generated nested type by name, so a row can be
            // filled before it joins the form.
            Func<string, dynamic> newContainer = name => Activator.CreateInstance(formCode.Assembly.GetType("SampleForm.Properties." + name));

            Assert.Equal(3, orders.Find("my:Product='Sugar'").Index);
            Assert.Equal(new[] { 2, 3 }, ((IEnumerable<dynamic>)orders.FindAll("my:Count > 3")).Select(x => (int)x.Index));
            Assert.Equal(2, orders[3].Part.Find("my:PartName='S-2'").Index);
            Assert.Equal(new[] { 1, 2 }, ((IEnumerable<dynamic>)orders[2].Part.FindAll("my:PartName != ''")).Select(x => (int)x.Index));

            dynamic bread = newContainer("OrderContainer");
            bread.Product = "Bread";
            bread.Count = 2;
            dynamic lid = newContainer("PartContainer");
            lid.PartName = "Lid";
            bread.Part.Add(lid);
            // IndexOf inside a detached container is also counted from 1.
            Assert.Equal(1, bread.Part.IndexOf(lid));
            orders.Add(bread);
            dynamic milk = newContainer("OrderContainer");
            milk.Product = "Milk";
            // Insert at 1 puts Milk before the original empty Order, giving Milk, empty, Tea,
            // Sugar, Bread; Bread is row 5 with its count and its one Lid part.
            orders.Insert(1, milk);

            Assert.Equal("Milk||Tea|Sugar|Bread", string.Join("|", context.Select("//my:Order/my:Product").Cast<XPathNavigator>().Select(x => x.Value)));
            Assert.Equal("2", context.SelectSingleNode("//my:Order[5]/my:Count").Value);
            Assert.Equal("Lid", context.SelectSingleNode("//my:Order[5]/my:Part/my:PartName").Value);
            // The inserted Milk row holds one Part although none was added to it.
            Assert.Equal(1, context.Select("//my:Order[1]/my:Part").Count);

            // The first Part of an Order that has none of the fields before it
            context.SelectSingleNode("//my:Orders").AppendChild("<my:Order/>");
            dynamic bolt = newContainer("PartContainer");
            bolt.PartName = "Bolt";
            // Row 6 is the bare appended Order, and the added Part must still land as its child,
            // where PartName can be found.
            orders[6].Part.Add(bolt);
            Assert.Equal("Bolt", context.SelectSingleNode("//my:Order[6]/my:Part/my:PartName").Value);
        }

        [Fact]
        public void EveryPropertyGenerationOptionCompiles()
        {
            // Generates and compiles once for each enum value; compiling fails the test on any
            // error, and each run writes into its own new folder.
            foreach (Generator.PropertyGenerationOptions option in Enum.GetValues(typeof(Generator.PropertyGenerationOptions)))
            {
                Compile(Path.Combine(Generate(sample => Generator.Generate(new FormContext(sample), null, option)), "FormCode.Properties.cs"));
            }
        }

        [Fact]
        public void OlderPropertyGeneratorWritesWorkingProperties()
        {
            // The older builder receives the form itself and an empty dictionary of types, and
            // writes the same properties file that StartGenerated compiles.
            XmlFormHostItem form = StartGenerated(sample => InfoPathHelpers.PropertyGenerator.Build(sample, new Dictionary<string, Type>()));
            Type formCode = form.GetType();
            var context = new FormContext(form);

            formCode.GetProperty("Name").SetValue(form, "Ann");
            formCode.GetProperty("Age").SetValue(form, 42);
            // The older generator exposes the Lang attribute of Title as a property on the form,
            // like the fields.
            formCode.GetProperty("Lang").SetValue(form, "en");
            object tags = formCode.GetProperty("Tags").GetValue(form);
            // Here Tags is the repeating collection itself, written through its int indexer.
            // Writing row 2 while one row exists adds it, as the count of 2 shows.
            tags.GetType().GetProperty("Item").SetValue(tags, "blue", new object[] { 2 });

            Assert.Equal("Ann", context.SelectSingleNode("//my:Name").Value);
            Assert.Equal(42, formCode.GetProperty("Age").GetValue(form));
            Assert.Equal("en", context.SelectSingleNode("//my:Title/@my:Lang").Value);
            Assert.Equal(2, Get(tags, "Count"));
            Assert.Equal("blue", Get(tags, "Item", 2));

            // DeleteRange from the first Tag to the last removes every Tag, so writing index 1
            // afterwards must create the row.
            context.SelectSingleNode("//my:Tag").DeleteRange(context.SelectSingleNode("//my:Tag[last()]"));
            tags.GetType().GetProperty("Item").SetValue(tags, "green", new object[] { 1 });
            Assert.Equal("green", context.SelectSingleNode("//my:Tags/my:Tag").Value);

            formCode.GetProperty("Urgent").SetValue(form, true);
            Assert.Equal("1", context.SelectSingleNode("//my:Urgent").Value);
            // The older generator maps the boolean the same way: true is written as "1" and read
            // back as true.
            Assert.Equal(true, formCode.GetProperty("Urgent").GetValue(form));
        }
    }
}
