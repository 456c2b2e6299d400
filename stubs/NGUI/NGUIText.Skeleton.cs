// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class NGUIText
{
	public static UnityEngine.Vector2 CalculatePrintedSize(string text) { throw null; }
	public static UnityEngine.Color ParseColor(string text) { throw null; }
	public static int regionHeight;
	public static int regionWidth;
	public static bool WrapText(string text, out string finalText) { throw null; }
	public enum SymbolStyle {  }
}
