/*
 * Drives the report viewer container's toolbar against the PDF viewer and checks the Go to Page
 * dialog's input checks. Button finds toolbar items by text, including items inside drop-down
 * buttons, and the tests click them on the UI thread while helper threads answer the dialogs the
 * clicks open. Page numbers read from the viewer are zero-based, while the dialog takes one-based
 * numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AxAcroPDFLib;
using Xunit;
using ZENVIVEL.ReportService;

namespace ReportService.Tests
{
    public class ToolbarTests
    {
        /// <summary>
        /// Looks in the container's single ToolStrip, covering both top-level items and the entries
        /// of drop-down buttons such as the zoom list; Single throws if no item or more than one
        /// item has the text.
        /// </summary>
        internal static ToolStripItem Button(ReportViewerContainer container, string text)
        {
            ToolStrip toolStrip = container.Controls.OfType<ToolStrip>().Single();
            return toolStrip.Items.Cast<ToolStripItem>().Concat(toolStrip.Items.OfType<ToolStripDropDownButton>().SelectMany(zoom => zoom.DropDownItems.Cast<ToolStripItem>()))
                .Single(item => item.Text == text);
        }

        /// <summary>
        /// Buttons must be disabled until a report is shown, then move the active viewer's page and
        /// zoom.
        /// </summary>
        [Fact]
        public void Toolbar_DrivesTheActiveViewer()
        {
            PreviewTests.UseViewerType("PDF");
            using (SampleSet sample = new SampleSet())
            using (Form host = new Form())
            using (ReportServiceImp service = new ReportServiceImp())
            {
                service.SetForm(host);
                ReportViewerContainer container = PreviewTests.Container(service);
                string export = Path.Combine(sample.Folder, "toolbar.txt");
                UiThread.Run(host, () =>
                {
                    PreviewTests.OnUi(host, () => Assert.False(Button(container, "Next Page").Enabled || Button(container, "Export").Enabled));
                    service.PreviewReport(sample.Config, sample.DataCopy());
                    AxAcroPDF pdf = null;
                    PreviewTests.OnUi(host, () =>
                    {
                        pdf = UiThread.Descendants(container.MdiChildren[0]).OfType<AxAcroPDF>().Single();
                        Assert.True(Button(container, "Next Page").Enabled && Button(container, "Export").Enabled);
                        Button(container, "Next Page").PerformClick();
                        // CurrentPage is zero-based: Next goes from 0 to 1, Last to 2 on the
                        // three-page report, and First back to 0.
                        Assert.Equal(1, pdf.CurrentPage);
                        Button(container, "Last Page").PerformClick();
                        Assert.Equal(2, pdf.CurrentPage);
                        Button(container, "First Page").PerformClick();
                        Assert.Equal(0, pdf.CurrentPage);
                        Button(container, "200%").PerformClick();
                        Assert.Equal(200, pdf.ZoomPercent);
                        Button(container, "Page Width").PerformClick();
                        // Page Width is expected to set the zoom to 150.
                        Assert.Equal(150, pdf.ZoomPercent);
                    });

                    // The dialog is modal, so its answerer runs on its own thread, and Join waits
                    // until it has entered page 3.
                    Thread answer = new Thread(() => UiThread.WaitFor("Go to Page", form =>
                    {
                        UiThread.Descendants(form).OfType<TextBox>().Single().Text = "3";
                        ((GotoPageForm)form).AcceptButton.PerformClick();
                    }));
                    answer.Start();
                    PreviewTests.OnUi(host, () => Button(container, "Go to Page").PerformClick());
                    answer.Join();
                    // Entering 3 selects zero-based page 2.
                    Assert.Equal(2, pdf.CurrentPage);

                    // The Export file dialog is answered with a text file in the sample folder,
                    // whose content is checked after the host closes.
                    answer = new Thread(() => UiThread.FillFileDialog("Export", export));
                    answer.Start();
                    PreviewTests.OnUi(host, () => Button(container, "Export").PerformClick());
                    answer.Join();

                    PreviewTests.OnUi(host, () => Button(container, "XML Data").PerformClick());
                    Form owner = null;
                    // The XML Data button must open an "XML Validation" form owned by the
                    // container.
                    UiThread.WaitFor("XML Validation", form => { owner = form.Owner; form.Close(); });
                    Assert.Same(container, owner);
                    PreviewTests.OnUi(host, () => container.Close());
                });
                Assert.Contains("Falcon 1", File.ReadAllText(export));
            }
        }

        [Theory]
        [InlineData("", "Page number is invalid.")]
        [InlineData("0", "Page number must be 1 or greater.")]
        public void GotoPageForm_RefusesAnEmptyOrZeroPage(string page, string message)
        {
            // An empty entry and a zero entry must each show their message and keep the dialog
            // open until a valid page is given.
            using (GotoPageForm form = new GotoPageForm())
            {
                string shown = null;
                // The test runs once the dialog is shown, so its controls exist and the modal loop
                // is running.
                form.Shown += (sender, e) =>
                {
                    UiThread.Descendants(form).OfType<TextBox>().Single().Text = page;
                    new Thread(() =>
                    {
                        UiThread.WaitFor("Go to Page", box =>
                        {
                            // The message box shares the dialog's title, so the filter excludes
                            // the dialog itself; the message text is read from the box's private
                            // msgbox_text field.
                            shown = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box) as string;
                            box.Close();
                        }, box => box != form);
                        // Once the message is closed, a valid 12 is entered on the dialog's own
                        // thread and accepted.
                        form.Invoke(new MethodInvoker(() =>
                        {
                            UiThread.Descendants(form).OfType<TextBox>().Single().Text = "12";
                            form.AcceptButton.PerformClick();
                        }));
                    }).Start();
                    // This first accept uses the invalid entry and triggers the message box.
                    form.AcceptButton.PerformClick();
                };
                // The refused entry did not close the dialog; only the later 12 does, returning
                // OK.
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Equal(message, shown);
                Assert.Equal(12, form.GotoPage);
            }
        }
    }
}
