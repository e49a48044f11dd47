/*
 * Checks the static helpers in InfoPathHelpers.InfoPath on the sample form. These clear rows of
 * repeating tables by a combination of RowSelectionOption flags, cancel a delete on the Tags
 * group, spot the cancelled-submit message in a WebException, and run an email submit that writes
 * its attachment. Files adds the given rows at the start of my:Attachments in their given order.
 * Remaining joins what is left with bars, one entry per row, so a row's entry is its field texts
 * run together.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.XPath;
using InfoPathHelpers.InfoPath;
using Microsoft.Office.InfoPath;
using Xunit;
using Option = InfoPathHelpers.InfoPath.Helpers.RowSelectionOption;

namespace InfoPathHelpers.Tests
{
    public class HelpersTests
    {
        private readonly XmlFormHostItem _Form = Forms.OpenSample();
        private readonly FormContext _Context;

        public HelpersTests()
        {
            _Context = new FormContext(_Form);
        }

        /// <summary>Rows of my:File, each given as its my:FileName and my:FileSize values.</summary>
        private XPathNodeIterator Files(params string[] rows)
        {
            XPathNavigator attachments = _Context.SelectSingleNode("//my:Attachments");
            // Prepending in reverse leaves the rows in the order given; each row string splits at
            // its comma into name and size, either of which may be empty.
            foreach (string row in rows.Reverse())
            {
                string[] values = row.Split(',');
                attachments.PrependChild(string.Format("<my:File><my:FileName>{0}</my:FileName><my:FileSize>{1}</my:FileSize></my:File>", values[0], values[1]));
            }
            return _Context.Select("//my:File");
        }

        private string Remaining(string xPath)
        {
            return string.Join("|", _Context.Select(xPath).Cast<XPathNavigator>().Select(x => x.Value));
        }

        [Fact]
        public void ClearRepeatingTableByOption()
        {
            // Blanks removes only the row with both fields empty. AnyFieldBlank then drops b,
            // whose size is empty. All removes every row.
            Helpers.ClearRepeatingTable(Files("a,1", ",", "b,"), Option.Blanks);
            Assert.Equal("a1|b", Remaining("//my:File"));
            Helpers.ClearRepeatingTable(_Context.Select("//my:File"), Option.AnyFieldBlank);
            Assert.Equal("a1", Remaining("//my:File"));
            Helpers.ClearRepeatingTable(_Context.Select("//my:File"), Option.All);
            Assert.Equal(string.Empty, Remaining("//my:File"));

            // With ZeroCountsAsEmpty, a size of 0 counts as blank, so only the ",0" row goes; "a,"
            // and ",1" each have one filled field and stay.
            Helpers.ClearRepeatingTable(Files("a,", ",0", ",1"), Option.AllFieldsBlank | Option.ZeroCountsAsEmpty);
            Assert.Equal("a|1", Remaining("//my:File"));
            // The trailing field name limits the check to FileName, so the ",1" row goes and "a"
            // stays despite its empty size.
            Helpers.ClearRepeatingTable(_Context.Select("//my:File"), Option.AnyFieldBlank, "my:FileName");
            Assert.Equal("a", Remaining("//my:File"));
            // The new rows are prepended, giving b2, c3, a. LeaveFirstRow on its own clears every
            // row after the first, leaving b2.
            Helpers.ClearRepeatingTable(Files("b,2", "c,3"), Option.LeaveFirstRow);
            Assert.Equal("b2", Remaining("//my:File"));
            Helpers.ClearRepeatingTable(_Context.Select("//my:File"), Option.All);
            // Even when every row is blank, LeaveFirstRow keeps one row.
            Helpers.ClearRepeatingTable(Files(",", ","), Option.Blanks | Option.LeaveFirstRow);
            Assert.Equal(1, _Context.Select("//my:File").Count);
        }

        [Fact]
        public void ClearRepeatingTableOfOneColumnAndOfFields()
        {
            _Context.SelectSingleNode("//my:Orders").AppendChild("<my:Order><my:Product>Tea</my:Product></my:Order>");
            _Context.SelectSingleNode("//my:Tags").AppendChild("<my:Tag>red</my:Tag><my:Tag>0</my:Tag>");

            // For a group, the row's text is what is checked, so only Tea's Order survives. For
            // single-field Tag rows the value itself is checked, and with ZeroCountsAsEmpty both
            // the empty Tag and the "0" Tag go.
            Helpers.ClearRepeatingTable(_Context.Select("//my:Order"), Option.Blanks);
            Helpers.ClearRepeatingTable(_Context.Select("//my:Tag"), Option.Blanks | Option.ZeroCountsAsEmpty);

            Assert.Equal("Tea", Remaining("//my:Order"));
            Assert.Equal("red", Remaining("//my:Tag"));
        }

        [Fact]
        public void PreventFirstRowDeletion()
        {
            var lastRow = new XmlChangingEventArgs(XmlOperation.Delete, _Context.SelectSingleNode("//my:Tags"));
            var otherRow = new XmlChangingEventArgs(XmlOperation.Delete, _Context.SelectSingleNode("//my:Orders"));
            var change = new XmlChangingEventArgs(XmlOperation.ValueChange, _Context.SelectSingleNode("//my:Tags"));
            // The single Tag is removed before the calls. Then a delete event on Tags is cancelled
            // with a message, while a delete on Orders and a value change on Tags pass through
            // untouched.
            _Context.SelectSingleNode("//my:Tag").DeleteSelf();

            Assert.True(Helpers.PreventFirstRowDeletion(this, lastRow));
            Assert.True(lastRow.CancelableArgs.Cancel);
            Assert.Equal("This row cannot be deleted", lastRow.CancelableArgs.Message);
            Assert.False(Helpers.PreventFirstRowDeletion(this, otherRow));
            Assert.False(Helpers.PreventFirstRowDeletion(this, change));
            Assert.False(otherRow.CancelableArgs.Cancel || change.CancelableArgs.Cancel);
        }

        [Fact]
        public void WasSubmitCancelled()
        {
            // Only the message text tells a cancelled submit apart from another web error, and
            // null throws instead of returning false.
            Assert.True(Helpers.WasSubmitCancelled(new WebException("The form was not submitted because the action was canceled.")));
            Assert.False(Helpers.WasSubmitCancelled(new WebException("The server is down.")));
            Assert.Throws<ArgumentNullException>(() => Helpers.WasSubmitCancelled(null));
        }

        [Fact]
        public void ExecuteEmailSubmitReplacesAStaleAttachment()
        {
            // A file already sits where the attachment is written, so the submit must replace its
            // contents with the current form XML.
            string attachment = Path.Combine(Path.GetTempPath(), "Sample.xml");
            File.WriteAllText(attachment, "stale");
            _Context.SelectSingleNode("//my:Name").SetValue("ann@example.com");

            Helpers.ExecuteEmailSubmit(_Form.DataConnections["Email Submit"]);

            Assert.Contains("<my:Name>ann@example.com</my:Name>", File.ReadAllText(attachment));
            // The recipient comes from the my:Name field, which the adapter's To value names.
            Assert.Equal("ann@example.com", ((EmailSubmitConnection)_Form.DataConnections["Email Submit"]).SentTo);
            // A query connection that is not an email submit is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => Helpers.ExecuteEmailSubmit(_Form.DataSources["Help"].QueryConnection));
        }
    }
}
