/*
 * Drives an InfoPath HTML custom task pane by calling script functions in its page
 * (GenerateButtons, ToggleVisibility, SetMaxWidth, ClearErrors, AddError and SetHelp), so the
 * pane's HTML must define them. Help titles and messages come from the form's data source named
 * "Help", looked up either by view name and field name or by button control id. Every text value
 * passed into script goes through EscapeScriptString first. Static members copy the embedded
 * default pane page and help XML to a stream or a folder.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Reflection;
using mshtml;
using Microsoft.Office.InfoPath;

namespace InfoPathHelpers
{
    public class CustomTaskPane
    {
        private FormContext _FormContext;
        private HtmlTaskPane _TaskPane;
        private mshtml.HTMLWindow2Class _Window;
        private bool _UseFormatting;
        private bool _ShowNavigation;
        private bool _ShowHelp;
        private bool _ShowValidationErrors;
        private bool _UseHelpTitlesForErrors;
        private int _NavigationMaxWidth;

        public CustomTaskPane(FormContext formContext)
            : this(formContext, true)
        {

        }

        public CustomTaskPane(FormContext formContext, bool useFormatting)
            : this(formContext, useFormatting, false)
        {
            
        }

        /// <summary>
        /// When startHidden is set, the pane is hidden before any script runs. After that the
        /// window is fetched, the navigation buttons are generated and the Body element is shown.
        /// The navigation, help and error flags start true, but no script here shows those
        /// sections, and NavigationMaxWidth stays 0 until it is set.
        /// </summary>
        public CustomTaskPane(FormContext formContext, bool useFormatting, bool startHidden)
        {
            _FormContext = formContext;
            _TaskPane = formContext.CustomTaskPane;
            if (startHidden)
                Hide();
            _Window = (HTMLWindow2Class)_TaskPane.HtmlWindow;
            
            _UseFormatting = useFormatting;
            _ShowNavigation = true;
            _ShowHelp = true;
            _ShowValidationErrors = true;
            GenerateNavigationButtons(_UseFormatting);
            ToggleVisibility("Body", true);
        }

        #region Help Methods

        /// <summary>
        /// Looks up help for a field by the current view name and the node's local name. When no
        /// Help element matches, a fixed "no help" title and message are returned; when one
        /// matches, it must have Title and Message children.
        /// </summary>
        private Help GetHelp(ViewInfo currentView, XPathNavigator context)
        {
            Help help = new Help();
            String viewName = currentView.Name;
            if (_UseFormatting)
                viewName = viewName.Substring(2, viewName.Length - 2);

            String helpContextXPath = String.Format("/Root/View[@name='{0}']/Help[@context='{1}']", viewName, context.LocalName);

            XPathNavigator helpContextNavigator = _FormContext.DataSources["Help"].CreateNavigator().SelectSingleNode(helpContextXPath);

            if (helpContextNavigator == null)
            {
                help.Title = "No help available";
                help.Message = "There is currently no help available for this item.";
            }
            else
            {
                help.Title = helpContextNavigator.SelectSingleNode("./Title").Value;
                help.Message = helpContextNavigator.SelectSingleNode("./Message").Value;
            }

            return help;
        }

        /// <summary>
        /// Looks up button help by the clicked control's id under /Root/Buttons and falls back in
        /// the same way as the view overload.
        /// </summary>
        private Help GetHelp(ClickedEventArgs clickedEventArgs)
        {
            Help help = new Help();

            String helpContextXPath = String.Format("/Root/Buttons/ButtonHelp[@controlId='{0}']", clickedEventArgs.ControlId);

            XPathNavigator helpContextNavigator = _FormContext.DataSources["Help"].CreateNavigator().SelectSingleNode(helpContextXPath);

            if (helpContextNavigator == null)
            {
                help.Title = "No help available";
                help.Message = "There is currently no help available for this item.";
            }
            else
            {
                help.Title = helpContextNavigator.SelectSingleNode("./Title").Value;
                help.Message = helpContextNavigator.SelectSingleNode("./Message").Value;
            }

            return help;
        }

        /// <summary>
        /// Clears the pane's error list, then adds one entry for each form error, labelled with the
        /// error node's local name.
        /// </summary>
        public void RefreshErrors(FormErrorCollection errors)
        {
            _Window.execScript("ClearErrors()", null);
            String label;
            String message;

            foreach (FormError error in errors)
            {
                label = error.Site.LocalName;
                message = error.Message;

                // When enabled, the label is replaced by the first help Title with a matching
                // context in any view; otherwise the raw node name stays.
                if (_UseHelpTitlesForErrors)
                {

                    String helpContextXPath = String.Format("/Root/View/Help[@context='{0}']/Title", label);
                    XPathNavigator helpContextNavigator = _FormContext.DataSources["Help"].CreateNavigator().SelectSingleNode(helpContextXPath);

                    if (helpContextNavigator != null)
                        label = helpContextNavigator.Value;
                }

                // The colon after the label is added here, inside the script call.
                _Window.execScript(String.Format("AddError('{0}:', '{1}')", EscapeScriptString(label), EscapeScriptString(message)), null);
            }
        }

        public void SetHelp(ViewInfo currentView, XPathNavigator context)
        {
            Help help = GetHelp(currentView, context);
            _Window.execScript(String.Format("SetHelp('{0}', '{1}')", EscapeScriptString(help.Title), EscapeScriptString(help.Message)), null);
        }

        public void SetHelp(ClickedEventArgs clickedEventArgs)
        {
            Help help = GetHelp(clickedEventArgs);
            _Window.execScript(String.Format("SetHelp('{0}', '{1}')", EscapeScriptString(help.Title), EscapeScriptString(help.Message)), null);
        }

        /// <summary>
        /// Makes text safe inside a single-quoted script literal, and null becomes an empty string.
        /// Backslashes are doubled first so that the escapes added afterwards are not doubled
        /// again; for example a'b becomes a\'b, and a line break becomes \n.
        /// </summary>
        private static String EscapeScriptString(String value)
        {
            if (value == null)
                return String.Empty;

            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #endregion

        private void GenerateNavigationButtons(bool useFormatting)
        {
            // bool.ToString gives "True" or "False", and lower-casing turns it into the script
            // literal true or false.
            _Window.execScript(String.Format("GenerateButtons({0})", useFormatting.ToString().ToLower()), null);
        }

        public void Show()
        {
            _TaskPane.Visible = true;
        }

        public void Hide()
        {
            _TaskPane.Visible = false;
        }

        #region Properties

        public bool ShowNavigation
        {
            get
            {
                return _ShowNavigation;
            }
            set
            {
                _ShowNavigation = value;
                ToggleVisibility("Navigation", value);
                // Rule1 is shared with ShowHelp, so whichever of the two was set last decides
                // whether that rule is shown.
                ToggleVisibility("Rule1", value);

            }
        }

        public bool ShowHelp
        {
            get
            {
                return _ShowHelp;
            }
            set
            {

                _ShowHelp = value;
                ToggleVisibility("Help", value);
                ToggleVisibility("Rule1", value);
            }
        }

        public bool ShowValidationErrors
        {
            get
            {
                return _ShowValidationErrors;
            }
            set
            {
                _ShowValidationErrors = value;
                ToggleVisibility("ValidationErrors", value);
                ToggleVisibility("Rule2", value);
            }
        }

        /// <summary>
        /// Only RefreshErrors reads this flag, so a change takes effect at the next refresh.
        /// </summary>
        public bool UseHelpTitlesForValidationErrors
        {
            get
            {
                return _UseHelpTitlesForErrors;
            }
            set
            {
                _UseHelpTitlesForErrors = value;
            }
        }

        public int NavigationMaxWidth
        {
            get
            {
                return _NavigationMaxWidth;
            }
            set
            {
                _NavigationMaxWidth = value;
                // Sent to the page's SetMaxWidth as an unquoted number.
                SetMaxWidth("Navigation", value);
            }
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Writes the embedded default pane page into the caller's stream and leaves that stream
        /// open.
        /// </summary>
        public static void GetDefaultTaskPaneFile(Stream outputStream)
        {
            CopyResourceFile("InfoPathHelpers.Resources.CustomTaskPane.html", outputStream);
        }

        public static void GetDefaultHelpFile(Stream outputStream)
        {
            CopyResourceFile("InfoPathHelpers.Resources.Help.xml", outputStream);
        }

        public static void SaveDefaultTaskPaneFile(String folderPath)
        {
            SaveResourceFile(folderPath, "InfoPathHelpers.Resources.CustomTaskPane.html");
        }

        public static void SaveDefaultHelpFile(String folderPath)
        {
            SaveResourceFile(folderPath, "InfoPathHelpers.Resources.Help.xml");
        }

        /// <summary>
        /// The output file name is the last two dot-separated parts of the resource name, so
        /// InfoPathHelpers.Resources.Help.xml is saved as Help.xml in folderPath, replacing any
        /// existing file.
        /// </summary>
        private static void SaveResourceFile(String folderPath, String resourceName)
        {

            // Determine name of output file
            String[] resourceComponents = resourceName.Split('.');
            FileInfo outputFile = new FileInfo(String.Format("{0}\\{1}.{2}",folderPath, resourceComponents[resourceComponents.Length - 2], resourceComponents[resourceComponents.Length - 1]));

            using (Stream outputStream = outputFile.Create())
            {
                CopyResourceFile(resourceName, outputStream);
            }
        }


        /// <summary>
        /// Copies an embedded resource of this assembly in 4 KB chunks. The resource name must
        /// match exactly, and only the resource stream is disposed here.
        /// </summary>
        private static void CopyResourceFile(String resourceName, Stream outputStream)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                byte[] buffer = new byte[4096];
                int bytesRead;

                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesRead);
                }
            }
        }
        #endregion

        private void SetMaxWidth(String elementName, int maxWidth)
        {
            _Window.execScript(String.Format("SetMaxWidth('{0}', {1})", elementName, maxWidth), null);
        }

        private void ToggleVisibility(String elementName, bool isVisible)
        {
            _Window.execScript(String.Format("ToggleVisibility('{0}', {1})", elementName, isVisible.ToString().ToLower()), null);
        }

        /// <summary>
        /// Reads the pane's visibility directly, so it reflects Show, Hide and the startHidden
        /// option.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return _TaskPane.Visible;
            }
        }

        #region Help Class
        /// <summary>
        /// Carries a title and a message from the GetHelp overloads to the SetHelp methods.
        /// </summary>
        private class Help
        {
            private String _Context;
            private String _Title;
            private String _Message;

            public String Context
            {
                get
                {
                    return _Context;
                }
                set
                {
                    _Context = value;
                }
            }

            public String Title
            {
                get
                {
                    return _Title;
                }
                set
                {
                    _Title = value;
                }
            }

            public String Message
            {
                get
                {
                    return _Message;
                }
                set
                {
                    _Message = value;
                }
            }
        }
        #endregion

    }
}
