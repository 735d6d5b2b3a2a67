// Replacement for FlexCel.XlsAdapter.XlsFile, handing on to ClosedXML (and to Open XML for the picture fill of comments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using FlexCel.Core;

namespace FlexCel.XlsAdapter
{
	/// <summary>
	/// An xlsx workbook. Rows, columns and sheets are numbered from 1.
	/// </summary>
	public class XlsFile
	{
		static readonly XNamespace	m_nsVml		="urn:schemas-microsoft-com:vml";
		static readonly XNamespace	m_nsOffice	="urn:schemas-microsoft-com:office:office";
		static readonly XNamespace	m_nsExcel	="urn:schemas-microsoft-com:office:excel";

		XLWorkbook											m_wbBook;
		IXLWorksheet										m_wsActive;
		bool												m_bAllowOverwritingFiles;
		readonly Dictionary<IXLComment, TImageProperties>	m_dictCommentProperties=new Dictionary<IXLComment, TImageProperties>();

		/// <summary>
		/// No workbook yet: Open gives one.
		/// </summary>
		public XlsFile()
		{
			m_bAllowOverwritingFiles=true;
		}

		public XlsFile(string p_strFilePath) : this()
		{
			Load(new XLWorkbook(p_strFilePath));
		}

		public XlsFile(Stream p_sData, bool p_bAllowOverwritingFiles)
		{
			m_bAllowOverwritingFiles=p_bAllowOverwritingFiles;
			Open(p_sData);
		}

		/// <summary>
		/// The data are copied, since ClosedXML reads its source again when it saves and the caller
		/// may close the stream.
		/// </summary>
		public void Open(Stream p_sData)
		{
			MemoryStream msData=new MemoryStream();
			p_sData.CopyTo(msData);
			msData.Position=0;
			Load(new XLWorkbook(msData));
		}

		public int ActiveSheet
		{
			get => m_wsActive.Position;
			set => m_wsActive=m_wbBook.Worksheet(value);
		}

		public string ActiveSheetByName
		{
			get => m_wsActive.Name;
			set => m_wsActive=m_wbBook.Worksheet(value);
		}

		/// <summary>
		/// The last row of the active sheet that holds a value.
		/// </summary>
		public int RowCount => m_wsActive.LastRowUsed(XLCellsUsedOptions.Contents)?.RowNumber() ?? 0;

		public TFlxFormat GetDefaultFormat => new TFlxFormat();

		/// <summary>
		/// The cell's value: null when empty, string, double (dates and times as their serial
		/// number), bool, or a TFormula holding what the formula last gave.
		/// </summary>
		public object GetCellValue(int p_nRow, int p_nCol)
		{
			IXLCell cCell=m_wsActive.Cell(p_nRow, p_nCol);
			object objValue=GetValue(cCell.Value);
			if(cCell.HasFormula)
				return new TFormula("="+cCell.FormulaA1, objValue);
			return objValue;
		}

		/// <summary>
		/// The cell's value as it is shown, with its number format.
		/// </summary>
		public string GetStringFromCell(int p_nRow, int p_nCol)
		{
			return m_wsActive.Cell(p_nRow, p_nCol).GetFormattedString();
		}

		/// <summary>
		/// Writes null (empties the cell), a string, an int, a double or a DateTime; the cell keeps
		/// its format.
		/// </summary>
		public void SetCellValue(int p_nRow, int p_nCol, object p_objValue)
		{
			IXLCell cCell=m_wsActive.Cell(p_nRow, p_nCol);
			switch(p_objValue)
			{
				case null:
					cCell.Value=Blank.Value;
					break;
				case string strValue:
					cCell.Value=strValue;
					break;
				case int nValue:
					cCell.Value=nValue;
					break;
				case double dValue:
					cCell.Value=dValue;
					break;
				case DateTime dtValue:
					cCell.Value=dtValue;
					break;
				default:
					throw new ArgumentException($"Cannot write a {p_objValue.GetType().Name} in a cell", nameof(p_objValue));
			}
		}

