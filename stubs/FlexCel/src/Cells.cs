// Replacement for FlexCel.Core cell types, handing on to ClosedXML: formula values, cell ranges, insert modes, limits.
using ClosedXML.Excel;

namespace FlexCel.Core
{
	/// <summary>
	/// A formula cell: its text and the value it last computed.
	/// </summary>
	public class TFormula
	{
		public TFormula(string p_strText, object p_objResult)
		{
			Text=p_strText;
			Result=p_objResult;
		}

		public string	Text	{ get; }
		public object	Result	{ get; }
	}

	/// <summary>
	/// A block of cells, 1-based, from (Top, Left) to (Bottom, Right).
	/// </summary>
	public class TXlsCellRange
	{
		public TXlsCellRange(int p_nTop, int p_nLeft, int p_nBottom, int p_nRight)
		{
			Top=p_nTop;
			Left=p_nLeft;
			Bottom=p_nBottom;
			Right=p_nRight;
		}

		public int	Top		{ get; }
		public int	Left	{ get; }
		public int	Bottom	{ get; }
		public int	Right	{ get; }
	}

	/// <summary>
	/// How the cells around a deleted range move: ShiftColRight works on whole columns, the columns
	/// on the right move left into the gap.
	/// </summary>
	public enum TFlxInsertMode
	{
		ShiftColRight
	}

	public static class FlxConsts
	{
		/// <summary>
		/// Rows of a sheet in an xlsx file.
		/// </summary>
		public const int	MaxRowCount=XLHelper.MaxRowNumber;
	}
}
