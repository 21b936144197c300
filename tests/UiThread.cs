using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ReportService.Tests
{
    /// <summary>Runs a host's message loop while a call runs on a worker thread, and answers its dialogs.</summary>
    internal static class UiThread
    {
        /// <summary>Shows host, runs call on a worker thread and answer beside it, and closes host when call returns.</summary>
        public static void Run(Form host, Action call, Action answer = null)
        {
            Exception error = null;
            host.Shown += (sender, e) =>
            {
                if (answer != null)
                    new Thread(() => answer()) { IsBackground = true }.Start();
                new Thread(() =>
                {
                    try { call(); }
                    catch (Exception ex) { error = ex; }
                    host.BeginInvoke(new MethodInvoker(host.Close));
                }).Start();
            };
            Application.Run(host);
            if (error != null)
                throw error;
        }

        /// <summary>Waits for an open form titled title and runs action on it on its thread.</summary>
        public static Form WaitFor(string title, Action<Form> action, Func<Form, bool> which = null)
        {
            for (int i = 0; i < 200; i++)
            {
                Form form = null;
                try { form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title && (which == null || which(f))); }
                catch (InvalidOperationException) { }
                if (form != null)
                {
                    Thread.Sleep(300);
                    form.Invoke(new MethodInvoker(() => action(form)));
                    return form;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("No window titled " + title);
        }

        /// <summary>Types fileName into the file dialog titled title and accepts it.</summary>
        public static void FillFileDialog(string title, string fileName)
        {
            WaitFor(title, form =>
            {
                Control[] all = Descendants(form).ToArray();
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                all.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save" || b.Text.Replace("&", "") == "Open").PerformClick();
            });
        }

        public static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Descendants(child))
                    yield return grandChild;
            }
        }
    }
}
