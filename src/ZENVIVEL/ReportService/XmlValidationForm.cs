/*
 * Windows Forms window that shows an XML data file in an XmlTextBox and lists schema validation
 * errors from XmlValidation by line and column. The XML and XSD files come from the menu, the
 * panel buttons or the XmlFile and XSDFile setters. ValidateXMLFile runs only once both files are
 * known. Selecting an error row moves the text box caret to that position, and closing the form
 * asks the text box to delete its pretty-printed file.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using ZENVIVEL.ReportService.Controls;

namespace ZENVIVEL.ReportService {
	public class XmlValidationForm : System.Windows.Forms.Form {
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.MenuStrip mainMenu1;
		private System.Windows.Forms.ToolStripMenuItem menuFile;
		private System.Windows.Forms.ToolStripMenuItem menuXSDFile;
		private System.Windows.Forms.ToolStripMenuItem menuXML;
		private System.Windows.Forms.ToolStripMenuItem menuHelp;
		private System.Windows.Forms.ToolStripMenuItem menuAbout;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.ListView listValidationResult;
		private System.Windows.Forms.ColumnHeader columnErrorMsg;
		private System.Windows.Forms.ColumnHeader columnLine;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnOpenXSD;
		private System.Windows.Forms.Button btnOpenXML;
		private System.Windows.Forms.Label labelSchemaFile;
		private System.Windows.Forms.Label labelXMLFile;
		private System.Windows.Forms.ToolStripMenuItem menuValidate;
		private System.Windows.Forms.ColumnHeader columnColumn;
		private XmlTextBox xmlTextBox;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Replaced from xmlTextBox.XmlFile at validation time, so the text box's file is what gets
		/// checked.
		/// </summary>
		private string currentXMLFile;
		private string currentXSDFile;
		/// <summary>
		/// Folder of the last chosen file; each dialog opens there.
		/// </summary>
		private string _sLastOpenPath;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ToolStripSeparator menuItem6;
		private System.ComponentModel.IContainer components;

		public XmlValidationForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XmlValidationForm));
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.mainMenu1 = new System.Windows.Forms.MenuStrip();
			this.menuFile = new System.Windows.Forms.ToolStripMenuItem();
			this.menuXSDFile = new System.Windows.Forms.ToolStripMenuItem();
			this.menuXML = new System.Windows.Forms.ToolStripMenuItem();
			this.menuValidate = new System.Windows.Forms.ToolStripMenuItem();
			this.menuHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.menuAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnOpenXML = new System.Windows.Forms.Button();
			this.btnOpenXSD = new System.Windows.Forms.Button();
			this.labelXMLFile = new System.Windows.Forms.Label();
			this.labelSchemaFile = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.listValidationResult = new System.Windows.Forms.ListView();
			this.columnLine = new System.Windows.Forms.ColumnHeader();
			this.columnColumn = new System.Windows.Forms.ColumnHeader();
			this.columnErrorMsg = new System.Windows.Forms.ColumnHeader();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.xmlTextBox = new ZENVIVEL.ReportService.Controls.XmlTextBox ();
			this.menuItem6 = new System.Windows.Forms.ToolStripSeparator();
			this.mainMenu1.SuspendLayout();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuFile,
            this.menuHelp});
			this.mainMenu1.Location = new System.Drawing.Point(0, 0);
			this.mainMenu1.Name = "mainMenu1";
			this.mainMenu1.Size = new System.Drawing.Size(792, 25);
			this.mainMenu1.TabIndex = 6;
			// 
			// menuFile
			// 
			this.menuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuXSDFile,
            this.menuXML,
            this.menuItem6,
            this.menuValidate});
			this.menuFile.Name = "menuFile";
			this.menuFile.Size = new System.Drawing.Size(39, 21);
			this.menuFile.Text = "&File";
			// 
			// menuXSDFile
			// 
			this.menuXSDFile.Name = "menuXSDFile";
			this.menuXSDFile.Size = new System.Drawing.Size(153, 22);
			this.menuXSDFile.Text = "X&SD File";
			this.menuXSDFile.Click += new System.EventHandler(this.OpenXSDFile);
			// 
			// menuXML
			// 
			this.menuXML.Name = "menuXML";
			this.menuXML.Size = new System.Drawing.Size(153, 22);
			this.menuXML.Text = "X&ML File";
			this.menuXML.Click += new System.EventHandler(this.OpenXMLFile);
			// 
			// menuValidate
			// 
			this.menuValidate.Name = "menuValidate";
			this.menuValidate.Size = new System.Drawing.Size(153, 22);
			this.menuValidate.Text = "&Validate XML";
			this.menuValidate.Click += new System.EventHandler(this.ValidateXMLFileMenu);
			// 
			// menuHelp
			// 
			this.menuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuAbout});
			this.menuHelp.Name = "menuHelp";
			this.menuHelp.Size = new System.Drawing.Size(47, 21);
			this.menuHelp.Text = "&Help";
			// 
			// menuAbout
			// 
			this.menuAbout.Name = "menuAbout";
			this.menuAbout.Size = new System.Drawing.Size(111, 22);
			this.menuAbout.Text = "&About";
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(224)), ((System.Byte)(224)), ((System.Byte)(240)));
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.btnOpenXML);
			this.panel1.Controls.Add(this.btnOpenXSD);
			this.panel1.Controls.Add(this.labelXMLFile);
			this.panel1.Controls.Add(this.labelSchemaFile);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 25);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(792, 60);
			this.panel1.TabIndex = 0;
			// 
			// btnOpenXML
			// 
			this.btnOpenXML.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.btnOpenXML.BackColor = System.Drawing.SystemColors.Control;
			this.btnOpenXML.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.btnOpenXML.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenXML.Image")));
			this.btnOpenXML.Location = new System.Drawing.Point(735, 33);
			this.btnOpenXML.Name = "btnOpenXML";
			this.btnOpenXML.Size = new System.Drawing.Size(48, 20);
			this.btnOpenXML.TabIndex = 8;
			this.btnOpenXML.UseVisualStyleBackColor = false;
			this.btnOpenXML.Click += new System.EventHandler(this.OpenXMLFile);
			// 
			// btnOpenXSD
			// 
			this.btnOpenXSD.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.btnOpenXSD.BackColor = System.Drawing.SystemColors.Control;
			this.btnOpenXSD.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.btnOpenXSD.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenXSD.Image")));
			this.btnOpenXSD.Location = new System.Drawing.Point(735, 8);
			this.btnOpenXSD.Name = "btnOpenXSD";
			this.btnOpenXSD.Size = new System.Drawing.Size(48, 19);
			this.btnOpenXSD.TabIndex = 7;
			this.btnOpenXSD.UseVisualStyleBackColor = false;
			this.btnOpenXSD.Click += new System.EventHandler(this.OpenXSDFile);
			// 
			// labelXMLFile
			// 
			this.labelXMLFile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.labelXMLFile.BackColor = System.Drawing.Color.WhiteSmoke;
			this.labelXMLFile.Location = new System.Drawing.Point(144, 34);
			this.labelXMLFile.Name = "labelXMLFile";
			this.labelXMLFile.Size = new System.Drawing.Size(581, 18);
			this.labelXMLFile.TabIndex = 6;
			this.labelXMLFile.Text = "label4";
			// 
			// labelSchemaFile
			// 
			this.labelSchemaFile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.labelSchemaFile.BackColor = System.Drawing.Color.WhiteSmoke;
			this.labelSchemaFile.Location = new System.Drawing.Point(144, 9);
			this.labelSchemaFile.Name = "labelSchemaFile";
			this.labelSchemaFile.Size = new System.Drawing.Size(581, 17);
			this.labelSchemaFile.TabIndex = 5;
			this.labelSchemaFile.Text = "label3";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 9);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 17);
			this.label2.TabIndex = 1;
			this.label2.Text = "XSD Schema File:";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 34);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(124, 18);
			this.label1.TabIndex = 0;
			this.label1.Text = "XML Data File:";
			// 
			// listValidationResult
			// 
			this.listValidationResult.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
			this.listValidationResult.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnLine,
            this.columnColumn,
            this.columnErrorMsg});
			this.listValidationResult.FullRowSelect = true;
			this.listValidationResult.Location = new System.Drawing.Point(0, 86);
			this.listValidationResult.Name = "listValidationResult";
			this.listValidationResult.Size = new System.Drawing.Size(792, 138);
			this.listValidationResult.TabIndex = 3;
			this.listValidationResult.UseCompatibleStateImageBehavior = false;
			this.listValidationResult.View = System.Windows.Forms.View.Details;
			this.listValidationResult.SelectedIndexChanged += new System.EventHandler(this.listValidationResult_SelectedIndexChanged);
			// 
			// columnLine
			// 
			this.columnLine.Text = "Line";
			this.columnLine.Width = 50;
			// 
			// columnColumn
			// 
			this.columnColumn.Text = "Column";
			this.columnColumn.Width = 50;
			// 
			// columnErrorMsg
			// 
			this.columnErrorMsg.Text = "Error Message";
			this.columnErrorMsg.Width = 655;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
			this.label3.BackColor = System.Drawing.Color.LightSteelBlue;
			this.label3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label3.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.label3.Location = new System.Drawing.Point(0, 59);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(802, 25);
			this.label3.TabIndex = 4;
			this.label3.Text = "XML Validation Results";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label4
			// 
			this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
			this.label4.BackColor = System.Drawing.Color.LightSteelBlue;
			this.label4.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label4.ForeColor = System.Drawing.SystemColors.HotTrack;
			this.label4.Location = new System.Drawing.Point(0, 224);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(792, 24);
			this.label4.TabIndex = 5;
			this.label4.Text = "XML File";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// xmlTextBox
			// 
			this.xmlTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.xmlTextBox.Location = new System.Drawing.Point(1, 250);
			this.xmlTextBox.Name = "xmlTextBox";
			this.xmlTextBox.Size = new System.Drawing.Size(791, 207);
			this.xmlTextBox.TabIndex = 0;
			this.xmlTextBox.TabSpaces = 4;
			// 
			// menuItem6
			// 
			this.menuItem6.Name = "menuItem6";
			this.menuItem6.Size = new System.Drawing.Size(150, 6);
			// 
			// XmlValidationForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(792, 463);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.xmlTextBox);
			this.Controls.Add(this.listValidationResult);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.mainMenu1);
			this.MainMenuStrip = this.mainMenu1;
			this.Name = "XmlValidationForm";
			this.Text = "XML Validation";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.XmlValidationForm_FormClosed);
			this.mainMenu1.ResumeLayout(false);
			this.mainMenu1.PerformLayout();
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public Form parentform {
			set { this.Owner = value; }
		}
		public string XmlFile {
			set {
				currentXMLFile = value;
				this.labelXMLFile.Text = currentXMLFile;
				// Unlike XSDFile, this setter also loads the file into the text box.
				xmlTextBox.OpenXMLFile(currentXMLFile);
				toolTip1.SetToolTip(labelXMLFile, currentXMLFile);
			}
		}
		public string XSDFile {
			set {
				currentXSDFile = value;
				this.labelSchemaFile.Text = currentXSDFile;
				toolTip1.SetToolTip(labelSchemaFile, currentXSDFile);
			}
		}
		private void OpenXSDFile(object sender, System.EventArgs e) {
			string xsdFile = GetFileDialog("Open Schema File", "XSD Schema files (*.xsd)|*.xsd");
			// Cancelling the dialog keeps the previous schema.
			if (xsdFile != null){
				currentXSDFile = xsdFile;
				this.labelSchemaFile.Text = currentXSDFile;
			}
		}
		private void OpenXMLFile(object sender, System.EventArgs e){
			// A cancelled dialog stores null here; ValidateXMLFile reads the file back from
			// xmlTextBox before using it.
			currentXMLFile = GetFileDialog("Open XML Data File", "XML Data files (*.xml)|*.xml");
			if (currentXMLFile != null){
				xmlTextBox.OpenXMLFile(currentXMLFile);
				this.labelXMLFile.Text = currentXMLFile;
			}
		}
		private void ValidateXMLFileMenu(object sender, System.EventArgs e) {
			ValidateXMLFile();
		}
		private void listValidationResult_SelectedIndexChanged(object sender, System.EventArgs e) {
			ListView.SelectedListViewItemCollection listItems = ((ListView)sender).SelectedItems;
			foreach (ListViewItem item in listItems) {
				// Sub-items 0 and 1 hold the line and column written by ValidateXMLFile; a zero in
				// either leaves the caret where it is.
				int line = Int32.Parse(item.SubItems[0].Text);
				int column = Int32.Parse(item.SubItems[1].Text);
				xmlTextBox.Focus();
				if (line > 0 && column > 0) {
					xmlTextBox.Goto(line, column);
				}
				((ListView)sender).Focus();	// focus back
			}
		}
		private string GetFileDialog(String sTitle, String sFilter) {
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Title = sTitle;
			dialog.InitialDirectory = _sLastOpenPath;
			dialog.Filter = sFilter;
			dialog.FilterIndex = 1;
			// Restores the process's current directory after the dialog closes, so choosing a file
			// does not change it.
			dialog.RestoreDirectory = true;

			if (dialog.ShowDialog() == DialogResult.OK) {
				_sLastOpenPath = System.IO.Path.GetDirectoryName(dialog.FileName);
				return dialog.FileName;
			}

			return null;
		}
		public void ValidateXMLFile() {
			currentXMLFile = xmlTextBox.XmlFile;
			if (currentXMLFile != null && currentXSDFile != null) {
				XmlValidation validation = new XmlValidation();
				validation.Validate(currentXMLFile, currentXSDFile);

				// Old results are cleared only when a validation actually runs.
				this.listValidationResult.Items.Clear();
				foreach (XmlValidation.XmlValidationError error in validation.ErrorCollection) {
					ListViewItem item = new ListViewItem();
					item.Text = error.Line.ToString();
					item.SubItems.Add(error.Column.ToString());
					item.SubItems.Add(error.Error);
					this.listValidationResult.Items.Add(item);
				}

				if (listValidationResult.Items.Count > 0) {
					// Selecting the first row raises SelectedIndexChanged, which moves the caret
					// to that error.
					listValidationResult.Items[0].Selected = true;	// select first item to highlight
				}
			}
		}
		private void XmlValidationForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e) {
			// Removes the text box's pretty-printed copy of the shown file when the window closes.
			xmlTextBox.DeletePrettyXMLFile(xmlTextBox.XmlFile);
		}
	}
}
