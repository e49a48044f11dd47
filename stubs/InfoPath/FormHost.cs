// Stand-in for Microsoft InfoPath: the host program that opens a form template, loads its form code and
// raises its events. Plain but real: it opens the template's files from a folder (the files of an .xsn),
// keeps the form's XML, its data sources and connections, and runs the form code's lifecycle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.AddIn.Contract.Collections;

namespace Microsoft.Office.InfoPath
{
    /// <summary>
    /// A form opened in the stand-in, new from the template or from a form XML file, as a user role.
    /// It is the argument handed to the form code's constructor.
    /// </summary>
    public sealed class FormHost : IRemoteArgumentArrayContract
    {
        internal const string XsfNamespace = "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition";

        private FormHost(string templateFolder, string formFile, string userRole)
        {
            Template = new FormTemplate(templateFolder);
            UserRole = userRole;
            IsNew = formFile == null;

            var manifest = new XmlDocument();
            using (Stream stream = Template.OpenFileFromPackage("manifest.xsf"))
            {
                manifest.Load(stream);
            }
            var xsf = new XmlNamespaceManager(manifest.NameTable);
            xsf.AddNamespace("xsf", XsfNamespace);

            Document = new XmlDocument();
            if (IsNew)
            {
                XmlNode initial = manifest.SelectSingleNode("//xsf:initialXmlDocument/@href", xsf);
                using (Stream stream = Template.OpenFileFromPackage(initial == null ? "template.xml" : initial.Value))
                {
                    Document.Load(stream);
                }
            }
            else
            {
                Document.Load(formFile);
            }

            NamespaceManager = new XmlNamespaceManager(Document.NameTable);
            foreach (KeyValuePair<string, string> ns in Document.DocumentElement.CreateNavigator().GetNamespacesInScope(XmlNamespaceScope.Local))
            {
                NamespaceManager.AddNamespace(ns.Key, ns.Value);
            }

            DataSources = new DataSourceCollection();
            DataSources.Add(new DataSource(string.Empty, Document, null));
            foreach (XmlElement dataObject in manifest.SelectNodes("//xsf:dataObject[.//xsf:xmlFileAdapter]", xsf))
            {
                var adapter = (XmlElement)dataObject.SelectSingleNode(".//xsf:xmlFileAdapter", xsf);
                var document = new XmlDocument();
                var source = new DataSource(dataObject.GetAttribute("name"), document, new FileQueryConnection(Template, adapter.GetAttribute("fileUrl"), document));
                DataSources.Add(source);
                if (dataObject.GetAttribute("initOnLoad") == "yes")
                {
                    try
                    {
                        source.QueryConnection.Execute();
                    }
                    catch (IOException)
                    {
                        // a missing file leaves the data source empty, for the form code to handle
                    }
                }
            }

            DataConnections = new DataConnectionCollection();
            foreach (XmlElement email in manifest.SelectNodes("//xsf:emailAdapter", xsf))
            {
                DataConnections.Add(new EmailSubmitConnection(this, email, xsf));
            }

            ViewInfos = new ViewInfoCollection(manifest.SelectNodes("//xsf:view/@name", xsf).Cast<XmlNode>().Select(x => new ViewInfo(x.Value)));
            TaskPanes = new List<TaskPane> { new HtmlTaskPane() };
            Errors = new FormErrorCollection();
            Application = new Application();
            EventManager = new EventManager();
        }

        /// <summary>Opens a new form from the template's template.xml.</summary>
        public static FormHost New(string templateFolder, string userRole)
        {
            return new FormHost(templateFolder, null, userRole);
        }

        /// <summary>Opens an existing form from its XML file.</summary>
        public static FormHost Open(string templateFolder, string formFile, string userRole)
        {
            return new FormHost(templateFolder, formFile, userRole);
        }

        internal FormTemplate Template { get; private set; }
        internal string UserRole { get; private set; }
        internal bool IsNew { get; private set; }
        internal XmlDocument Document { get; private set; }
        internal XmlNamespaceManager NamespaceManager { get; private set; }
        internal DataSourceCollection DataSources { get; private set; }
        internal DataConnectionCollection DataConnections { get; private set; }
        internal ViewInfoCollection ViewInfos { get; private set; }
        internal List<TaskPane> TaskPanes { get; private set; }
        internal FormErrorCollection Errors { get; private set; }
        internal Application Application { get; private set; }
        internal EventManager EventManager { get; private set; }

        /// <summary>The form code started on this form.</summary>
        public XmlFormHostItem Form { get; private set; }

        /// <summary>
        /// Starts the form code as InfoPath does: its constructor, OnStartup, then FinishInitialization.
        /// With no type, the form is opened without code.
        /// </summary>
        public XmlFormHostItem Start(Type formCodeType)
        {
            Form = (XmlFormHostItem)Activator.CreateInstance(formCodeType ?? typeof(XmlFormHostItem), this);
            Form.Start();
            return Form;
        }

        /// <summary>Raises the Submit event; true when the form code ended it not cancelled.</summary>
        public bool Submit()
        {
            var e = new SubmitEventArgs();
            EventManager.FormEvents.RaiseSubmit(Form, e);
            return !e.CancelableArgs.Cancel;
        }

        /// <summary>Closes the form: runs the form code's OnShutdown.</summary>
        public void Close()
        {
            Form.Shutdown();
        }
    }

    public class FormTemplate
    {
        private readonly string _Folder;

        internal FormTemplate(string folder)
        {
            _Folder = folder;
        }

        /// <summary>Opens a file of the template by name, ignoring case as an .xsn does.</summary>
        public Stream OpenFileFromPackage(string fileName)
        {
            string path = Directory.GetFiles(_Folder).FirstOrDefault(x => string.Equals(Path.GetFileName(x), fileName, StringComparison.OrdinalIgnoreCase));
            if (path == null)
            {
                throw new FileNotFoundException("The file is not part of the form template.", fileName);
            }
            return File.OpenRead(path);
        }
    }

    /// <summary>
    /// Has no members in this stub; InfoPath's Application exposes the running program, such as its
    /// windows and user.
    /// </summary>
    public class Application
    {
    }
}
