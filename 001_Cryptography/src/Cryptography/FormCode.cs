using System;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Office.InfoPath;
using System.Windows.Forms;
using InfoPathHelpers;
using InfoPathHelpers.InfoPath;
using System.Net;

namespace CryptographyExample
{
    [Microsoft.VisualStudio.Tools.Applications.Contract.EntryPoint(0)]
    public sealed class FormCode : XmlFormHostItem
    {
        internal Microsoft.Office.InfoPath.Application Application;
        internal Microsoft.Office.InfoPath.EventManager EventManager;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract initArgs) : base(initArgs)
        {
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override string PrimaryCookie
        {
            get
            {
                return "XmlForm";
            }
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnStartup()
        {
            base.OnStartup();
            Application = (Microsoft.Office.InfoPath.Application)base.GetHostObject("Microsoft.Office.InfoPath.Application", "Application");
            EventManager = (Microsoft.Office.InfoPath.EventManager)base.GetHostObject("Microsoft.Office.InfoPath.EventManager", "EventManager");
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            // Runs before Startup subscribers, so the Submit handler and any decryption are in
            // place when they are called.
            InternalStartup();
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            // Subscribers run before the base shutdown.
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
            base.OnShutdown();
        }

        // NOTE: The following procedure is required by Microsoft InfoPath.
        // It can be modified using Microsoft InfoPath.
        public void InternalStartup()
        {
            // EventManager must already be assigned by OnStartup, or this subscription fails.
            EventManager.FormEvents.Submit += new SubmitEventHandler(FormEvents_Submit);

            // Decrypt the main data source when an existing form is opened by an authorised user
            if (!New && UserRole == "AuthorisedUsers")
            {
                // Other roles, and new forms, skip this and keep the data as stored.
                Cryptography.DecryptDocument(this, "key", true);
            }
        }

        public void FormEvents_Submit(object sender, SubmitEventArgs e)
        {
            // NOTE: If the symmetric key storage is PIN protected, then this method
            //       will prompt the user for their PIN to unlock the key before
            //       encrypting the main data source.
            Cryptography.EncryptDocument(this, "key", true);

            try
            {
                // Runs after EncryptDocument, so the email connection sends the encrypted main
                // data source.
                DataConnections["Email Submit"].Execute();
                // Only reached when Execute does not throw; setting Cancel to false reports the
                // submit as succeeded.
                e.CancelableArgs.Cancel = false;
            }
            catch(Exception ex)
            {
                // The form stays open: decrypt it again, so that it is edited, and submitted again, as entered
                Cryptography.DecryptDocument(this, "key", true);

                // A WebException carrying this message is treated as the user cancelling the
                // submit, so no error box is shown; any other failure is reported.
                if (!((ex is WebException) && ex.Message.Contains("The form was not submitted because the action was canceled.")))
                {
                    MessageBox.Show("The form could not be submitted due to the following error:\r\n\r\n" + ex.Message, "Submission Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
