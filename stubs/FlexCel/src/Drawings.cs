// Replacement for FlexCel.Core drawing types, handing on to ClosedXML: anchors, images, comment properties and a picture fill.
using System;
using SkiaSharp;

namespace FlexCel.Core
{
	public enum TFlxAnchorType
	{
		MoveAndResize,
		DontMoveAndDontResize
	}

	/// <summary>
	/// Where a shape sits: its top left cell (1-based) with offsets, and its size in pixels.
	/// </summary>
	public class TClientAnchor
	{
		public TClientAnchor(TFlxAnchorType p_atAnchorType, int p_nRow1, int p_nDy1, int p_nCol1, int p_nDx1, int p_nHeight, int p_nWidth, XlsAdapter.XlsFile p_xfWorkbook)
		{
			AnchorType=p_atAnchorType;
			Row1=p_nRow1;
			Dy1=p_nDy1;
			Col1=p_nCol1;
			Dx1=p_nDx1;
			Height=p_nHeight;
			Width=p_nWidth;
		}

		public TFlxAnchorType	AnchorType	{ get; }
		public int				Row1		{ get; }
		public int				Dy1			{ get; }
		public int				Col1		{ get; }
		public int				Dx1			{ get; }
		public int				Height		{ get; }
		public int				Width		{ get; }
	}

	public class TImageProperties
	{
		public string			AltText			{ get; set; }
		public TClientAnchor	Anchor			{ get; set; }
		public bool				DefaultSize		{ get; set; }
		public bool				LockAspectRatio	{ get; set; }
		public string			ShapeName		{ get; set; }
	}

	public class TCommentProperties : TImageProperties
	{
		public TShapeFill	ShapeFill	{ get; set; }

		/// <summary>
		/// The properties of a new comment on a cell: its box starts beside the cell, 160 x 80
		/// pixels, and moves with the cells.
		/// </summary>
		public static TCommentProperties CreateStandard(int p_nRow, int p_nCol, XlsAdapter.XlsFile p_xfWorkbook)
		{
			return new TCommentProperties() { Anchor=new TClientAnchor(TFlxAnchorType.MoveAndResize, p_nRow, 0, p_nCol+1, 0, 80, 160, p_xfWorkbook) };
		}
	}

	public class TShapeFill
	{
		public TShapeFill(bool p_bHasFill, TBlipFill p_bfBlipFill)
		{
			HasFill=p_bHasFill;
			BlipFill=p_bfBlipFill;
		}

		public bool			HasFill		{ get; }
		public TBlipFill	BlipFill	{ get; }
	}

	public class TDrawingRelativeRect
	{
		public TDrawingRelativeRect(double p_dLeft, double p_dTop, double p_dRight, double p_dBottom)
		{
			Left=p_dLeft;
			Top=p_dTop;
			Right=p_dRight;
			Bottom=p_dBottom;
		}

		public double	Left	{ get; }
		public double	Top		{ get; }
		public double	Right	{ get; }
		public double	Bottom	{ get; }
	}

	/// <summary>
	/// The picture is stretched over the shape.
	/// </summary>
	public class TBlipFillStretch
	{
		public TBlipFillStretch(TDrawingRelativeRect p_drrFillRect)
		{
			FillRect=p_drrFillRect;
		}

		public TDrawingRelativeRect	FillRect	{ get; }
	}

	/// <summary>
	/// A picture fill: the picture, its resolution, the part of it shown (null: all) and how it
	/// covers the shape.
	/// </summary>
	public class TBlipFill
	{
		public TBlipFill(int p_nDpi, bool p_bRotateWithShape, TBlip p_bBlip, TDrawingRelativeRect p_drrSourceRect, TBlipFillStretch p_bfsStretch)
		{
			Dpi=p_nDpi;
			RotateWithShape=p_bRotateWithShape;
			Blip=p_bBlip;
			SourceRect=p_drrSourceRect;
			Stretch=p_bfsStretch;
		}

		public int					Dpi				{ get; }
		public bool					RotateWithShape	{ get; }
		public TBlip				Blip			{ get; }
		public TDrawingRelativeRect	SourceRect		{ get; }
		public TBlipFillStretch		Stretch			{ get; }
	}

	public enum TBlipCompression
	{
		None
	}

	/// <summary>
	/// The bytes of a picture file and their MIME type.
	/// </summary>
	public class TBlip
	{
		public TBlip(TBlipCompression p_bcCompression, byte[] p_arbData, string p_strName, string p_strMimeType)
		{
			Compression=p_bcCompression;
			Data=p_arbData;
			Name=p_strName;
			MimeType=p_strMimeType;
		}

		public TBlipCompression	Compression	{ get; }
		public byte[]			Data		{ get; }
		public string			Name		{ get; }
		public string			MimeType	{ get; }
	}

	/// <summary>
	/// A picture file's size, read from its header; points are taken at 96 pixels an inch.
	/// </summary>
	public class TUIImage : IDisposable
	{
		TUIImage(SKImageInfo p_siInfo)
		{
			Width=p_siInfo.Width;
			Height=p_siInfo.Height;
		}

		public int		Width			{ get; }
		public int		Height			{ get; }
		public double	WidthInPoints	=> Width*72.0/96.0;
		public double	HeightInPoints	=> Height*72.0/96.0;

		public static TUIImage FromFile(string p_strFilePath)
		{
			using(SKCodec scCodec=SKCodec.Create(p_strFilePath))
			{
				if(scCodec==null)
					throw new ArgumentException($"\"{p_strFilePath}\" is not a picture file", nameof(p_strFilePath));
				return new TUIImage(scCodec.Info);
			}
		}

		public void Dispose()
		{
		}
	}
}
