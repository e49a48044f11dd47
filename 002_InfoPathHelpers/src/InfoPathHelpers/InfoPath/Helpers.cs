using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using System.IO;
using System.Net;

namespace InfoPathHelpers.InfoPath
{
    /// <summary>
    /// A general purpose utility class containing various methods and properties that help 
    /// with common InfoPath development tasks
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Bit flags used for selecting the types of rows to be identified as deletable when
        /// using <see cref="ClearRepeatingTable"/>
        /// </summary>
        [Flags]
        public enum RowSelectionOption
        {
            /// <summary>
            /// All rows should be deleted
            /// </summary>
            All = 0x02,

            /// <summary>
            /// The entire row should be deleted if *all* fields are blank
            /// </summary>
            /// <remarks>
            /// This is identical to not specifying any <see cref="RowSelectionOption"/>
            /// </remarks>
            Blanks = 0x04,

            /// <summary>
            /// The entire row should be deleted if at least one field is blank
            /// </summary>
            AnyFieldBlank = 0x08,

            /// <summary>
            /// The entire row should be deleted if all fields are blank (same as <see cref="RowSelectionOption.Blanks"/>)
            /// </summary>
            AllFieldsBlank = 0x10,

            /// <summary>
            /// The first row of the repeating table should not be deleted (it will still be cleared)
            /// </summary>
            LeaveFirstRow = 0x20,

            /// <summary>
            /// Indicates that a value of zero is equivalent to an empty row or field
            /// </summary>
            /// <remarks>
            /// For this to have an effect, you would typically used in conjuction with the <see cref="RowSelectionOption.Blanks"/> 
            /// option. This option will treat any row whose fields all equal zero as blank.
            /// </remarks>
            ZeroCountsAsEmpty = 0x40
        }

        /// <summary>
        /// Determines if the given web exception is due to submit being cancled
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        public static bool WasSubmitCancelled(WebException exception)
        {
            if (exception == null)
                throw new ArgumentNullException("exception");

            // Detection depends on this exact English message; a localized or reworded message
            // returns false.
            return (exception.Message.Contains("The form was not submitted because the action was canceled."));
        }

        /// <summary>
        /// Clears out any repeatings elements based on the supplied iterator. The method specified
        /// should specify bitwise flags (e.g. multple flags separated by a pipe | ) and based on those 
        /// determine what rows/elements get cleared.
        /// </summary>
        /// <param name="repeatingTable">A collection of repeating XML elements</param>
        /// <param name="selectionOptions">An aggregate of bit wise flags designating options for identifying rows to be removed</param>
        /// <remarks>
        /// Options that indicate a certain condition is blank take precedence over those that do not. For example,
        /// if you specific an All effectively all rows are deleted, regardless of any specified options for matching
        /// one or all rows. Likewise, <see cref="RowSelectionOption.AnyFieldBlank"/> should typically only be used when also
        /// using <see cref="RowSelectionOption.LeaveFirstRow"/> so that at least one row is deleted. This is because
        /// <see cref="RowSelectionOption.AnyFieldBlank"/> will return all rows and ignore any field specifications.
        /// </remarks>
        public static void ClearRepeatingTable(XPathNodeIterator repeatingTable, RowSelectionOption selectionOptions, params string[] tableFields)
        {
            List<string> fields = new List<string>(tableFields);
            List<XPathNavigator> rowsToDelete = new List<XPathNavigator>();

            bool zeroBlank = ((selectionOptions & RowSelectionOption.ZeroCountsAsEmpty) == RowSelectionOption.ZeroCountsAsEmpty);

            foreach (XPathNavigator row in repeatingTable)
            {
                bool foundEmpty = true;

                // if delete all rows, just go ahead and add row to the collection
                if ((selectionOptions & RowSelectionOption.All) == RowSelectionOption.All || selectionOptions == RowSelectionOption.LeaveFirstRow)
                {
                    // Inserting at index 0 keeps the list in reverse document order, so deletion
                    // runs from the last row upward. Rows are only collected in this loop and
                    // deleted after it, so DeleteSelf never runs while repeatingTable is being
                    // iterated.
                    rowsToDelete.Insert(0, row);
                }
                else
                {
                    bool hasChildren = (row.SelectChildren(XPathNodeType.Element).Count > 0);

                    // if there are no sub-nodes just insert the row node separately and 
                    // check for empty text. 
                    if (!hasChildren)
                    {
                        // A row without element children is judged by its own untrimmed content.
                        if (String.IsNullOrEmpty(row.InnerXml) || (zeroBlank && row.InnerXml == "0"))
                            rowsToDelete.Insert(0, row);

                        continue;
                    }

                    // apply row selection depending on what option has been indicated
                    if ((selectionOptions & RowSelectionOption.Blanks) == RowSelectionOption.Blanks)
                    {
                        // Blanks marks a row only when every child element is empty or whitespace;
                        // tableFields is not consulted here.
                        foreach (XPathNavigator element in row.SelectChildren(XPathNodeType.Element))
                        {
                            if (!String.IsNullOrEmpty(element.Value.Trim()) && (zeroBlank ? element.Value.Trim() != "0" : true))
                            {
                                foundEmpty = false;
                                break;
                            }
                        }

                        if (foundEmpty)
                            rowsToDelete.Insert(0, row);
                    }
                    else
                    {
                        // Flag sets without Blanks or AnyFieldBlank, including AllFieldsBlank and
                        // no flags at all, arrive here with isAll true: the row starts as empty
                        // and the first filled field clears it. With AnyFieldBlank the row starts
                        // as not empty and the first blank field marks it.
                        bool isAll = !((selectionOptions & RowSelectionOption.AnyFieldBlank) == RowSelectionOption.AnyFieldBlank);
                        foundEmpty = isAll;

                        foreach (XPathNavigator element in row.SelectChildren(XPathNodeType.Element))
                        {
                            // Are we checking all fields
                            if (fields.Count < 1)
                            {
                                // With ZeroCountsAsEmpty, " 0 " trims to "0" and counts as blank,
                                // but "0.00" does not.
                                if (isAll && (!String.IsNullOrEmpty(element.Value.Trim()) && (zeroBlank ? element.Value.Trim() != "0" : true)))
                                {
                                    foundEmpty = false;
                                    break;
                                }

                                if (!isAll && (String.IsNullOrEmpty(element.Value.Trim()) || (zeroBlank && element.Value.Trim() == "0")))
                                {
                                    foundEmpty = true;
                                    break;
                                }
                            }
                            // Checking specific fields
                            else
                            {
                                // tableFields are matched against element.Name, which includes any
                                // prefix, so they must be given as qualified names as written in
                                // the document.
                                if (isAll && fields.Contains(element.Name) && (!String.IsNullOrEmpty(element.Value.Trim()) && (zeroBlank ? element.Value.Trim() != "0" : true)))
                                {
                                    foundEmpty = false;
                                    break;
                                }

                                if (!isAll && fields.Contains(element.Name) && (String.IsNullOrEmpty(element.Value.Trim()) || (zeroBlank && element.Value.Trim() == "0")))
                                {
                                    foundEmpty = true;
                                    break;
                                }
                            }
                        }

                        if (foundEmpty)
                            rowsToDelete.Insert(0, row);
                    }
                }
            }

            // remove all nodes
            int repeatCount = repeatingTable.Count;
            // With LeaveFirstRow, deletion stops once one row would remain, counting every row in
            // the iterator. Example: with 4 rows all marked, rows 4, 3 and 2 are deleted and row 1
            // stays.
            bool leaveFirstRow = ((selectionOptions & RowSelectionOption.LeaveFirstRow) == RowSelectionOption.LeaveFirstRow);

            foreach (XPathNavigator row in rowsToDelete)
            {
                if (leaveFirstRow && repeatCount == 1)
                    break;

                row.DeleteSelf();
                repeatCount--;
            }
        }

