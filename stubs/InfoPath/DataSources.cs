// Stand-in for Microsoft InfoPath's data sources, data connections, views and task panes.
// The e-mail connection sends no mail: it writes the attachment to the temp folder and records the recipient.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace Microsoft.Office.InfoPath
{
    public class DataSource
    {
        private readonly XmlDocument _Document;

        internal DataSource(string name, XmlDocument document, DataConnection queryConnection)
        {
            Name = name;
            _Document = document;
            QueryConnection = queryConnection;
        }

        public string Name { get; private set; }

        public bool ReadOnly
        {
            get { return false; }
        }

        public DataConnection QueryConnection { get; private set; }

        public XPathNavigator CreateNavigator()
        {
            return _Document.CreateNavigator();
        }
    }

    public class DataSourceCollection : KeyedCollection<string, DataSource>
    {
        protected override string GetKeyForItem(DataSource item)
        {
            return item.Name;
        }
    }

    public abstract class DataConnection
    {
        public string Name { get; protected set; }

        public abstract void Execute();
    }

    public class DataConnectionCollection : KeyedCollection<string, DataConnection>
    {
        protected override string GetKeyForItem(DataConnection item)
        {
            return item.Name;
        }
    }

    /// <summary>Loads an XML file data source: a file of the template when relative, a file on disk when rooted.</summary>
    internal class FileQueryConnection : DataConnection
    {
        private readonly FormTemplate _Template;
        private readonly string _FileUrl;
        private readonly XmlDocument _Document;

        internal FileQueryConnection(FormTemplate template, string fileUrl, XmlDocument document)
        {
            _Template = template;
            _FileUrl = fileUrl;
            _Document = document;
        }

        public override void Execute()
        {
            using (Stream stream = Path.IsPathRooted(_FileUrl) ? File.OpenRead(_FileUrl) : _Template.OpenFileFromPackage(_FileUrl))
            {
                _Document.Load(stream);
            }
        }
    }

    public class EmailSubmitConnection : DataConnection
    {
        private readonly FormHost _Host;
        private readonly XmlElement _To;

        internal EmailSubmitConnection(FormHost host, XmlElement adapter, XmlNamespaceManager xsf)
        {
            _Host = host;
            Name = adapter.GetAttribute("name");
            _To = (XmlElement)adapter.SelectSingleNode("xsf:to", xsf);
            var attachment = (XmlElement)adapter.SelectSingleNode("xsf:attachmentFileName", xsf);
            AttachmentFileName = attachment == null ? "Form.xml" : attachment.GetAttribute("value");
        }

        public string AttachmentFileName { get; private set; }

        /// <summary>Set by a test only: the next send is cancelled as by the user.</summary>
        public bool CancelNextSend { get; set; }

        /// <summary>The recipient of the last message sent.</summary>
        public string SentTo { get; private set; }

        /// <summary>The attachment file of the last message sent.</summary>
        public string SentAttachment { get; private set; }

        public override void Execute()
        {
            if (CancelNextSend)
            {
                CancelNextSend = false;
                throw new WebException("The form was not submitted because the action was canceled.");
            }

            string to = _To == null ? string.Empty : _To.GetAttribute("value");
            if (_To != null && _To.GetAttribute("valueType") == "expression")
            {
                to = _Host.Document.DocumentElement.CreateNavigator().Evaluate("string(" + to + ")", _Host.NamespaceManager).ToString();
            }
            if (string.IsNullOrEmpty(to))
            {
                throw new InvalidOperationException("The form cannot be sent: the message has no recipient.");
            }

            string attachment = Path.Combine(Path.GetTempPath(), AttachmentFileName);
            _Host.Document.Save(attachment);
            SentTo = to;
            SentAttachment = attachment;
        }
    }

    public class ViewInfo
    {
        internal ViewInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ViewInfoCollection : ReadOnlyCollection<ViewInfo>
    {
        internal ViewInfoCollection(IEnumerable<ViewInfo> views) : base(new List<ViewInfo>(views))
        {
        }
    }

    public class TaskPane
    {
        public bool Visible { get; set; }
    }

    public class HtmlTaskPane : TaskPane
    {
        private readonly mshtml.HTMLWindow2Class _Window = new mshtml.HTMLWindow2Class();

        internal HtmlTaskPane()
        {
            Visible = true;
        }

        public object HtmlWindow
        {
            get { return _Window; }
        }
    }
}
