/*
 * Runs the query connections of the XML file adapters listed in the form's manifest, so adapters
 * whose files sit on the file system get loaded. Adapters packaged in the template are left alone
 * and count as success. A missing external file makes initialization return false. When loading
 * event arguments are given, it also switches the default view to the named failure view.
 */
using InfoPathHelpers.TemplateExplorer;
using InfoPathHelpers.TemplateExplorer.Definitions;
using Microsoft.Office.InfoPath;
using System.IO;
using System;
namespace InfoPathHelpers.DataSources
{
    public static class DataSourceInitializer
    {
        public static bool Initialize(FormContext formContext) 
        {
            return Initialize(formContext, null, null);
        }

        public static bool Initialize(FormContext formContext, string dataSourceName) 
        {
            return Initialize(formContext, dataSourceName, null, null);
        }

        public static bool Initialize(FormContext formContext, LoadingEventArgs e, string failureView) 
        {
            var manifestExplorer = new ManifestExplorer(formContext);

            foreach (var dataSource in manifestExplorer.GetXmlFileAdapters()) 
            {
                if (!Initialize(formContext, dataSource, e, failureView)) {
                    // Stops at the first adapter whose file is missing, so adapters after it in
                    // the manifest are not queried.
                    return false;
                }
            }

            return true;
        }

        // default opens the data source from the the file system
        public static bool Initialize(FormContext formContext, string dataSourceName, LoadingEventArgs e, string failureView)
        {
            var manifestExplorer = new ManifestExplorer(formContext);
        
            XmlFileAdapterDefinition xmlFileAdapter = manifestExplorer.GetXmlFileAdapters().Find(x => x.Name == dataSourceName);

            if (xmlFileAdapter == null) {
                throw new ArgumentException(dataSourceName + " does not exist.");
            }

            return Initialize(formContext, xmlFileAdapter, e, failureView);
        }

        private static bool Initialize(FormContext formContext, XmlFileAdapterDefinition dataSource, LoadingEventArgs e, string failureView)
        {
            // A rooted Path such as C:\Data\list.xml marks an external file that needs a query. A
            // relative one such as list.xml is packaged and is skipped here.
            if (!dataSource.IsIncludedInTemplate) {
                if (File.Exists(dataSource.Path)) {
                    formContext.DataSources[dataSource.Name].QueryConnection.Execute();
                } else {
                    if (e != null) {
                        e.SetDefaultView(failureView);
                    }
                    return false;
                }
            }

            return true;
        }
    }
}
