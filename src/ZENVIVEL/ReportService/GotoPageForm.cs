/*
 * Modal page-number dialog. The text box takes at most three characters and its key filter lets
 * only digits and backspace through. OK accepts a whole number of 1 or more and closes with
 * DialogResult.OK, while Cancel or Escape closes with DialogResult.Cancel. GotoPage reads the
 * entered number or sets the box's text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ZENVIVEL.ReportService
{
    public  class GotoPageForm : Form
    {
        private IContainer components;

        private Label labelGotoPage;
        private TextBox textBoxGotoPage;
        private Button buttonOK;
        private Button buttonCancel;
 
        public GotoPageForm()
        {
            InitializeComponent();
        }

        private void txtGotoPage_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Backspace is let through so entries can be deleted; every other non-digit is
            // swallowed by setting Handled.
            if (e.KeyChar == '\b')
                return;

            if (e.KeyChar < '0' || e.KeyChar > '9')
            {
                e.Handled = true;
            }
        }

        public int GotoPage
        {
            get
            {
                int _gotoPage;
                // A failed parse leaves 0 in the out value, so an empty or unreadable box reads as
                // 0.
                int.TryParse(textBoxGotoPage.Text.Trim(), out _gotoPage);
                return _gotoPage;
            }
            set
            {
                textBoxGotoPage.Text = value.ToString();
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            int gotoPage = 0;
            if (textBoxGotoPage.Text.Length == 0 || !int.TryParse(textBoxGotoPage.Text.Trim(), out gotoPage))
            {
                MessageBox.Show(this, "Page number is invalid.", "Go to Page", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (gotoPage < 1)
            {
                MessageBox.Show(this, "Page number must be 1 or greater.", "Go to Page", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }  

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelGotoPage = new System.Windows.Forms.Label();
            this.textBoxGotoPage = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelGotoPage
            // 
            this.labelGotoPage.AutoSize = true;
            this.labelGotoPage.Location = new System.Drawing.Point(13, 24);
            this.labelGotoPage.Name = "labelGotoPage";
            this.labelGotoPage.Size = new System.Drawing.Size(64, 13);
            this.labelGotoPage.TabIndex = 0;
            this.labelGotoPage.Text = "Go to Page:";
            // 
            // textBoxGotoPage
            // 
            this.textBoxGotoPage.Location = new System.Drawing.Point(83, 21);
            this.textBoxGotoPage.MaxLength = 3;
            this.textBoxGotoPage.Name = "textBoxGotoPage";
            this.textBoxGotoPage.Size = new System.Drawing.Size(100, 20);
            this.textBoxGotoPage.TabIndex = 1;
            this.textBoxGotoPage.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtGotoPage_KeyPress);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(198, 19);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(198, 48);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // GotoPageForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(285, 79);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.textBoxGotoPage);
            this.Controls.Add(this.labelGotoPage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GotoPageForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Go to Page";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
