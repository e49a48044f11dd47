// Stand-in for Microsoft InfoPath's events and their arguments. There is no InfoPath window to raise them,
// so the caller creates the arguments; the form's Submit is raised by FormHost.Submit.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.XPath;

namespace Microsoft.Office.InfoPath
{
    public enum XmlOperation
    {
        None,
        Delete,
        Insert,
        ValueChange
    }

    public class CancelableArgs
    {
        public bool Cancel { get; set; }
        public string Message { get; set; }
        public string MessageDetails { get; set; }
    }

    public delegate void SubmitEventHandler(object sender, SubmitEventArgs e);

    public class SubmitEventArgs : EventArgs
    {
        public SubmitEventArgs()
        {
            // InfoPath cancels a submit unless the form code says it succeeded
            CancelableArgs = new CancelableArgs { Cancel = true };
        }

        public CancelableArgs CancelableArgs { get; private set; }
    }

    public class EventManager
    {
        public EventManager()
        {
            FormEvents = new FormEvents();
        }

        public FormEvents FormEvents { get; private set; }
    }

    /// <summary>
    /// Only Submit is declared in this stub; InfoPath's FormEvents also offers Loading, Save,
    /// Merge, Sign, ContextChanged, VersionUpgrade and ViewSwitched events.
    /// </summary>
    public class FormEvents
    {
        public event SubmitEventHandler Submit;

        internal void RaiseSubmit(object sender, SubmitEventArgs e)
        {
            if (Submit != null)
            {
                Submit(sender, e);
            }
        }
    }

    public class XmlValidatingEventArgs : EventArgs
    {
        private readonly XmlFormHostItem _Form;

        public XmlValidatingEventArgs(XmlFormHostItem form, XPathNavigator site, XmlOperation operation)
        {
            _Form = form;
            Site = site;
            Operation = operation;
        }

        public XPathNavigator Site { get; private set; }
        public XmlOperation Operation { get; private set; }

        public void ReportError(XPathNavigator site, bool siteIndependent, string message, string messageDetails)
        {
            _Form.Errors.Add(new FormError(site, message, messageDetails));
        }
    }

    public class XmlChangingEventArgs : EventArgs
    {
        public XmlChangingEventArgs(XmlOperation operation, XPathNavigator oldParent)
        {
            Operation = operation;
            OldParent = oldParent;
            CancelableArgs = new CancelableArgs();
        }

        public XmlOperation Operation { get; private set; }
        public XPathNavigator OldParent { get; private set; }
        public CancelableArgs CancelableArgs { get; private set; }
    }

    public class ClickedEventArgs : EventArgs
    {
        public ClickedEventArgs(string controlId)
        {
            ControlId = controlId;
        }

        public string ControlId { get; private set; }
    }

    public class LoadingEventArgs : EventArgs
    {
        /// <summary>The view the form opens in, when form code sets one.</summary>
        public string DefaultView { get; private set; }

        public void SetDefaultView(string viewName)
        {
            DefaultView = viewName;
        }
    }

    public class FormError
    {
        public FormError(XPathNavigator site, string message, string messageDetails)
        {
            Site = site;
            Message = message;
            MessageDetails = messageDetails;
        }

        public XPathNavigator Site { get; private set; }
        public string Message { get; private set; }
        public string MessageDetails { get; private set; }
    }

    public class FormErrorCollection : Collection<FormError>
    {
    }
}
