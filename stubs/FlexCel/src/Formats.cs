// Replacement for FlexCel.Core cell formats, handing on to ClosedXML: the bottom border of a cell and which part of a format to apply.
using ClosedXML.Excel;

namespace FlexCel.Core
{
	public enum TFlxBorderStyle
	{
		None,
		Medium,
		Thick
	}

	public class TExcelColor
	{
		/// <summary>
		/// The colour Excel picks itself (the palette's system foreground).
		/// </summary>
		public static readonly TExcelColor	Automatic=new TExcelColor(XLColor.FromIndex(64));

		TExcelColor(XLColor p_xcColor)
		{
			Color=p_xcColor;
		}

		internal XLColor	Color	{ get; }
	}

	public class TFlxOneBorder
	{
		public TFlxOneBorder(TFlxBorderStyle p_bsStyle, TExcelColor p_ecColor)
		{
			Style=p_bsStyle;
			Color=p_ecColor;
		}

		public TFlxBorderStyle	Style	{ get; }
		public TExcelColor		Color	{ get; }

		internal XLBorderStyleValues GetClosedXMLStyle()
		{
			switch(Style)
			{
				case TFlxBorderStyle.Medium:
					return XLBorderStyleValues.Medium;
				case TFlxBorderStyle.Thick:
					return XLBorderStyleValues.Thick;
				default:
					return XLBorderStyleValues.None;
			}
		}
	}

	public class TFlxBorders
	{
		public TFlxOneBorder	Bottom	{ get; set; }=new TFlxOneBorder(TFlxBorderStyle.None, TExcelColor.Automatic);
	}

	/// <summary>
	/// A cell format; a new one is the workbook's default: no border.
	/// </summary>
	public class TFlxFormat
	{
		public TFlxBorders	Borders	{ get; }=new TFlxBorders();
	}

	public class TBorderApply
	{
		public bool	Bottom	{ get; set; }=true;
	}

	/// <summary>
	/// Which members of a TFlxFormat SetCellFormat applies; all of them unless told otherwise.
	/// </summary>
	public class TFlxApplyFormat
	{
		public TBorderApply	Borders	{ get; }=new TBorderApply();

		public void SetAllMembers(bool p_bApply)
		{
			Borders.Bottom=p_bApply;
		}
	}
}
