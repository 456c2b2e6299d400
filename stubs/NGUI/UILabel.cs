// Stand-in for NGUI's UILabel: a widget holding a text and its font settings. Its printed size is estimated by
// NGUIText; a label that resizes to its text does so when the text is processed.
using UnityEngine;

public partial class UILabel : UIWidget
{
	public enum Effect { None, Shadow, Outline }
	public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

	[SerializeField] string mText = "";

	[field: SerializeField] public Object ambigiousFont { get; set; }
	[field: SerializeField] public int fontSize { get; set; } = 16;
	[field: SerializeField] public FontStyle fontStyle { get; set; }
	[field: SerializeField] public Effect effectStyle { get; set; }
	[field: SerializeField] public Color effectColor { get; set; } = Color.black;
	[field: SerializeField] public Vector2 effectDistance { get; set; } = new Vector2(1f, 1f);
	/// <summary>0 means no limit.</summary>
	[field: SerializeField] public int maxLineCount { get; set; }
	[field: SerializeField] public Overflow overflowMethod { get; set; }
	/// <summary>Whether colour and style codes in the text are read as codes.</summary>
	[field: SerializeField] public bool supportEncoding { get; set; } = true;
	[field: SerializeField] public NGUIText.SymbolStyle symbolStyle { get; set; } = NGUIText.SymbolStyle.Normal;

	public string text
	{
		get { return mText; }
		set { mText = value ?? ""; }
	}

	/// <summary>A single-line label is one with a line limit of 1.</summary>
	public bool multiLine
	{
		get { return maxLineCount != 1; }
		set { maxLineCount = value ? 0 : 1; }
	}

	/// <summary>The text is processed first, so a label that resizes to its text has its new size.</summary>
	public override Vector2 localSize
	{
		get { ProcessText(); return base.localSize; }
	}

	/// <summary>Loads this label's settings into NGUIText.</summary>
	public void UpdateNGUIText()
	{
		NGUIText.fontSize = fontSize;
		NGUIText.regionWidth = width;
		NGUIText.regionHeight = height;
		NGUIText.maxLines = maxLineCount;
		NGUIText.encoding = supportEncoding;
	}

	/// <summary>Wraps the text; with ResizeFreely the label takes the printed size, with ResizeHeight the printed height.</summary>
	public void ProcessText()
	{
		UpdateNGUIText();
		if (overflowMethod == Overflow.ResizeFreely) NGUIText.regionWidth = 1000000;
		if (overflowMethod == Overflow.ResizeFreely || overflowMethod == Overflow.ResizeHeight) NGUIText.regionHeight = 1000000;
		string wrapped;
		NGUIText.WrapText(mText, out wrapped);
		Vector2 size = NGUIText.CalculatePrintedSize(wrapped);
		if (overflowMethod == Overflow.ResizeFreely) width = Mathf.CeilToInt(size.x);
		if (overflowMethod == Overflow.ResizeFreely || overflowMethod == Overflow.ResizeHeight) height = Mathf.CeilToInt(size.y);
	}
}