        /// <summary>
        /// Prevents the first row in a repeating table from being deleting
        /// </summary>
        /// <param name="sender">Must be a deletion operation and have no row siblings</param>
        /// <param name="e"></param>
        /// <returns></returns>
        public static bool PreventFirstRowDeletion(object sender, XmlChangingEventArgs e)
        {
            // Only a delete whose old parent has no element children is cancelled. Every other
            // change returns false and is left to proceed.
            if (e.Operation == XmlOperation.Delete)
                if (e.OldParent.SelectChildren(XPathNodeType.Element).Count < 1)
                {
                    e.CancelableArgs.Cancel = true;
                    e.CancelableArgs.Message = "This row cannot be deleted";
                    e.CancelableArgs.MessageDetails = "The first row in this repeating table is not allowed to be deleted";
                    
                    return true;
                }

            return false;
        }

        /// <summary>
        /// Executes the given email submit connection instance after deleting any existing attachments to that email
        /// </summary>
        /// <remarks>
        /// This is required because InfoPath SUCKS and doesn't delete existing attachment files being processed for an email submit
        /// before using <see cref="EmailSubmitConnection.Execute"/>, which results in problems such as "unreferenced"
        /// temp attachments accumulating in your temp folder and increasing your xsn size (because xml files are being embedded
        /// when they shouldn't be). In the end, it defeats one of the *many* good points of InfoPath -- email submit
        /// that is supposed to be easy! :/
        /// </remarks>
        /// <param name="emailSubmitConnection"></param>
        public static void ExecuteEmailSubmit(DataConnection emailSubmitConnection)
        {
            // A null argument also ends in the ArgumentException below, not ArgumentNullException.
            EmailSubmitConnection email = emailSubmitConnection as EmailSubmitConnection;

            if (email == null)
                throw new ArgumentException("emailSubmitConnection must be of type EmailSubmitConnection");

            // Grab the attachment name and build the temp file path with it
            string attachmentName = email.AttachmentFileName.ToString();
            string tempPath = Path.GetTempPath();
            // GetTempPath ends with a directory separator, so plain concatenation builds the path.
            FileInfo attachmentFile = new FileInfo(tempPath + attachmentName);

            // Delete the attachment we are going to submit (stupid, wasteful, preventable, inefficient)
            if (attachmentFile.Exists)
                attachmentFile.Delete();

            // Email away!
            emailSubmitConnection.Execute();
        }
    }
}