		/// <summary>
		/// Deletes the cells of the range; with full-height columns the columns themselves go, and
		/// those on the right move left.
		/// </summary>
		public void DeleteRange(TXlsCellRange p_xcrRange, TFlxInsertMode p_imMode)
		{
			if(p_xcrRange.Top==1 && p_xcrRange.Bottom==FlxConsts.MaxRowCount)
				m_wsActive.Columns(p_xcrRange.Left, p_xcrRange.Right).Delete();
			else
				m_wsActive.Range(p_xcrRange.Top, p_xcrRange.Left, p_xcrRange.Bottom, p_xcrRange.Right).Delete(XLShiftDeletedCells.ShiftCellsLeft);
		}

		/// <summary>
		/// Gives each cell of the block the members of the format that the apply mask selects.
		/// </summary>
		public void SetCellFormat(int p_nRow1, int p_nCol1, int p_nRow2, int p_nCol2, TFlxFormat p_ffFormat, TFlxApplyFormat p_afApply)
		{
			IXLRange rRange=m_wsActive.Range(p_nRow1, p_nCol1, p_nRow2, p_nCol2);
			if(p_afApply.Borders.Bottom)
			{
				rRange.Style.Border.BottomBorder=p_ffFormat.Borders.Bottom.GetClosedXMLStyle();
				rRange.Style.Border.BottomBorderColor=p_ffFormat.Borders.Bottom.Color.Color;
			}
		}

		/// <summary>
		/// Puts a comment on the cell, replacing any, sized by the properties' anchor (pixels). A
		/// picture fill in TCommentProperties becomes the comment's background when the file is
		/// saved.
		/// </summary>
		public void SetComment(int p_nRow, int p_nCol, string p_strText, string p_strAuthor, TImageProperties p_ipProperties)
		{
			IXLCell cCell=m_wsActive.Cell(p_nRow, p_nCol);
			if(cCell.HasComment)
			{
				m_dictCommentProperties.Remove(cCell.GetComment());
				cCell.GetComment().Delete();
			}
			IXLComment cComment=cCell.CreateComment();
			if(!string.IsNullOrEmpty(p_strText))
				cComment.AddText(p_strText);
			cComment.Author=p_strAuthor;
			if(p_ipProperties?.Anchor!=null)
			{
				// Comment heights are in points, widths in units of 7.5 points.
				cComment.Style.Size.SetHeight(p_ipProperties.Anchor.Height*72.0/96.0);
				cComment.Style.Size.SetWidth(p_ipProperties.Anchor.Width*72.0/96.0/7.5);
			}
			m_dictCommentProperties[cComment]=p_ipProperties;
		}

		public TCommentProperties GetCommentProperties(int p_nRow, int p_nCol)
		{
			IXLCell cCell=m_wsActive.Cell(p_nRow, p_nCol);
			if(!cCell.HasComment || !m_dictCommentProperties.TryGetValue(cCell.GetComment(), out TImageProperties ipProperties))
				return TCommentProperties.CreateStandard(p_nRow, p_nCol, this);
			if(ipProperties is TCommentProperties cpProperties)
				return cpProperties;
			return new TCommentProperties() { Anchor=ipProperties?.Anchor, AltText=ipProperties?.AltText, ShapeName=ipProperties?.ShapeName };
		}

		/// <summary>
		/// Places a picture file on the active sheet at the anchor, in its own size unless told
		/// otherwise.
		/// </summary>
		public void AddImage(string p_strFilePath, TImageProperties p_ipProperties)
		{
			TClientAnchor caAnchor=p_ipProperties.Anchor;
			ClosedXML.Excel.Drawings.IXLPicture pPicture=m_wsActive.AddPicture(p_strFilePath, p_ipProperties.ShapeName);
			pPicture.MoveTo(m_wsActive.Cell(caAnchor.Row1, caAnchor.Col1), caAnchor.Dx1, caAnchor.Dy1);
			if(!p_ipProperties.DefaultSize)
				pPicture.WithSize(caAnchor.Width, caAnchor.Height);
		}

