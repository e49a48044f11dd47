/*
 * Runs the CryptographyExample form code through FormHost from filling in to submitting and
 * reopening. FillIn opens a new form as the Senders role, starts FormCode and sets a name with an
 * apostrophe, notes with angle brackets and an ampersand, a number and the recipient address. The
 * tests check that submitting stores encrypted text fields in the e-mail attachment, that
 * reopening decrypts them for AuthorisedUsers and not for Senders, and that a failed or cancelled
 * send leaves the form readable and able to be submitted again.
 */
using System.IO;
using System.Xml;
using System.Xml.XPath;
using CryptographyExample;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class CryptographyFormTests
    {
        private static XPathNavigator Field(XmlFormHostItem form, string name)
        {
            // Fields are read fresh from the main data source on each call, since submitting and
            // reopening change what the form holds.
            return form.CreateNavigator().SelectSingleNode("/my:myFields/my:" + name, form.NamespaceManager);
        }

        private static FormHost FillIn(string email)
        {
            FormHost host = FormHost.New(Forms.Cryptography, "Senders");
            XmlFormHostItem form = host.Start(typeof(FormCode));
            Field(form, "Name").SetValue("Ann O'Neil");
            Field(form, "Notes").SetValue("Pays <monthly> & on time");
            NodeOperations.SetValue(Field(form, "Amount"), 250, true);
            Field(form, "Email").SetValue(email);
            return host;
        }

        [Fact]
        public void SubmitEncryptsTheStringFieldsAndSendsThem()
        {
            FormHost host = FillIn("ann@example.com");

            Assert.True(host.Submit());

            XmlFormHostItem form = host.Form;
            var email = (EmailSubmitConnection)form.DataConnections["Email Submit"];
            Assert.Equal("ann@example.com", email.SentTo);
            // Reopening the sent file without code gives the same XML the form holds now, so the
            // attachment is the form as Submit left it, encrypted.
            Assert.Equal(form.MainDataSource.CreateNavigator().OuterXml, FormHost.Open(Forms.Cryptography, email.SentAttachment, "Senders").Start(null).MainDataSource.CreateNavigator().OuterXml);
            Assert.NotEqual("Ann O'Neil", Field(form, "Name").Value);
            // FromBase64String throws on text that is not base64, so these lines fail the test
            // unless both fields were replaced by encoded text.
            System.Convert.FromBase64String(Field(form, "Name").Value);
            System.Convert.FromBase64String(Field(form, "Notes").Value);
            // The number and the empty AccountNumber are left as they were.
            Assert.Equal("250", Field(form, "Amount").Value);
            Assert.Equal(string.Empty, Field(form, "AccountNumber").Value);
        }

        [Fact]
        public void SubmittedFormIsDecryptedForAuthorisedUsersOnly()
        {
            FormHost host = FillIn("ann@example.com");
            host.Submit();
            // The attachment is always saved under the same name in the temp folder, so it is
            // copied aside before any later submit can overwrite it.
            string file = Path.GetTempFileName();
            File.Copy(((EmailSubmitConnection)host.Form.DataConnections["Email Submit"]).SentAttachment, file, true);
            string encrypted = Field(host.Form, "Name").Value;

            // The same file is opened for both roles: after Start, AuthorisedUsers read the
            // entered values, while Senders still see the stored encrypted Name.
            XmlFormHostItem authorised = FormHost.Open(Forms.Cryptography, file, "AuthorisedUsers").Start(typeof(FormCode));
            XmlFormHostItem sender = FormHost.Open(Forms.Cryptography, file, "Senders").Start(typeof(FormCode));

            Assert.Equal("Ann O'Neil", Field(authorised, "Name").Value);
            Assert.Equal("Pays <monthly> & on time", Field(authorised, "Notes").Value);
            Assert.Equal("250", Field(authorised, "Amount").Value);
            Assert.Equal(encrypted, Field(sender, "Name").Value);
        }

        [Fact]
        public void FailedSendShowsTheErrorAndStaysCancelled()
        {
            // An empty recipient makes the e-mail connection throw, so the send fails.
            FormHost host = FillIn(string.Empty);
            var watcher = Forms.Answer("Submission Error");

            // Submit reports the form as cancelled, the Submission Error dialog appears, and Name
            // reads as entered, so the failure does not leave the form encrypted.
            Assert.False(host.Submit());
            Assert.True(Forms.Answered(watcher));
            Assert.Equal("Ann O'Neil", Field(host.Form, "Name").Value);
        }

        [Fact]
        public void SendCancelledByTheUserShowsNoError()
        {
            FormHost host = FillIn("ann@example.com");
            ((EmailSubmitConnection)host.Form.DataConnections["Email Submit"]).CancelNextSend = true;
            // CancelNextSend makes the connection throw a WebException as if the user cancelled;
            // the watcher waits three seconds for an error dialog that should not come.
            var watcher = Forms.Answer("Submission Error", seconds: 3);

            Assert.False(host.Submit());
            Assert.False(Forms.Answered(watcher));
            Assert.Equal("Pays <monthly> & on time", Field(host.Form, "Notes").Value);

            // Submitted again, the form is encrypted once: the authorised user reads it as entered
            Assert.True(host.Submit());
            string sent = ((EmailSubmitConnection)host.Form.DataConnections["Email Submit"]).SentAttachment;
            Assert.Equal("Ann O'Neil", Field(FormHost.Open(Forms.Cryptography, sent, "AuthorisedUsers").Start(typeof(FormCode)), "Name").Value);
        }
    }
}
