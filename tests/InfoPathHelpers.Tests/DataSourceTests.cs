using System;
using System.IO;
using InfoPathHelpers.DataSources;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class DataSourceTests : IDisposable
    {
        /// <summary>
        /// A fixed path shared by all tests is rewritten before each test and deleted after,
        /// because tests here delete and change it.
        /// </summary>
        private const string CodesFile = "/tmp/InfoPathHelpers.Tests/Codes.xml";

        public DataSourceTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CodesFile));
            File.WriteAllText(CodesFile, "<Codes><Code>A</Code></Codes>");
        }

        public void Dispose()
        {
            File.Delete(CodesFile);
        }

        /// <summary>
        /// This subclass exists only to reach ContextBase's constructor.
        /// </summary>
        private class HelpContext : ContextBase
        {
            public HelpContext(DataSource dataSource) : base(dataSource)
            {
            }
        }

        [Fact]
        public void InitializeQueriesTheFilesOnDisk()
        {
            var context = new FormContext(Forms.OpenSample());

            // With no names, every data source is queried.
            Assert.True(DataSourceInitializer.Initialize(context));
            Assert.Equal("A", new DataSourceContext(context.DataSources["Codes"]).SelectSingleNode("/Codes/Code").Value);
            Assert.True(DataSourceInitializer.Initialize(context, "Help"));
        }

        [Fact]
        public void InitializeWithoutTheFileSetsTheFailureView()
        {
            var context = new FormContext(Forms.OpenSample());
            var e = new LoadingEventArgs();
            File.Delete(CodesFile);

            Assert.False(DataSourceInitializer.Initialize(context, "Codes"));
            // On failure, the given view becomes the form's default view.
            Assert.False(DataSourceInitializer.Initialize(context, e, "V_Failed"));
            Assert.Equal("V_Failed", e.DefaultView);
            // An unknown data source name throws rather than returning false.
            Assert.Throws<ArgumentException>(() => DataSourceInitializer.Initialize(context, "Missing"));
        }

        [Fact]
        public void DataSourceContextSelectsAndReQueries()
        {
            XmlFormHostItem form = Forms.OpenSample();
            var codes = new DataSourceContext(form, "Codes");
            var help = new HelpContext(form.DataSources["Help"]);

            codes.ReQuery();
            Assert.Equal("A", codes.SelectSingleNode("/Codes/Code").Value);
            File.WriteAllText(CodesFile, "<Codes><Code>B</Code><Code>C</Code></Codes>");
            // ReQuery reloads from disk, so the new file's two codes are seen.
            codes.ReQuery();

            Assert.Equal("Codes", codes.Name);
            Assert.Equal(2, codes.Select("//Code").Count);
            // string() joins the text of all codes: "B" + "C".
            Assert.Equal("BC", codes.Evaluate("string(/Codes)"));
            Assert.Equal("Codes", codes.Root.SelectSingleNode("*").Name);
            Assert.Equal("Your name", help.SelectSingleNode("//Help[@context='Name']/Title").Value);
            Assert.Equal("Help", help.Name);
        }
    }
}