		public void Save(string p_strFilePath)
		{
			if(!m_bAllowOverwritingFiles && File.Exists(p_strFilePath))
				throw new IOException($"\"{p_strFilePath}\" already exists");
			m_wbBook.SaveAs(p_strFilePath);
			SavePictureFills(p_strFilePath);
		}

		void Load(XLWorkbook p_wbBook)
		{
			m_wbBook=p_wbBook;
			m_wsActive=m_wbBook.Worksheet(1);
			m_dictCommentProperties.Clear();
		}

		static object GetValue(XLCellValue p_cvValue)
		{
			switch(p_cvValue.Type)
			{
				case XLDataType.Blank:
					return null;
				case XLDataType.Boolean:
					return p_cvValue.GetBoolean();
				case XLDataType.Number:
					return p_cvValue.GetNumber();
				case XLDataType.DateTime:
					return p_cvValue.GetDateTime().ToOADate();
				case XLDataType.TimeSpan:
					return p_cvValue.GetTimeSpan().TotalDays;
				default:
					return p_cvValue.ToString();
			}
		}

		/// <summary>
		/// ClosedXML writes comments without a picture fill, so each picture is added to the
		/// sheet's comment drawing and the comment's shape (found by its 0-based row and column,
		/// where it is now) is filled with it.
		/// </summary>
		void SavePictureFills(string p_strFilePath)
		{
			var arFills=new List<(string strSheet, int nRow, int nCol, TBlipFill bfFill)>();
			foreach(IXLWorksheet wsSheet in m_wbBook.Worksheets)
			{
				foreach(IXLCell cCell in wsSheet.CellsUsed(XLCellsUsedOptions.Comments))
				{
					if(m_dictCommentProperties.TryGetValue(cCell.GetComment(), out TImageProperties ipProperties) && (ipProperties as TCommentProperties)?.ShapeFill?.BlipFill?.Blip!=null)
						arFills.Add((wsSheet.Name, cCell.Address.RowNumber-1, cCell.Address.ColumnNumber-1, ((TCommentProperties)ipProperties).ShapeFill.BlipFill));
				}
			}
			if(arFills.Count==0)
				return;

			using(SpreadsheetDocument sdDocument=SpreadsheetDocument.Open(p_strFilePath, true))
			{
				WorkbookPart wbpBook=sdDocument.WorkbookPart;
				foreach(var grpSheet in arFills.GroupBy(X => X.strSheet))
				{
					Sheet shSheet=wbpBook.Workbook.Sheets.Elements<Sheet>().First(X => X.Name==grpSheet.Key);
					VmlDrawingPart vdpDrawing=((WorksheetPart)wbpBook.GetPartById(shSheet.Id)).VmlDrawingParts.First();
					XDocument xdVml;
					using(Stream sVml=vdpDrawing.GetStream(FileMode.Open, FileAccess.Read))
						xdVml=XDocument.Load(sVml);

					foreach(var fFill in grpSheet)
					{
						XElement xeShape=xdVml.Descendants(m_nsVml+"shape").First(X => (int?)X.Descendants(m_nsExcel+"Row").FirstOrDefault()==fFill.nRow && (int?)X.Descendants(m_nsExcel+"Column").FirstOrDefault()==fFill.nCol);
						ImagePart ipPicture=vdpDrawing.AddImagePart(fFill.bfFill.Blip.MimeType);
						using(MemoryStream msData=new MemoryStream(fFill.bfFill.Blip.Data))
							ipPicture.FeedData(msData);

						xeShape.Elements(m_nsVml+"fill").Remove();
						xeShape.AddFirst(new XElement(m_nsVml+"fill",
							new XAttribute(m_nsOffice+"relid", vdpDrawing.GetIdOfPart(ipPicture)),
							new XAttribute("type", fFill.bfFill.Stretch!=null ? "frame" : "tile"),
							new XAttribute("rotate", fFill.bfFill.RotateWithShape ? "t" : "f"),
							new XAttribute("recolor", "t")));
					}

					using(Stream sVml=vdpDrawing.GetStream(FileMode.Create, FileAccess.Write))
						xdVml.Save(sVml);
				}
			}
		}
	}
}
