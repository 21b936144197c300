/*
 * A user control that shows an XML file in a rich text box, with buttons to reindent, save, print
 * and search it. OpenXMLFile reformats the given file into a temporary copy and loads it. That
 * copy becomes currentXmlFile, which reindenting rewrites and saving offers as the default name.
 * PrettyPrintXML is the shared step: it writes the XML indented by _nTabSpaces into a memory
 * stream, expands tabs, and returns the writer. Goto and SearchText select text in the box and
 * share the last-highlight fields.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing.Printing;
using ZENVIVEL.LogService;

namespace ZENVIVEL.ReportService.Controls
{
	public class XmlTextBox : System.Windows.Forms.UserControl
	{
		#region Instance Variables

		/// <summary>
		/// File name of last xml opened
		/// </summary>
		private string currentXmlFile;


		/// <summary>
		/// Indent width used for reformatting. It follows numericUpDownIndent, whose designer
		/// settings give a range of 0 to 8 and a starting value of 4.
		/// </summary>
		private int _nTabSpaces = 4;

		/// <summary>
		/// Record where the last row was highlighted
		/// </summary>
		private int	iCurHilighted = -1;


		/// <summary>
		/// Length of the last highlight. When both this and iCurHilighted are -1, nothing has been
		/// highlighted yet and Goto has nothing to restore; SearchText also writes this length.
		/// </summary>
		private int	iCurHilightedLen = -1;

		private System.Windows.Forms.Button btnSearch;
		private System.Windows.Forms.Button btnPrint;
		private System.Windows.Forms.Button btnGoto;
		private System.Windows.Forms.Button btn_Save;
		private System.Windows.Forms.CheckBox checkPrettyPrintBox;
		private System.Windows.Forms.CheckBox checkWordWrapBox;
		private System.Windows.Forms.RichTextBox MyrichTextBox;
		private System.Windows.Forms.PictureBox pictureBoxIndent;
		/// <summary>
		/// Search text box which holds the text to be search and highlighted.
		/// </summary>
		private System.Windows.Forms.TextBox SearchTxtBox;
		private System.Windows.Forms.NumericUpDown numericUpDownIndent;

		#endregion

		#region Event Handlers

		/// <summary>
		/// All this does is set the number of spaces to indent
		/// when doing the reformatting.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void numericUpDownIndent_ValueChanged(object sender, System.EventArgs e)
		{
			// The new width takes effect only at the next reformat or save; the text already shown
			// keeps its indentation until then.
			_nTabSpaces = System.Convert.ToInt32(numericUpDownIndent.Value);
		}

		/// <summary>
		/// Turn wordwrap on/off in the rich text box.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void checkWordWrapBox_CheckedChanged(object sender, System.EventArgs e)
		{
			MyrichTextBox.WordWrap = checkWordWrapBox.Checked;
		}


		/// <summary>
		/// Query location and format to save to and then do the save.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btn_save_click(object sender, System.EventArgs e)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "Rich Text Format (*.rtf)|*.rtf|Plain Text (*.xml)|*.xml";
			// Filter index 2 makes XML the default choice. RTF saves keep the box's formatting;
			// any other choice is written as UTF-8 text and then reindented.
			saveFileDialog.FilterIndex = 2;
			saveFileDialog.RestoreDirectory = true;
			saveFileDialog.AddExtension = true;
			saveFileDialog.FileName =currentXmlFile;

			DialogResult result = saveFileDialog.ShowDialog();
			if (result == DialogResult.OK)
			{
				// The extension is taken without its dot and upper-cased, so "report.Rtf" gives
				// "RTF"; every other extension goes down the XML path.
				string extension = System.IO.Path.GetExtension(saveFileDialog.FileName).ToUpper().Substring(1);
				if (extension == "RTF")
				{
					MyrichTextBox.SaveFile(saveFileDialog.FileName,RichTextBoxStreamType.RichText);
				}
				else
				{
					// The text is first written as UTF-8 so that PrettyPrintXML can read it back
					// from the same path. Swapping "utf-16" for "utf-8" keeps any encoding
					// declaration in the text matching the bytes written.
					FileStream fs = new FileStream(saveFileDialog.FileName,FileMode.Create);
					//create buffer to save xml file
					Byte[] buffer = new Byte[MyrichTextBox.Text.Length * 3];
					//replace utf-16 to utf-8
					string strTmp = MyrichTextBox.Text.Replace("utf-16","utf-8");
					UTF8Encoding utf8 = new UTF8Encoding();
					// nLength is the real encoded byte count, and only that many bytes of the
					// buffer are written.
					int nLength = utf8.GetBytes(strTmp,0,strTmp.Length,buffer,0);
					fs.Write(buffer,0,nLength);
					fs.Flush();
					fs.Close();
					XmlTextWriter tw = null;
					//format xml file
					if (PrettyPrintXML(saveFileDialog.FileName,ref tw,Encoding.UTF8))
					{
						// On success the file is overwritten with the indented bytes.
						// PrettyPrintXML left the stream at position 0, so Read starts from its
						// beginning. On failure the plain UTF-8 text saved above stays on disk.
						fs = new FileStream(saveFileDialog.FileName,FileMode.Create);
						buffer = new byte[tw.BaseStream.Length];
						tw.BaseStream.Read(buffer,0,(int)tw.BaseStream.Length);
						fs.Write(buffer,0,(int)tw.BaseStream.Length);
						fs.Flush();
						fs.Close();
						tw.Close();
					}
				}
			}

		}

		private void btnPrint_Click(object sender, System.EventArgs e)
		{
			// Prints the current contents of the text box, not the file on disk, with a title on
			// every page and a page-number footer.
			XmlPrinter print = new XmlPrinter();
			print.Context = GetXmlText();

			print.Title = "XML data";
			print.TitleType =XmlPrinter.TitleTypeEnum.AllPage;
			print.TitleFont = new Font("Arial", 12, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
			print.Font = new Font("Arial",10,System.Drawing.FontStyle.Regular,GraphicsUnit.Pixel);
			print.FooterType = XmlPrinter.FooterTypeEnum.OnlyPageNum;
			print.FooterFormat = "Page {0}";
			print.Print();
		}
		/// <summary>
		/// The user has requested that we reformat the xml with the current indentation,
		/// this function calls the reformat.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void btnGoto_Click(object sender, System.EventArgs e)
		{
			ReFormatWithTab();
		}
		#endregion //Event Handlers

		#region Constructor

		/// <summary>
		/// Default Constructor
		/// </summary>
		public XmlTextBox()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Picks up the up-down control's designer starting value, 4.
			_nTabSpaces = System.Convert.ToInt32(numericUpDownIndent.Value);

		}

		/// <summary>
		/// Read-only property to return the current xml file name
		/// </summary>
		public string XmlFile
		{
			get {return currentXmlFile;}
		}



		/// <summary>
		/// Read/Write Property to set the number of spaces to indent.
		/// </summary>
		public int TabSpaces
		{
			get {return _nTabSpaces;}
			// Setting this does not move numericUpDownIndent, so the next change to that control
			// overwrites the value.
			set {_nTabSpaces = value;}
		}
		#endregion

		#region Windows Generated Code
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XmlTextBox));
            this.btnPrint = new System.Windows.Forms.Button();
            this.btnGoto = new System.Windows.Forms.Button();
            this.btnSearch = new System.Windows.Forms.Button();
            this.SearchTxtBox = new System.Windows.Forms.TextBox();
            this.checkPrettyPrintBox = new System.Windows.Forms.CheckBox();
            this.checkWordWrapBox = new System.Windows.Forms.CheckBox();
            this.MyrichTextBox = new System.Windows.Forms.RichTextBox();
            this.numericUpDownIndent = new System.Windows.Forms.NumericUpDown();
            this.pictureBoxIndent = new System.Windows.Forms.PictureBox();
            this.btn_Save = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownIndent)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIndent)).BeginInit();
            this.SuspendLayout();
            // 
            // btnPrint
            // 
            this.btnPrint.Image = ((System.Drawing.Image)(resources.GetObject("btnPrint.Image")));
            this.btnPrint.Location = new System.Drawing.Point(293, 4);
            this.btnPrint.Name = "btnPrint";
            this.btnPrint.Size = new System.Drawing.Size(25, 25);
            this.btnPrint.TabIndex = 34;
            this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click);
            // 
            // btnGoto
            // 
            this.btnGoto.Image = ((System.Drawing.Image)(resources.GetObject("btnGoto.Image")));
            this.btnGoto.Location = new System.Drawing.Point(235, 4);
            this.btnGoto.Name = "btnGoto";
            this.btnGoto.Size = new System.Drawing.Size(25, 25);
            this.btnGoto.TabIndex = 33;
            this.btnGoto.Click += new System.EventHandler(this.btnGoto_Click);
            // 
            // btnSearch
            // 
            this.btnSearch.Image = ((System.Drawing.Image)(resources.GetObject("btnSearch.Image")));
            this.btnSearch.Location = new System.Drawing.Point(329, 4);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(27, 25);
            this.btnSearch.TabIndex = 32;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // SearchTxtBox
            // 
            this.SearchTxtBox.Location = new System.Drawing.Point(363, 6);
            this.SearchTxtBox.Name = "SearchTxtBox";
            this.SearchTxtBox.Size = new System.Drawing.Size(100, 20);
            this.SearchTxtBox.TabIndex = 31;
            this.SearchTxtBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SearchTxtBox_KeyUp);
            // 
            // checkPrettyPrintBox
            // 
            this.checkPrettyPrintBox.Checked = true;
            this.checkPrettyPrintBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkPrettyPrintBox.Enabled = false;
            this.checkPrettyPrintBox.Location = new System.Drawing.Point(91, 4);
            this.checkPrettyPrintBox.Name = "checkPrettyPrintBox";
            this.checkPrettyPrintBox.Size = new System.Drawing.Size(79, 25);
            this.checkPrettyPrintBox.TabIndex = 30;
            this.checkPrettyPrintBox.Text = "Pretty Print";
            // 
            // checkWordWrapBox
            // 
            this.checkWordWrapBox.Checked = true;
            this.checkWordWrapBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkWordWrapBox.Location = new System.Drawing.Point(6, 4);
            this.checkWordWrapBox.Name = "checkWordWrapBox";
            this.checkWordWrapBox.Size = new System.Drawing.Size(82, 25);
            this.checkWordWrapBox.TabIndex = 29;
            this.checkWordWrapBox.Text = "Word Wrap";
            this.checkWordWrapBox.CheckedChanged += new System.EventHandler(this.checkWordWrapBox_CheckedChanged);
            // 
            // MyrichTextBox
            // 
            this.MyrichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MyrichTextBox.Location = new System.Drawing.Point(0, 32);
            this.MyrichTextBox.Name = "MyrichTextBox";
            this.MyrichTextBox.Size = new System.Drawing.Size(499, 147);
            this.MyrichTextBox.TabIndex = 28;
            this.MyrichTextBox.Text = "";
            // 
            // numericUpDownIndent
            // 
            this.numericUpDownIndent.Location = new System.Drawing.Point(200, 6);
            this.numericUpDownIndent.Maximum = new decimal(new int[] {
            8,
            0,
            0,
            0});
            this.numericUpDownIndent.Name = "numericUpDownIndent";
            this.numericUpDownIndent.Size = new System.Drawing.Size(32, 20);
            this.numericUpDownIndent.TabIndex = 35;
            this.numericUpDownIndent.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.numericUpDownIndent.ValueChanged += new System.EventHandler(this.numericUpDownIndent_ValueChanged);
            // 
            // pictureBoxIndent
            // 
            this.pictureBoxIndent.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBoxIndent.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxIndent.Image")));
            this.pictureBoxIndent.Location = new System.Drawing.Point(176, 4);
            this.pictureBoxIndent.Name = "pictureBoxIndent";
            this.pictureBoxIndent.Size = new System.Drawing.Size(57, 25);
            this.pictureBoxIndent.TabIndex = 36;
            this.pictureBoxIndent.TabStop = false;
            // 
            // btn_Save
            // 
            this.btn_Save.Image = ((System.Drawing.Image)(resources.GetObject("btn_Save.Image")));
            this.btn_Save.Location = new System.Drawing.Point(266, 4);
            this.btn_Save.Name = "btn_Save";
            this.btn_Save.Size = new System.Drawing.Size(25, 25);
            this.btn_Save.TabIndex = 37;
            this.btn_Save.Click += new System.EventHandler(this.btn_save_click);
            // 
            // XmlTextBox
            // 
            this.Controls.Add(this.btn_Save);
            this.Controls.Add(this.numericUpDownIndent);
            this.Controls.Add(this.pictureBoxIndent);
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.btnGoto);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.SearchTxtBox);
            this.Controls.Add(this.checkPrettyPrintBox);
            this.Controls.Add(this.checkWordWrapBox);
            this.Controls.Add(this.MyrichTextBox);
            this.Name = "XmlTextBox";
            this.Size = new System.Drawing.Size(499, 164);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownIndent)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIndent)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion //Windows Generated Code

        #region Xml File Open and Save Functionality

        /// <summary>
        /// Takes the file as input and returns a xml text writer object , which has the properly formatted XML.
        /// </summary>
        /// <param name="argFilePath"></param>
        /// <param name="argTextWriter"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public bool PrettyPrintXML(string argFilePath, ref XmlTextWriter argTextWriter,Encoding encoding)
        {
            bool Result = false;
            XmlTextReader tr = null;
            try
            {
                // With XmlResolver set to null, the reader does not fetch external resources such
                // as a referenced DTD. MoveToContent skips the declaration, comments and
                // whitespace to reach the root element.
                tr = new XmlTextReader(argFilePath);
                tr.XmlResolver = null;
                tr.MoveToContent();
                // Dropping the source's whitespace nodes leaves the writer's own indentation as
                // the only layout.
                tr.WhitespaceHandling = WhitespaceHandling.None;
                System.IO.MemoryStream fs = new MemoryStream();
                argTextWriter = new XmlTextWriter(fs,encoding);

                argTextWriter.Formatting = Formatting.Indented;
                argTextWriter.Indentation=_nTabSpaces;

                argTextWriter.WriteStartDocument();
                // The root's name, namespace and attributes are written here. The reader then steps
                // past the root start tag, and WriteNode copies each following node up to the root's
                // end tag, which closes this element.
                argTextWriter.WriteStartElement(tr.Prefix, tr.LocalName, tr.NamespaceURI);
                argTextWriter.WriteAttributes(tr, false);
                fs.Seek(0, SeekOrigin.Begin);

                tr.MoveToContent();
                tr.ReadStartElement();
                //loop through xml
                while (!tr.EOF)
                {
                    argTextWriter.WriteNode(tr,false);
                }
                //Read the ouput of above operation.
                tr.Close();
                argTextWriter.Flush();

                // GetBuffer returns the stream's internal array, which can be longer than the
                // data, so the loop below stops at fs.Length.
                byte[] xodata = fs.GetBuffer();
                
                // ndata is sized to hold the copy even if every byte is a tab to expand.
                byte[] ndata = new byte[fs.Length * Math.Max(_nTabSpaces, 1)];


                //      \t and \r\n If required can be added to this code.
                byte BSpace = (byte)' ';
                byte BTab = (byte)'\t';

                // kn is the write position in ndata, and each tab becomes _nTabSpaces spaces. With
                // 4, "a\tb" puts 'a' at 0 and spaces at 1 to 4, then kn becomes 1 + 4 - 1 + 1 = 5
                // and 'b' lands at 5. With 0 the tab is dropped, because kn does not move.
                int kn = 0;
                //Finds all Tabs and strips them out, replacing them with spaces.
                for (int l = 0; l < fs.Length; l++)
                {
                    if (BTab != xodata[l])
                    {
                        ndata[kn] = xodata[l];
                    }
                    else
                    {
                        for (int sp = 0; sp < _nTabSpaces; sp++)
                        {
                            ndata[kn + sp] = BSpace;
                        }
                        kn = kn + _nTabSpaces - 1;
                    }
                    kn = kn + 1;
                }
                // The expanded bytes overwrite the stream from its start, the stream is cut to
                // their length, and the position is reset to 0 so callers read the result from
                // the beginning through argTextWriter.BaseStream.
                argTextWriter.BaseStream.Seek(0, SeekOrigin.Begin);
                argTextWriter.BaseStream.Write(ndata, 0, kn);
                argTextWriter.BaseStream.SetLength(kn);
                argTextWriter.BaseStream.Seek(0, SeekOrigin.Begin);
                Result = true;
            }
            catch (Exception exec)
            {
                if (tr != null)
                    tr.Close();

                // Any failure, such as a null or missing path or malformed XML, shows a message
                // box and returns false. argTextWriter may then be null or a partly written
                // writer.
                System.Windows.Forms.MessageBox.Show(exec.Message, "Exception thrown");
            }
            return Result;
        }


        /// <summary>
        /// This method takes a xml file name opens it and prints the formatted xml.
        /// </summary>
        /// <param name="sXmlFile"></param>
        public void OpenXMLFile(string sXmlFile)
        {
            //get a temporary file
            string tempFile = Path.GetTempFileName().Replace(".tmp", "") + "Pretty.xml";
            // A null name does nothing. Otherwise the reformatted XML is written as UTF-8 to a
            // temp path built from GetTempFileName, with ".tmp" removed and "Pretty.xml" added.
            // That temp file, not sXmlFile, becomes currentXmlFile for later reformatting and
            // saving.
            if (sXmlFile != null)
            {
                XmlTextWriter tw = null;
                if (PrettyPrintXML(sXmlFile, ref tw, Encoding.UTF8))
                {
                    FileStream fs = new FileStream(tempFile, FileMode.Create);
                    Char[] data = new Char[tw.BaseStream.Length];
                    StreamReader sr = new StreamReader(tw.BaseStream, Encoding.UTF8);
                    int length = sr.Read(data, 0, data.Length);
                    sr.Close();
                    StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                    sw.Write(data, 0, length);
                    sw.Close();
                    fs.Close();
                    tw.Close();
                    // Set only after the copy has been written, so a failed pretty print leaves
                    // the previous file name and text unchanged.
                    currentXmlFile = tempFile;
                    MyrichTextBox.LoadFile(tempFile, RichTextBoxStreamType.PlainText);
                }
            }
        }
        #endregion
        #region Misc Functions needed to make the control work.

        /// <summary>
        /// Get called when the user has requested that we reformat the xml with the current indentation.
        /// 
        /// </summary>
        private void ReFormatWithTab()
        {
            XmlTextWriter xmlWriter=null;
            // Before any OpenXMLFile call, currentXmlFile is null; PrettyPrintXML then fails
            // inside its own try, shows its message, and nothing changes. The file is read fully
            // into memory before it is deleted and rewritten, because the same path is both source
            // and target.
            if (PrettyPrintXML(currentXmlFile,ref xmlWriter,Encoding.UTF8))
            {
                Char[] data = new Char[xmlWriter.BaseStream.Length];
                StreamReader textReader = new StreamReader(xmlWriter.BaseStream, Encoding.UTF8);
                int length = textReader.Read(data, 0, data.Length);
                textReader.Close();
				
                // If the old copy cannot be deleted, the text box keeps its current contents.
                if (! DeletePrettyXMLFile(currentXmlFile))
                {
                    xmlWriter.Close();
                    return;
                }
				
                FileStream fStream = new FileStream(currentXmlFile,FileMode.Create);
                StreamWriter sw = new StreamWriter(fStream,Encoding.UTF8);

                sw.Write(data,0,length);
                sw.Close();
                fStream.Close();
                MyrichTextBox.LoadFile(currentXmlFile,RichTextBoxStreamType.PlainText);
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Takes the row and column info of an error in the xml file to show, and
        /// highlights the specified row and column.
        /// </summary>
        /// <param name="line">Row to show or jump to</param>
        /// <param name="column">Column to show</param>
        /// <returns>returns the index of the given position in the text</returns>
        public int Goto (int line,int column)
        {
            string	text = MyrichTextBox.Text;
            int		index = 0;
			
            if (line > MyrichTextBox.Lines.Length) 
            {
                line = MyrichTextBox.Lines.Length;
            }

            // use the line parameter to travel all the lines to get the index 
            // of given line...
            for (int i=1; i < line; i++) 
            {
                int next = text.IndexOf("\n", index + 1);
                if (next == -1)
                    break;
                index = next;
            }

            // use the column parameter to travel accross all characters
            // on required row to get the index of given column..
            if (line > 1)
            {
                MyrichTextBox.SuspendLayout();

                // The previous highlight is set back to black in the control's base font style
                // before the new one is recorded.
                if(iCurHilighted != -1 && iCurHilightedLen != -1)
                {


                    MyrichTextBox.Select(iCurHilighted, iCurHilightedLen);
                    FontStyle currentFontStyle = MyrichTextBox.Font.Style;					
                    MyrichTextBox.SelectionColor = Color.Black;
                    MyrichTextBox.SelectionFont = new Font(MyrichTextBox.Font, currentFontStyle);
                }
                iCurHilightedLen = CalculateSelectionLength(index + column);
                iCurHilighted = index + column;

                // Select required text.....
                MyrichTextBox.Select(index + column, CalculateSelectionLength(index + column));
				
                // highlight the text.......
                FontStyle newFontStyle = MyrichTextBox.Font.Style ^ FontStyle.Bold;
                // XOR toggles bold relative to the control's font, so a bold base font gives a
                // highlight that is not bold.
                Font sFont = new Font(MyrichTextBox.Font, newFontStyle);
                MyrichTextBox.SelectionColor = Color.Red;
                MyrichTextBox.SelectionFont = sFont;

                MyrichTextBox.ResumeLayout();
            }
            else
            {
                MyrichTextBox.Select(index + column - 1, CalculateSelectionLength(index + column));	
            }
            // The start of the selection, the given position.
            return line > 1 ? index + column : index + column - 1;
        }

        /// <summary>
        /// Calculates the length of the text to select at the given position.
        /// If the character before the index is '<', the selection runs up to the next '>'.
        /// Otherwise it runs up to the closing quote of the next attribute value.
        /// In all other cases, it will return 1.
        /// </summary>
        /// <param name="index">Note: It refers to the index of the character just right behind the target string..</param>
        /// <returns></returns>
        private int CalculateSelectionLength(int index)
        {
            // Example in "<a>\n<b x=\"1\"/>" with index 7, the 'x': the character before is a
            // space, and '=' is found at 8. The quote search starts at 10, past the opening quote
            // that follows '=', and finds 11, so the length is 11 - 7 + 1 = 5, covering x="1".
            int temp = -1;
            int len= 1;


            if(MyrichTextBox.Text[index - 1] == '<')
            {
                temp = MyrichTextBox.Text.IndexOf('>',index);
                if(temp != -1)
                {
                    len = temp - index;
                }
            }
            else 
            {
                temp = MyrichTextBox.Text.IndexOf('=', index);
                if(temp != -1)
                {
                    temp = MyrichTextBox.Text.IndexOf('\"',temp + 2);
                    if(temp != -1)
                    {
                        len = temp - index + 1;
                    }
                }
            }
            // If no '>' is found, or no '=' and closing quote, the length stays 1.
            return len;
        }

        /// <summary>
        /// This method returns the text in the richText box.
        /// </summary>
        /// <returns></returns>
        public string GetXmlText()
        {
            return MyrichTextBox.Text;
        }

        /// <summary>
        /// This method is called when the user hits the search button or 'r'.
        /// this method search for the text typed into the text box and highlights 
        /// the text if found.
        /// </summary>
        private void SearchText()
        {
            int pos = 0;
            // The search starts one past the current selection start, but not past the end of the
            // text, so searching again moves to the next match. When there is no further match,
            // Find returns -1 and the selection stays where it is.
            if (MyrichTextBox.SelectionStart != -1)
            {
                pos = Math.Min(MyrichTextBox.SelectionStart + 1, MyrichTextBox.TextLength);
            }

            int end = MyrichTextBox.Find(SearchTxtBox.Text, pos, RichTextBoxFinds.None);

            if (end != -1)
            {
               
                MyrichTextBox.SuspendLayout();
                // Only the length field is updated here; iCurHilighted keeps the start last set by
                // Goto, and the match is selected without any color change.
                iCurHilightedLen = SearchTxtBox.Text.Length;

                // Focus moves to the text box so that the selection is visible.
                MyrichTextBox.Focus();
                MyrichTextBox.Select(end, iCurHilightedLen);
                
                MyrichTextBox.ResumeLayout();
            }
        }

        /// <summary>
        /// the pretty printed xml is temperorajily changed into a file this method
        /// deletes it. (clean up) Returns false if the file cannot be deleted.
        /// </summary>
        /// <param name="argXmlFile"></param>
        /// <returns></returns>
        public bool DeletePrettyXMLFile(string argXmlFile)
        {
            bool Result = true;
            try
            {
                // A missing file counts as deleted and returns true. Only I/O and access errors
                // return false; other exception types are not caught here.
                if (File.Exists(argXmlFile))
                {
                    File.Delete(argXmlFile);
                }
            }
            catch (System.IO.IOException err)
            {

                Logger.Write(string.Format("Cannot delete {0}:Access is denied.{1}",XmlFile,err.Message), Logger.LogLevel.Information, this.GetType());
                Result = false;
            }
            catch (UnauthorizedAccessException err)
            {
                Logger.Write(err.Message, Logger.LogLevel.Information, this.GetType());
                Result = false;
            }
            return Result;
        }
        #endregion		

        /// <summary>
        /// This method is called when the user hits the enter key in the SearchTextBox,
        /// its basically a short cut to calling the SearchText method from within the box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SearchTxtBox_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Enter is handled when the key is released.
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                SearchText();
            }
        }

        /// <summary>
        /// This function is provided to implement the same short cut as IE.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyPress(System.Windows.Forms.KeyPressEventArgs e)
        {
            // The typed character is cast to a byte before it is compared with 'r'.
            if ((byte)e.KeyChar == Convert.ToByte('r'))
            {
                SearchText();
            }
        }
        /// <summary>
        /// Calls the Search Text function.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSearch_Click(object sender, System.EventArgs e)
        {
            SearchText();
        }
    }
}
