/*
 * Manages a list of file attachments stored as File child elements under one XML node of an
 * InfoPath form, driven by button click handlers. Adding shows an open-file dialog, can check
 * count and size limits read from other children of that node, then prepends one File element per
 * chosen file with its name, path, size in megabytes, UTC modification time and encoded contents.
 * Removing and opening act only on File elements whose FileIsSelected child holds "true", each
 * wrapped in the nested Attachment class, which reads and writes the children of one File node.
 * Queries use the "my" prefix through the supplied resolver, while new elements take the root
 * node's own prefix and namespace, so both must name the same namespace.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;


namespace InfoPathHelpers
{
    public class AttachmentsControl
    {
        /// <summary>
        /// Set only by the FormContext constructors; it stays null when the control is built from a
        /// navigator directly.
        /// </summary>
        protected FormContext _FormContext = null;

        /// <summary>
        /// The attachments node: every query and every added File element is relative to it.
        /// </summary>
        protected XPathNavigator _RootNode;
        private IXmlNamespaceResolver _NamespaceManager;
        /// <summary>
        /// One dialog per control, reused on every Add click, so Filter, InitialDirectory and
        /// IsMultiselect settings persist between clicks.
        /// </summary>
        private OpenFileDialog _OpenDialog;
        /// <summary>
        /// While false, the bool default, AddHandler skips every limit check and adds every chosen
        /// file.
        /// </summary>
        private bool _ValidateBeforeAdding;
        private string _Prefix;
        private string _Namespace;

        /// <summary>
        /// The chained constructor runs first, with the first node in the form matching
        /// //my:Attachments, and only then is the form context stored. The node must exist, because
        /// the chained constructor reads its NamespaceURI at once.
        /// </summary>
        public AttachmentsControl(FormContext formContext) : 
            this(formContext.Root.SelectSingleNode("//my:Attachments", formContext.NamespaceManager), formContext.NamespaceManager)
        {
            _FormContext = formContext;
        }

        /// <summary>
        /// Same as the default constructor, but the caller's XPath is evaluated from the form root
        /// with the form's namespace resolver.
        /// </summary>
        public AttachmentsControl(FormContext formContext, string attachmentsRootXPath) : 
            this(formContext.Root.SelectSingleNode(attachmentsRootXPath, formContext.NamespaceManager), formContext.NamespaceManager)
        {
            _FormContext = formContext;
        }

        public AttachmentsControl(XPathNavigator attachmentsNode, IXmlNamespaceResolver namespaceManager)
		{
            _NamespaceManager = namespaceManager;
            _RootNode = attachmentsNode;
            // Captured once so AddHandler writes new elements in the same namespace and with the
            // same prefix as the attachments node.
            _Namespace = _RootNode.NamespaceURI;
            _Prefix = _RootNode.Prefix;
            _OpenDialog = new OpenFileDialog();
		}

        private string Prefix
        {
            get
            {
                return _Prefix;
            }
        }

        private string Namespace
        {
            get
            {
                return _Namespace;
            }
        }

        /// <summary>
        /// Passed straight to the dialog, so it uses the OpenFileDialog filter string format.
        /// </summary>
        public string Filter
        {
            get
            {
                return _OpenDialog.Filter;
            }
            set
            {
                _OpenDialog.Filter = value;
            }
        }

        public string InitialDirectory
        {
            get
            {
                return _OpenDialog.InitialDirectory;
            }
            set
            {
                _OpenDialog.InitialDirectory = value;
            }
        }

        public bool IsMultiselect
        {
            get
            {
                return _OpenDialog.Multiselect;
            }
            set
            {
                _OpenDialog.Multiselect = value;
            }
        }

        public bool ValidateBeforeAdding
        {
            get
            {
                return _ValidateBeforeAdding;
            }
            set
            {
                _ValidateBeforeAdding = value;
            }
        }

        /// <summary>
        /// Read from or written to the MaxAttachmentSizeMb child on every access, so a change in
        /// the form applies to the next check. Zero or less turns off the per-file check in
        /// AddHandler. The element must exist and hold a number, or parsing throws.
        /// </summary>
        public double MaxAttachmentSize
        {
            get
            {
                return Double.Parse(_RootNode.SelectSingleNode("my:MaxAttachmentSizeMb", _NamespaceManager).Value);
            }
            set
            {
                _RootNode.SelectSingleNode("my:MaxAttachmentSizeMb", _NamespaceManager).SetValue(value.ToString());
            }
        }

        /// <summary>
        /// Read from the MaxAttachments child each time; zero or less means no count limit.
        /// </summary>
        public int MaxNumberOfAttachments
        {
            get
            {
                return Int32.Parse(_RootNode.SelectSingleNode("my:MaxAttachments", _NamespaceManager).Value);
            }
            set
            {
                _RootNode.SelectSingleNode("my:MaxAttachments", _NamespaceManager).SetValue(value.ToString());
            }
        }

        /// <summary>
        /// Total size limit in megabytes, with the same rules as the per-file limit: zero or less
        /// turns the check off.
        /// </summary>
        public double MaxTotalAttachmentSize
        {
            get
            {
                return Double.Parse(_RootNode.SelectSingleNode("my:MaxTotalAttachmentSizeMb", _NamespaceManager).Value);
            }
            set
            {
                _RootNode.SelectSingleNode("my:MaxTotalAttachmentSizeMb", _NamespaceManager).SetValue(value.ToString());
            }
        }

        /// <summary>
        /// XPath sum of every File's FileSize, in the megabyte unit AddHandler writes; with no
        /// files the sum is 0.
        /// </summary>
        public double TotalSize
        {
            get
            {
                // Evaluate returns the result of sum() as a boxed double, hence the cast.
                return (double)_RootNode.Evaluate("sum(my:File/my:FileSize)", _NamespaceManager);
            }
        }

        /// <summary>
        /// Counts only File children, so the limit elements under the same node are not counted.
        /// </summary>
        private int Count
        {
            get
            {
                return _RootNode.Select("my:File", _NamespaceManager).Count;
            }
        }

        /// <summary>
        /// Builds a complete new list on each access, so a caller can delete nodes while looping
        /// over it. The test is against the exact string "true", which is what the IsSelected
        /// setter writes.
        /// </summary>
        protected virtual List<Attachment> SelectedAttachments
        {
            get
            {
                List<Attachment> attachments = new List<Attachment>();

                foreach (XPathNavigator node in _RootNode.Select("./my:File[./my:FileIsSelected = 'true']", _NamespaceManager))
                {
                    attachments.Add(new Attachment(node, _NamespaceManager));
                }

                return attachments;
            }
        }

        /// <summary>
        /// Iterates the FileIsSelected child of every File, whatever its value.
        /// </summary>
        protected virtual XPathNodeIterator IsSelectedNodes
        {
            get
            {
                return _RootNode.Select("my:File/my:FileIsSelected", _NamespaceManager);
            }
        }

        /// <summary>
        /// Wraps every File child, selected or not, in a new list on each call.
        /// </summary>
        protected virtual List<Attachment> Attachments
        {
            get
            {
                List<Attachment> attachments = new List<Attachment>();

                foreach (XPathNavigator node in _RootNode.Select("./my:File", _NamespaceManager))
                {
                    attachments.Add(new Attachment(node, _NamespaceManager));
                }

                return attachments;
            }
        }

        public virtual void AddHandler(object sender, ClickedEventArgs e)
        {
            // Checked before the dialog opens, so a full list shows the warning without asking for
            // files first.
            if (ValidateBeforeAdding && 
                MaxNumberOfAttachments > 0 &&
                Count >= MaxNumberOfAttachments)
            {
                MessageBox.Show("The maximum allowed number of attachments (" + MaxNumberOfAttachments + ") has been reached", "Maximum Reached", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (_OpenDialog.ShowDialog() == DialogResult.Cancel) return;

            // FileNames holds a single entry unless IsMultiselect is on.
            foreach (string name in _OpenDialog.FileNames)
            {
                FileInfo fileInfo = new FileInfo(name);

                if (ValidateBeforeAdding)
                {
                    // Bytes divided by one million, so 2,500,000 bytes gives 2.5; the same unit is
                    // written to FileSize.
                    double size = fileInfo.Length / 1000000.00;


                    // Count is recomputed for each file because each prepend adds a File. With a
                    // limit of 3, two stored files and three chosen, the first is added, the
                    // second hits the limit and the loop breaks, so the third is never looked at.
                    // Files already added in this loop stay.
                    if (MaxNumberOfAttachments > 0 && Count >= MaxNumberOfAttachments)
                    {
                        MessageBox.Show("The maximum allowed number of attachments (" + MaxNumberOfAttachments + ") has been reached", "Maximum Reached", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        break;
                    }
                    else if (MaxAttachmentSize > 0 &&
                        size > MaxAttachmentSize)
                    {
                        // A file over the per-file limit also ends the loop, so any chosen files
                        // after it are not added either.
                        MessageBox.Show(fileInfo.Name + " (" + size.ToString("0.00") + "Mb) exceeds the allowed maximum attachment size (" + MaxAttachmentSize.ToString("0.00") + "Mb).", "File Too Large", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        break;
                    }
                    else if (MaxTotalAttachmentSize > 0 &&
                        (TotalSize + size) > MaxTotalAttachmentSize)
                    {
                        // TotalSize includes files added earlier in this loop. With a 10 Mb limit,
                        // 6 Mb stored and files of 3 and 2 Mb, the first gives 9 and is added; the
                        // second would give 11, so the warning shows and the loop stops.
                        MessageBox.Show("Adding " + fileInfo.Name + " (" + size.ToString("0.00") + "Mb) will exceed the allowed total size of attachments (" + MaxTotalAttachmentSize.ToString("0.00") + "Mb).", "Maximum Reached", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        break;
                    }

                }

                // PrependChild puts the new File ahead of every existing child, so the newest file
                // comes first, also before the limit elements.
                using (XmlWriter writer = _RootNode.PrependChild())
                {
                    writer.WriteStartElement(Prefix, "File", Namespace);

                    writer.WriteElementString(Prefix, "FileName", Namespace, fileInfo.Name);
                    writer.WriteElementString(Prefix, "FileFullName", Namespace, fileInfo.FullName);
                    // Six decimals in the invariant culture, so 2,500,000 bytes becomes
                    // "2.500000", which the Attachment Size getter parses back with the same
                    // culture.
                    writer.WriteElementString(Prefix, "FileSize", Namespace, (fileInfo.Length / 1000000.00).ToString("F6", CultureInfo.InvariantCulture));
                    // Sortable "s" pattern of the UTC last write time, with no zone suffix.
                    writer.WriteElementString(Prefix, "FileLastModified", Namespace, fileInfo.LastWriteTimeUtc.ToString("s"));
                    // The file's contents are encoded into the form by AttachmentEncoder, which
                    // lets OpenHandler rebuild the file when the stored path no longer exists.
                    writer.WriteElementString(Prefix, "FileData", Namespace, AttachmentEncoder.EncodeAttachment(fileInfo));
                    // New files start unselected, written in lowercase to match the string test in
                    // SelectedAttachments.
                    writer.WriteElementString(Prefix, "FileIsSelected", Namespace, "false");
                    writer.WriteElementString(Prefix, "FileValidationHelper", Namespace, "");

                    writer.WriteEndElement();
                }
            }
        }

        public virtual void RemoveHandler(object sender, ClickedEventArgs e)
        {
            // Removes each selected File element from the form; the file on disk is left alone.
            foreach (Attachment node in SelectedAttachments)
            {
                node.DeleteSelf();
            }
        }


        public virtual void OpenHandler(object sender, ClickedEventArgs e)
        {
            foreach (Attachment attachment in SelectedAttachments)
            {
                // When the stored path exists on this machine it is opened directly. Otherwise the
                // stored data is decoded by AttachmentEncoder and the path of the file it returns
                // is opened. With several files selected, each goes to Process.Start in turn.
                if (attachment.FileExists())
                {
                    Process.Start(attachment.FullName);
                }
                else
                {
                    Process.Start(AttachmentEncoder.DecodeAttachment(attachment.Data).FullName);
                }
            }
        }

        /// <summary>
        /// Wraps one File element. Each property looks up its child element on every access, so
        /// values follow the live form, and once DeleteSelf has run every property throws
        /// InvalidOperationException.
        /// </summary>
        protected class Attachment
        {
            private XPathNavigator _AttachmentNode;
            private IXmlNamespaceResolver _NamespaceManager;

            public Attachment(XPathNavigator attachmentNode, IXmlNamespaceResolver namespaceManager)
            {
                _AttachmentNode = attachmentNode;
                _NamespaceManager = namespaceManager;
                
            }

            /// <summary>
            /// /my:File/my:FileName
            /// </summary>
            public string FileName
            {
                get
                {
                    if (_AttachmentNode == null) 
                        throw new InvalidOperationException("Attachment no longer exists");
                    return _AttachmentNode.SelectSingleNode("my:FileName", _NamespaceManager).Value;
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileName", _NamespaceManager).SetValue(value);
                }
            }

            /// <summary>
            /// /my:File/my:FileFullName
            /// </summary>
            public string FullName
            {
                get
                {
                    if (_AttachmentNode == null) 
                        throw new InvalidOperationException("Attachment no longer exists");
                    return _AttachmentNode.SelectSingleNode("my:FileFullName", _NamespaceManager).Value;
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileFullName", _NamespaceManager).SetValue(value);
                }
            }

            /// <summary>
            /// /my:File/my:FileSize
            /// </summary>
            public double Size
            {
                get
                {
                    if (_AttachmentNode  == null)
                        throw new InvalidOperationException("Attachment no longer exists");

                    // The invariant culture matches the "F6" invariant text written by AddHandler
                    // and by the setter.
                    return Double.Parse(_AttachmentNode.SelectSingleNode("my:FileSize", _NamespaceManager).Value, CultureInfo.InvariantCulture);
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileSize", _NamespaceManager).SetValue(value.ToString("F6", CultureInfo.InvariantCulture));
                }
            }

            /// <summary>
            /// /my:File/my:FileLastModified
            /// </summary>
            public DateTime LastModified
            {
                get
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    // Parses the sortable "s" text written by the setter and by AddHandler.
                    return DateTime.Parse(_AttachmentNode.SelectSingleNode("my:FileLastModified", _NamespaceManager).Value);
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileLastModified", _NamespaceManager).SetValue(value.ToString("s"));
                }
            }

            /// <summary>
            /// /my:File/my:FileData
            /// </summary>
            public string Data
            {
                get
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    return _AttachmentNode.SelectSingleNode("my:FileData", _NamespaceManager).Value;
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileData", _NamespaceManager).SetValue(value);
                }
            }

            /// <summary>
            /// /my:File/my:FileIsSelected
            /// </summary>
            public bool IsSelected
            {
                get
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    // Boolean.Parse accepts any letter case, but the setter lowercases its text so
                    // the exact "true" test in SelectedAttachments still matches.
                    return Boolean.Parse(_AttachmentNode.SelectSingleNode("my:FileIsSelected", _NamespaceManager).Value);
                }
                set
                {
                    if (_AttachmentNode == null)
                        throw new InvalidOperationException("Attachment no longer exists");
                    _AttachmentNode.SelectSingleNode("my:FileIsSelected", _NamespaceManager).SetValue(value.ToString().ToLower());
                }
            }

            /// <summary>
            /// Checks the stored full path, not the encoded data; like the properties, it throws
            /// after DeleteSelf.
            /// </summary>
            public bool FileExists()
            {
                return File.Exists(FullName);
            }

            public void DeleteSelf()
            {
                // The element is removed from the form first; clearing the navigator then marks
                // this wrapper as gone, so later calls throw instead of using a navigator on a
                // removed node.
                _AttachmentNode.DeleteSelf(); 
                _AttachmentNode = null;
            }

            /// <summary>
            /// Deletes the file at the stored path on disk, not the XML element. An access-denied
            /// failure is ignored and the file stays where it is.
            /// </summary>
            public void DeleteLocal()
            {
                if (FileExists())
                {
                    try
                    {
                        File.Delete(FullName);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
