/*
 * Exercises CustomTaskPane on the sample form by reading back, in order, the script calls it sends
 * to the HTML task pane window. Each test opens its own form and context. In these tests, building
 * a pane adds two calls: one for the buttons and one for Body visibility. That is why later
 * assertions start at index 2. The static methods that write the default page and help file are
 * checked by comparing what they stream into memory with what they save to a temporary folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Office.InfoPath;
using Xunit;

namespace InfoPathHelpers.Tests
{
    public class CustomTaskPaneTests
    {
        private readonly XmlFormHostItem _Form = Forms.OpenSample();
        private readonly FormContext _Context;

        public CustomTaskPaneTests()
        {
            _Context = new FormContext(_Form);
        }

        /// <summary>
        /// Reaches the list of scripts recorded by the first task pane's window; assertions compare
        /// its entries by position, so every call a pane makes shifts the indexes after it.
        /// </summary>
        private List<string> Scripts
        {
            get { return ((mshtml.HTMLWindow2Class)((HtmlTaskPane)_Form.TaskPanes[0]).HtmlWindow).Scripts; }
        }

        [Fact]
        public void StartsWithButtonsAndFollowsThePane()
        {
            // With these arguments the pane asks for GenerateButtons(false) and starts hidden, as
            // the asserts below show.
            var pane = new CustomTaskPane(_Context, false, true);

            Assert.Equal(new[] { "GenerateButtons(false)", "ToggleVisibility('Body', true)" }, Scripts);
            Assert.False(pane.IsVisible);
            pane.Show();
            Assert.True(pane.IsVisible && _Form.TaskPanes[0].Visible);
            pane.Hide();
            Assert.False(pane.IsVisible);
            // Show and Hide add no script calls, so this second pane's button call is the third
            // entry; with its defaults it asks for GenerateButtons(true).
            new CustomTaskPane(_Context);
            Assert.Equal("GenerateButtons(true)", Scripts[2]);
        }

        [Fact]
        public void SetHelpFromTheHelpDataSource()
        {
            var pane = new CustomTaskPane(_Context);
            // The same Name navigator is reused so that the pane built with false below can be
            // compared on an identical node.
            XPathNavigator name = _Context.SelectSingleNode("//my:Name");

            pane.SetHelp(_Form.ViewInfos[0], name);
            pane.SetHelp(_Form.ViewInfos[0], _Context.SelectSingleNode("//my:Age"));
            // The button overload looks up the help by the clicked control's id; btnAdd has an
            // entry and btnOther does not.
            pane.SetHelp(new ClickedEventArgs("btnAdd"));
            pane.SetHelp(new ClickedEventArgs("btnOther"));
            // This pane adds its two start-up calls at indexes 6 and 7, and its answer for Name
            // lands at index 8 as the fallback text, unlike the first pane's answer at index 2.
            new CustomTaskPane(_Context, false).SetHelp(_Form.ViewInfos[0], name);

            Assert.Equal("SetHelp('Your name', 'Type your \"full\" name.\\nAs on your passport.')", Scripts[2]);
            Assert.Equal("SetHelp('No help available', 'There is currently no help available for this item.')", Scripts[3]);
            Assert.Equal("SetHelp('Add a file', 'Attaches a file to the form.')", Scripts[4]);
            // Age, btnOther and the pane built with false all get the same fallback title and
            // message, so indexes 5 and 8 must equal index 3.
            Assert.Equal(Scripts[3], Scripts[5]);
            Assert.Equal(Scripts[3], Scripts[8]);
        }

        [Fact]
        public void RefreshErrorsEscapesThem()
        {
            var pane = new CustomTaskPane(_Context);
            var errors = new FormErrorCollection();
            // The message holds an apostrophe, a backslash and a CR/LF pair, which must all come
            // out escaped inside the single-quoted script argument.
            errors.Add(new FormError(_Context.SelectSingleNode("//my:Name"), "Can't be \\ empty\r\n", ""));
            errors.Add(new FormError(_Context.SelectSingleNode("//my:Age"), "Too old", ""));

            pane.RefreshErrors(errors);
            pane.UseHelpTitlesForValidationErrors = true;
            pane.RefreshErrors(errors);

            // Each RefreshErrors sends ClearErrors first and then one AddError per error. Example:
            // Can't becomes Can\'t, one backslash becomes two, and CR/LF becomes \r\n. Once help
            // titles are used, Name shows its help title, while Age has no help and keeps its node
            // name, each followed by a colon.
            Assert.Equal(new[] { "ClearErrors()", "AddError('Name:', 'Can\\'t be \\\\ empty\\r\\n')", "AddError('Age:', 'Too old')", "ClearErrors()", "AddError('Your name:', 'Can\\'t be \\\\ empty\\r\\n')", "AddError('Age:', 'Too old')" }, Scripts.GetRange(2, 6));
        }

        [Fact]
        public void SectionTogglesAndWidth()
        {
            var pane = new CustomTaskPane(_Context);

            // Each section toggle also sends a call for the rule line after it. Hiding Navigation
            // hides Rule1, showing Help shows Rule1 again, and hiding ValidationErrors hides
            // Rule2.
            pane.ShowNavigation = false;
            pane.ShowHelp = true;
            pane.ShowValidationErrors = false;
            pane.NavigationMaxWidth = 120;

            Assert.False(pane.ShowNavigation || pane.ShowValidationErrors);
            Assert.Equal(120, pane.NavigationMaxWidth);
            Assert.Equal(new[] { "ToggleVisibility('Navigation', false)", "ToggleVisibility('Rule1', false)", "ToggleVisibility('Help', true)", "ToggleVisibility('Rule1', true)", "ToggleVisibility('ValidationErrors', false)", "ToggleVisibility('Rule2', false)", "SetMaxWidth('Navigation', 120)" }, Scripts.GetRange(2, 7));
        }

        [Fact]
        public void DefaultFilesComeOutOfTheAssembly()
        {
            var page = new MemoryStream();
            var help = new MemoryStream();
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            // The two getters write the embedded default content into the given streams, which
            // then serve as the expected bytes for the saved files.
            CustomTaskPane.GetDefaultTaskPaneFile(page);
            CustomTaskPane.GetDefaultHelpFile(help);
            // The existing Help.xml is ten bytes longer than the default content, so the byte
            // comparison below shows that saving replaces and truncates the file, not just writes
            // over its start.
            File.WriteAllBytes(folder + "\\Help.xml", new byte[help.Length + 10]);
            CustomTaskPane.SaveDefaultHelpFile(folder);
            CustomTaskPane.SaveDefaultTaskPaneFile(folder);

            string html = System.Text.Encoding.UTF8.GetString(page.ToArray());
            // The page must contain every section id and every script function the pane calls, or
            // the calls checked in the other tests would fail in the window.
            foreach (string part in new[] { "id=\"Body\"", "id=\"Navigation\"", "id=\"Rule1\"", "id=\"Help\"", "id=\"Rule2\"", "id=\"ValidationErrors\"", "function GenerateButtons(", "function ToggleVisibility(", "function SetMaxWidth(", "function ClearErrors(", "function AddError(", "function SetHelp(" })
            {
                Assert.Contains(part, html);
            }
            var document = new XmlDocument();
            document.Load(new MemoryStream(help.ToArray()));
            // The help file must use the shape the pane reads: view help keyed by a context
            // attribute with a Title, and button help keyed by controlId with a Message.
            Assert.NotNull(document.SelectSingleNode("/Root/View[@name]/Help[@context]/Title"));
            Assert.NotNull(document.SelectSingleNode("/Root/Buttons/ButtonHelp[@controlId]/Message"));
            // Windows-style path code: on Linux the file is named "{folder}\Help.xml", beside the folder
            Assert.Equal(help.ToArray(), File.ReadAllBytes(folder + "\\Help.xml"));
            Assert.Equal(page.ToArray(), File.ReadAllBytes(folder + "\\CustomTaskPane.html"));
        }
    }
}
