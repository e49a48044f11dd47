// Stand-in for Microsoft InfoPath's XmlFormHostItem, the base class of form code: what the form code reads
// of the form opened in the stand-in (FormHost).
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.AddIn.Contract.Collections;

namespace Microsoft.Office.InfoPath
{
    public class XmlFormHostItem
    {
        private readonly FormHost _Host;

        public XmlFormHostItem(IRemoteArgumentArrayContract initArgs)
        {
            _Host = (FormHost)initArgs;
        }

        protected virtual string PrimaryCookie
        {
            get { return "XmlForm"; }
        }

        protected virtual void OnStartup()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        protected object GetHostObject(string type, string cookie)
        {
            switch (type)
            {
                case "Microsoft.Office.InfoPath.Application":
                    return _Host.Application;
                case "Microsoft.Office.InfoPath.EventManager":
                    return _Host.EventManager;
                default:
                    throw new ArgumentException("No host object of type " + type, "type");
            }
        }

        internal void Start()
        {
            OnStartup();
            FinishInitialization();
        }

        internal void Shutdown()
        {
            OnShutdown();
        }

        public bool New
        {
            get { return _Host.IsNew; }
        }

        public string UserRole
        {
            get { return _Host.UserRole; }
        }

        public DataSource MainDataSource
        {
            get { return _Host.DataSources[string.Empty]; }
        }

        public DataSourceCollection DataSources
        {
            get { return _Host.DataSources; }
        }

        public DataConnectionCollection DataConnections
        {
            get { return _Host.DataConnections; }
        }

        public FormTemplate Template
        {
            get { return _Host.Template; }
        }

        public IList<TaskPane> TaskPanes
        {
            get { return _Host.TaskPanes; }
        }

        public ViewInfoCollection ViewInfos
        {
            get { return _Host.ViewInfos; }
        }

        public FormErrorCollection Errors
        {
            get { return _Host.Errors; }
        }

        public XmlNamespaceManager NamespaceManager
        {
            get { return _Host.NamespaceManager; }
        }

        public XPathNavigator CreateNavigator()
        {
            return MainDataSource.CreateNavigator();
        }
    }
}
