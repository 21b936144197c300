using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;

namespace ZENVIVEL.ReportService
{
	public class ReportDocUtil
	{
		#region "logo name"
		/// <summary>
		/// Report document parameters containing unique logo names
		/// </summary>
		private const string leftLogoName = "{CDDM_LOGOS.left_logo}";
		private const string rightLogoName = "{CDDM_LOGOS.right_logo}";
		#endregion
		#region "properties"
		private int leftMargin = -1;
		private int topMargin = -1;
		private int rightMargin = -1;
		private int bottomMargin = -1;
		private int pageWidth = -1;
		private int pageHeight = -1;
		private int maxPages = -1;
		#endregion

		private ReportDocument reportDocument;
		private ReportObjects reportObjects;
		private CrystalDecisions.Shared.PageMargins pageMargins;

		#region "constructors"
		public ReportDocUtil()
		{ }
		public ReportDocUtil(ref ReportDocument rptDoc)
		{
			this.ReportDocument = rptDoc;
		}
		#endregion

		//properties:
		public ReportDocument ReportDocument
		{
			get
			{
				return reportDocument;
			}
			set
			{
				if (value != null)
				{
					reportDocument = value;
					reportObjects = this.reportDocument.ReportDefinition.ReportObjects;
					try
					{
						pageMargins = this.reportDocument.PrintOptions.PageMargins;
					}
					catch
					{
					}
				}
			}
		}

		//public methods:
		//Bitmap from Crystal Reports defaults to the upper left corner and Crystal sizes the
		//bitmap to fit the placeholder for the bitmap. To keep the aspect ratio, resize the placeholder
		public void AdjustLogos(ImageHolder imageLeft, ImageHolder imageRight)
		{
			if (reportDocument != null && reportObjects != null)
			{
				for (int j = 0; j < reportObjects.Count; j++)
				{
					try
					{
						if (reportObjects[j].Kind == ReportObjectKind.PictureObject)
						{
							BlobFieldObject blobFieldObject = reportObjects[j] as BlobFieldObject;
							DatabaseFieldDefinition dbFieldDef = blobFieldObject.DataSource;
							if (dbFieldDef.FormulaName == leftLogoName)
							{
								if((imageLeft == null) || (imageLeft.Width == -1) )
								{
									reportObjects[j].Width = 1;
									reportObjects[j].Height = 1;
								}
								else if(imageLeft != null && imageLeft.Width > 1)
								{

									double wFactor = (double)imageLeft.Width / (double)imageLeft.Height;//get width and height from database
									double bFactor = (double)reportObjects[j].Width / (double)reportObjects[j].Height;//get width and height from report
									int oldWidth = reportObjects[j].Width;
									int oldHeight = reportObjects[j].Height;

									if (wFactor > bFactor)
									{
										try
										{
											reportObjects[j].Height = (int)((oldHeight / wFactor) * bFactor);
										}
										catch
										{
											reportObjects[j].Height = (int)((oldHeight / wFactor) * bFactor);
										}
									}
									else
									{
										try
										{
											reportObjects[j].Width = (int)((oldWidth * (wFactor / bFactor)));
										}
										catch
										{
											reportObjects[j].Width = (int)((oldWidth * (wFactor / bFactor)));
										}
									}
								}
							}
							else if (dbFieldDef.FormulaName == rightLogoName)
							{
								if ((imageRight == null) || (imageRight.Width == -1))
								{
									reportObjects[j].Width = 1;
									reportObjects[j].Height = 1;
								}
								else if (imageRight != null && imageRight.Width > 1)
								{
									double wFactor = (double)imageRight.Width / (double)imageRight.Height;//get width and height from database
									double bFactor = (double)reportObjects[j].Width / (double)reportObjects[j].Height;//get width and height from report

									if (wFactor > bFactor)
									{
										reportObjects[j].Height = (int)((reportObjects[j].Height / wFactor) * bFactor);
									}
									else
									{
										int width = reportObjects[j].Width;
										try
										{
											reportObjects[j].Width = (int)((width * (wFactor / bFactor)));
										}
										catch
										{
											reportObjects[j].Width = (int)((width * (wFactor / bFactor)));
										}
										int left = reportObjects[j].Left + width - reportObjects[j].Width;
										try
										{
											reportObjects[j].Left = left;
										}
										catch
										{
											reportObjects[j].Left = left;
										}
									}
								}
							}
						}
						else if (reportObjects[j].Kind == ReportObjectKind.SubreportObject)
						{
							SubreportObject subreportObject = reportObjects[j] as SubreportObject;
							ReportDocUtil rptDocUtil = new ReportDocUtil();
							try
							{
								rptDocUtil.ReportDocument = subreportObject.OpenSubreport(subreportObject.SubreportName);
								rptDocUtil.AdjustLogos(imageLeft, imageRight);
							}
							catch
							{ }
						}
					}
					catch { }
				}
			}
		}


		//margins:
		public int LeftMargin
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					leftMargin = pageMargins.leftMargin;
				}
				return leftMargin;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageMargins.leftMargin = value;
					reportDocument.PrintOptions.ApplyPageMargins(pageMargins);
				}
			}
		}
		public int TopMargin
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					topMargin = pageMargins.topMargin;
				}
				return topMargin;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageMargins.topMargin = value;
					reportDocument.PrintOptions.ApplyPageMargins(pageMargins);
				}
			}
		}
		public int RightMargin
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					rightMargin = pageMargins.rightMargin;
				}
				return rightMargin;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageMargins.rightMargin = value;
					reportDocument.PrintOptions.ApplyPageMargins(pageMargins);
					
				}
			}
		}
		public int BottomMargin
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					bottomMargin = pageMargins.bottomMargin;
				}
				//NOTE: there is no message from crystal for the bottom margin,
				//only the page height, which is calculated by using the content section height and the average
				//height of the closing section. In other words, bottom margin = page height - top margin - content section height
				//changing the bottom margin can be done by changing the length of the closing section of the report
				return bottomMargin;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageMargins.bottomMargin = value;
					reportDocument.PrintOptions.ApplyPageMargins(pageMargins);
				}
			}
		}

		//page dimensions:
		public int PageWidth
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageWidth = reportDocument.PrintOptions.PageContentWidth + this.LeftMargin + this.RightMargin;
				}
				return pageWidth;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageWidth = value;
					//NOTE: page width is not settable in Crystal XI
				}
			}
		}
		public int PageHeight
		{
			get
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageHeight = reportDocument.PrintOptions.PageContentHeight + this.TopMargin + this.BottomMargin;
				}
				return pageHeight;
			}
			set
			{
				if (reportDocument != null && reportObjects != null)
				{
					pageHeight = value;
				}
			}
		}

		//number of pages 
		public int MaxPages
		{
			get
			{
				if (reportDocument != null)
				{
					maxPages = reportDocument.FormatEngine.GetLastPageNumber(new ReportPageRequestContext());
				}
				return maxPages;
			}
		}
	}

}
