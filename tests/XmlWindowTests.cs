/*
 * Drives the XML viewer, printer and validation controls inside real WinForms message loops and
 * checks the text, selection and files they produce. Most tests write temporary XML or schema
 * files with Write, open them in a control, and click buttons located by name through Find.
 * WithTextBox hosts an XmlTextBox in a form and runs the test body once the form is shown, so
 * control handles exist. Modal dialogs are answered from a background thread through UiThread
 * helpers, which are started before the click that opens the dialog. Printing is checked by
 * comparing PrintTests output with a snapshot taken earlier.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZENVIVEL.ReportService;
using ZENVIVEL.ReportService.Controls;

namespace ReportService.Tests
{
    public class XmlWindowTests
    {
        /// <summary>
        /// Root "wells" holds any number of "well" elements whose depth attribute must be
        /// xs:double, so a depth such as "x1" fails validation.
        /// </summary>
        private const string Schema = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"wells\"><xs:complexType><xs:sequence>" +
            "<xs:element name=\"well\" maxOccurs=\"unbounded\"><xs:complexType><xs:attribute name=\"depth\" type=\"xs:double\" /></xs:complexType></xs:element>" +
            "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        private static string Write(string name, string text)
        {
            // The GUID in "N" format (32 hex digits) keeps files from different tests apart; name
            // is only the suffix, usually the extension.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>Runs body on an XmlTextBox in a shown form.</summary>
        private static void WithTextBox(Action<XmlTextBox> body)
        {
            using (Form form = new Form())
            {
                XmlTextBox box = new XmlTextBox();
                form.Controls.Add(box);
                Exception error = null;
                // Closing the form at the end of the handler is what lets Application.Run return.
                form.Shown += (sender, e) =>
                {
                    // Failures are caught here instead of escaping the message loop, then rethrown
                    // after Run returns so xunit reports them.
                    try { body(box); }
                    catch (Exception ex) { error = ex; }
                    form.Close();
                };
                Application.Run(form);
                if (error != null)
                    throw error;
            }
        }

        private static T Find<T>(Control parent, string name) where T : Control
        {
            // With a null name, the first descendant of type T is returned; First throws if
            // nothing matches.
            return UiThread.Descendants(parent).OfType<T>().First(control => name == null || control.Name == name);
        }

        [Fact]
        public void XmlTextBox_ReindentsWithTheWidthChosenAndExpandsTabs()
        {
            WithTextBox(box =>
            {
                // With the default width, each level is indented four spaces and the tab becomes
                // four spaces; the é must survive the round trip and the saved file must hold no
                // NUL.
                box.OpenXMLFile(Write(".xml", "<wells name=\"n\"><well depth=\"1\"><note>a\tb \u00e9</note></well></wells>"));

                Assert.Equal(new[] { "<?xml version=\"1.0\" encoding=\"utf-8\"?>", "<wells name=\"n\">", "    <well depth=\"1\">", "        <note>a    b \u00e9</note>", "    </well>", "</wells>" },
                    box.GetXmlText().Split('\n'));
                Assert.DoesNotContain('\0', File.ReadAllText(box.XmlFile));

                // After the width is set to 2 and btnGoto is clicked, the indentation is redone:
                // in both the shown text and the file, depth 1 gets two spaces and depth 2 gets
                // four.
                Find<NumericUpDown>(box, null).Value = 2;
                Find<Button>(box, "btnGoto").PerformClick();

                Assert.Equal("  <well depth=\"1\">", box.GetXmlText().Split('\n')[2]);
                Assert.Equal("    <note>a    b \u00e9</note>", File.ReadAllLines(box.XmlFile)[3]);
                Assert.DoesNotContain('\0', File.ReadAllText(box.XmlFile));
                Assert.True(box.DeletePrettyXMLFile(box.XmlFile));
                Assert.False(File.Exists(box.XmlFile));

                // With width 0 there is no indentation and the tab disappears entirely; Skip(2)
                // drops the declaration and "<wells>".
                Find<NumericUpDown>(box, null).Value = 0;
                box.OpenXMLFile(Write(".xml", "<wells><note>a\tb</note></wells>"));

                Assert.Equal(new[] { "<note>ab</note>", "</wells>" }, box.GetXmlText().Split('\n').Skip(2));
            });
        }

        [Fact]
        public void XmlTextBox_GotoSelectsTheAttributeOrTagAtAPosition()
        {
            WithTextBox(box =>
            {
                box.OpenXMLFile(Write(".xml", "<wells><well depth=\"1\" /><well depth=\"2\" /></wells>"));
                RichTextBox text = Find<RichTextBox>(box, null);

                Assert.Equal(57, box.Goto(3, 11));
                Assert.Equal("depth=\"1\"", text.SelectedText);
                box.Goto(4, 6);
                // Column 6 is the "w" of the tag name, so the whole tag content between < and > is
                // selected.
                Assert.Equal("well depth=\"2\" /", text.SelectedText);
                box.Goto(1, 3);
                Assert.Equal(2, text.SelectionStart);
            });
        }

        [Fact]
        public void XmlTextBox_SavesAsXmlOrRtfAndSearchesOn()
        {
            string xmlOut = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            string rtfOut = Path.ChangeExtension(xmlOut, ".rtf");
            // A long non-ASCII line checks that saving keeps it whole on one line.
            string note = new string('\u4e95', 300);
            WithTextBox(box =>
            {
                box.OpenXMLFile(Write(".xml", "<wells><well depth=\"1\" /><well depth=\"2\" /><note>" + note + "</note></wells>"));
                Find<NumericUpDown>(box, null).Value = 2;
                RichTextBox text = Find<RichTextBox>(box, null);
                Find<TextBox>(box, "SearchTxtBox").Text = "well depth";
                Find<Button>(box, "btnSearch").PerformClick();
                int first = text.SelectionStart;
                // A second search continues after the current match and selects the next
                // occurrence.
                Find<Button>(box, "btnSearch").PerformClick();
                Assert.Equal(text.Text.IndexOf("well depth", first + 1), text.SelectionStart);
                Assert.Equal("well depth", text.SelectedText);

                foreach (string output in new[] { xmlOut, rtfOut })
                {
                    // The filler thread must start before the click, because the Save As dialog
                    // blocks the UI thread; the XML file holds the lines and the .rtf file holds
                    // RTF.
                    new Thread(() => UiThread.FillFileDialog("Save As", output)).Start();
                    Find<Button>(box, "btn_Save").PerformClick();
                }
            });

            // The width of 2 chosen earlier is still applied when saving; Skip(2) drops the
            // declaration and root.
            Assert.Equal(new[] { "  <well depth=\"1\" />", "  <well depth=\"2\" />", "  <note>" + note + "</note>" }, File.ReadAllLines(xmlOut).Skip(2).Take(3));
            Assert.StartsWith(@"{\rtf", File.ReadAllText(rtfOut));
        }

        [Fact]
        public void XmlPrinter_PrintsTheTitleAndPageNumberOnEveryPage()
        {
            // Comparing with this snapshot makes Printed return only this job, and Single checks
            // that there is exactly one.
            string[] before = PrintTests.PrintedBefore();
            XmlPrinter printer = new XmlPrinter();
            // 150 lines are enough to need more than one page.
            printer.Context = string.Join("\n", Enumerable.Range(1, 150).Select(i => "<line number=\"" + i + "\" />"));
            printer.Title = "XML data";
            printer.TitleType = XmlPrinter.TitleTypeEnum.AllPage;
            printer.FooterType = XmlPrinter.FooterTypeEnum.OnlyPageNum;
            printer.FooterFormat = "Page {0}";

            printer.Print();

            string[] pages = PrintTests.Printed(before, 1).Single();
            Assert.True(pages.Length > 1);
            for (int i = 0; i < pages.Length; i++)
            {
                Assert.StartsWith("XML data", pages[i]);
                Assert.Contains("Page " + (i + 1), pages[i]);
            }
            Assert.Contains("number=\"150\"", pages.Last());
        }

        [Fact]
        public void XmlValidationForm_ListsEveryErrorAndHighlightsTheOneChosen()
        {
            using (XmlValidationForm form = new XmlValidationForm())
            {
                form.Shown += (sender, e) =>
                {
                    form.XSDFile = Write(".xsd", Schema);
                    form.XmlFile = Write(".xml", "<wells>" + string.Concat(Enumerable.Range(1, 20).Select(i => "<well depth=\"x" + i + "\" />")) + "</wells>");
                    // The open-schema dialog is cancelled, and the test then expects validation to
                    // use the XSDFile set above.
                    new Thread(() => UiThread.WaitFor("Open Schema File", dialog => UiThread.Descendants(dialog).OfType<Button>().First(b => b.Text == "Cancel").PerformClick())).Start();
                    Find<Button>(form, "btnOpenXSD").PerformClick();
                    form.ValidateXMLFile();
                    ListView list = Find<ListView>(form, null);
                    RichTextBox text = Find<RichTextBox>(form, null);

                    Assert.Equal(Enumerable.Range(3, 20).Select(line => line.ToString()), list.Items.Cast<ListViewItem>().Select(item => item.Text));
                    Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.Equal("11", item.SubItems[1].Text));
                    Assert.Contains("x20", list.Items[19].SubItems[2].Text);
                    Assert.Equal("depth=\"x1\"", text.SelectedText);
                    // Changing the selected row moves the highlight to that error's attribute.
                    list.Items[0].Selected = false;
                    list.Items[19].Selected = true;
                    Assert.Equal("depth=\"x20\"", text.SelectedText);
                    form.Close();
                };
                Application.Run(form);
            }
        }

        [Fact]
        public void XmlValidation_LetsGoOfBothFilesEvenWhenTheXmlIsBroken()
        {
            // good is well-formed but fails the schema; broken is unclosed and cannot be parsed.
            string xsd = Write(".xsd", Schema), good = Write(".xml", "<wells><well depth=\"x\" /></wells>"), broken = Write(".xml", "<wells><well>");

            new XmlValidation().Validate(good, xsd);
            Assert.ThrowsAny<System.Xml.XmlException>(() => new XmlValidation().Validate(broken, xsd));

            // Opening with FileShare.None fails while any handle is still open, so this proves
            // that Validate released the files, even after it threw.
            foreach (string file in new[] { xsd, good, broken })
                new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
