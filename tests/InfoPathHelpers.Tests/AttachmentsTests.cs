/*
 * Exercises the attachment helpers against a sample form and a new temporary folder: encoding a
 * file into a base64 string and back, adding a chosen file through the open dialog, refusing files
 * over the size and count limits, removing selected rows and opening a row's file. Each dialog a
 * test expects is registered with Forms.Answer before the handler runs and is checked with
 * Forms.Answered after it. AddRow writes rows straight into my:Attachments, so a test can set up
 * the list without any dialog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class AttachmentsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from its own sample form
        /// and its own empty folder.
        /// </summary>
        private readonly FormContext _Context = new FormContext(Forms.OpenSample());
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public AttachmentsTests()
        {
            Directory.CreateDirectory(_Folder);
        }

        /// <summary>
        /// Writes size bytes counting 0, 1, 2 and so on, wrapping after 255, so a decoded copy can
        /// be compared byte for byte.
        /// </summary>
        private string NewFile(string name, int size)
        {
            string path = Path.Combine(_Folder, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(x => (byte)x).ToArray());
            return path;
        }

        private XPathNodeIterator Files
        {
            get { return _Context.Select("//my:Attachments/my:File"); }
        }

        /// <summary>
        /// FileIsSelected is lowered because bool.ToString gives True or False while the XML holds
        /// true or false; an empty data argument leaves FileData empty, and OpenHandler then opens
        /// the file at fullName itself.
        /// </summary>
        private void AddRow(string fullName, string data, string size, bool selected)
        {
            _Context.SelectSingleNode("//my:Attachments").AppendChild(string.Format("<my:File><my:FileName>{0}</my:FileName><my:FileFullName>{1}</my:FileFullName><my:FileSize>{2}</my:FileSize><my:FileLastModified/><my:FileData>{3}</my:FileData><my:FileIsSelected>{4}</my:FileIsSelected><my:FileValidationHelper/></my:File>", Path.GetFileName(fullName), fullName, size, data, selected.ToString().ToLower()));
        }

        [Fact]
        public void EncodeAndDecodeAttachment()
        {
            string path = NewFile("report.pdf", 1000);

            string encoded = AttachmentEncoder.EncodeAttachment(new FileInfo(path));
            FileInfo decoded = AttachmentEncoder.DecodeAttachment(encoded);

            byte[] bytes = Convert.FromBase64String(encoded);
            // The first 24 bytes are compared as they stand; the file name follows as UTF-16, 10
            // characters and a null terminator, 11 × 2 = 22 bytes.
            Assert.Equal(new byte[] { 199, 73, 70, 65, 20, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 232, 3, 0, 0, 11, 0, 0, 0 }, bytes.Take(24));
            Assert.Equal("report.pdf\0", System.Text.Encoding.Unicode.GetString(bytes, 24, 22));
            Assert.Equal(".pdf", decoded.Extension);
            Assert.True(decoded.IsReadOnly);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(decoded.FullName));
        }

        [Fact]
        public void AddHandlerAddsTheChosenFile()
        {
            string path = NewFile("notes.txt", 300);
            var control = new AttachmentsControl(_Context) { InitialDirectory = _Folder, Filter = "Text|*.txt", IsMultiselect = true, ValidateBeforeAdding = true };
            // Registered before AddHandler, because the open dialog is shown inside that call.
            var watcher = Forms.Answer("Open", "notes.txt");

            control.AddHandler(this, null);

            Assert.True(Forms.Answered(watcher));
            XPathNavigator file = Files.Cast<XPathNavigator>().Single();
            Assert.Equal("notes.txt", file.SelectSingleNode("my:FileName", _Context.NamespaceManager).Value);
            Assert.Equal(path, file.SelectSingleNode("my:FileFullName", _Context.NamespaceManager).Value);
            // 300 bytes are stored as 0.0003, so FileSize holds the size divided by 1,000,000.
            Assert.Equal(0.0003, double.Parse(file.SelectSingleNode("my:FileSize", _Context.NamespaceManager).Value));
            // A newly added row starts unselected.
            Assert.Equal("false", file.SelectSingleNode("my:FileIsSelected", _Context.NamespaceManager).Value);
            FileInfo decoded = AttachmentEncoder.DecodeAttachment(file.SelectSingleNode("my:FileData", _Context.NamespaceManager).Value);
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(decoded.FullName));
        }

        [Fact]
        public void LimitsStopBeforeAdding()
        {
            var control = new AttachmentsControl(_Context, "/my:myFields/my:Attachments") { InitialDirectory = _Folder, ValidateBeforeAdding = true, MaxNumberOfAttachments = 3 };
            NewFile("large.bin", 1200000);
            NewFile("half.bin", 600000);
            NewFile("tiny.bin", 42);

            // large.bin, at 1,200,000 bytes, is refused with File Too Large while the list is
            // still empty; the check runs before any row is written, as the final count shows.
            var dialog = Forms.Answer("Open", "large.bin");
            var tooLarge = Forms.Answer("File Too Large");
            control.AddHandler(this, null);
            Assert.True(Forms.Answered(dialog) && Forms.Answered(tooLarge));

            dialog = Forms.Answer("Open", "tiny.bin");
            control.AddHandler(this, null);
            Assert.True(Forms.Answered(dialog));
            // This hand-written row of size 1 raises the listed size from 0.000042 (tiny.bin) to
            // 1.000042 before half.bin is tried, and half.bin is then refused with Maximum
            // Reached.
            AddRow("/tmp/a.bin", "", "1", false);
            dialog = Forms.Answer("Open", "half.bin");
            var total = Forms.Answer("Maximum Reached");
            control.AddHandler(this, null);
            Assert.True(Forms.Answered(dialog) && Forms.Answered(total));

            // b.bin makes three rows (tiny, a, b), equal to MaxNumberOfAttachments, so AddHandler
            // stops with Maximum Reached; no open dialog answer is set up for this call.
            AddRow("/tmp/b.bin", "", "0", false);
            var count = Forms.Answer("Maximum Reached");
            control.AddHandler(this, null);
            Assert.True(Forms.Answered(count));

            // tiny.bin, a.bin and b.bin: none of the refused files was added.
            Assert.Equal(3, Files.Count);
        }

        [Fact]
        public void RemoveHandlerDeletesTheSelectedFiles()
        {
            AddRow("/tmp/a.bin", "", "1", true);
            AddRow("/tmp/b.bin", "", "1", false);
            AddRow("/tmp/c.bin", "", "1", true);

            // This constructor takes the attachments group node and the namespace manager instead
            // of a form context; rows a.bin and c.bin are selected, so only b.bin should remain.
            new AttachmentsControl(_Context.SelectSingleNode("//my:Attachments"), _Context.NamespaceManager).RemoveHandler(this, null);

            Assert.Equal("b.bin", Files.Cast<XPathNavigator>().Single().SelectSingleNode("my:FileName", _Context.NamespaceManager).Value);
        }

        [Fact]
        public void OpenHandlerOpensTheFileOrADecodedCopy()
        {
            // Mono has no desktop file opener: Process.Start runs an executable file and refuses any other
            string script = NewFile("open.sh", 0);
            // The script writes its own path, given as $0, to a file beside it, so the test can
            // see that the row's FileFullName was the file that ran.
            File.WriteAllText(script, "#!/bin/sh\necho \"$0\" > \"$0.opened\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            string gone = NewFile("gone.txt", 10);
            string data = AttachmentEncoder.EncodeAttachment(new FileInfo(gone));
            File.Delete(gone);
            AddRow(script, "", "0", true);
            var control = new AttachmentsControl(_Context);

            control.OpenHandler(this, null);
            // Waits up to 50 × 100 ms, five seconds, because the started process runs apart from
            // the test.
            for (int i = 0; i < 50 && !File.Exists(script + ".opened"); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal(script + "\n", File.ReadAllText(script + ".opened"));

            // The second case swaps in a row whose file is deleted but whose FileData still holds
            // the encoded bytes.
            Files.Cast<XPathNavigator>().Single().DeleteSelf();
            AddRow(gone, data, "0", true);
            // Lists the temp folder's .txt files beforehand, so the copy the handler writes is the
            // one new entry.
            string[] before = Directory.GetFiles(Path.GetTempPath(), "*.txt");
            // The handler writes the decoded copy before the start of that .txt throws
            // Win32Exception on Mono, so the copy can still be checked.
            Assert.Throws<Win32Exception>(() => control.OpenHandler(this, null));
            string copy = Directory.GetFiles(Path.GetTempPath(), "*.txt").Except(before).Single();
            Assert.Equal(Enumerable.Range(0, 10).Select(x => (byte)x), File.ReadAllBytes(copy));
        }
    }
}
