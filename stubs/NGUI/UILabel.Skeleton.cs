// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UILabel : UIWidget
{
	public UnityEngine.Object ambigiousFont { get { throw null; } set { } }
	public UnityEngine.Color effectColor { get { throw null; } set { } }
	public UnityEngine.Vector2 effectDistance { get { throw null; } set { } }
	public UILabel.Effect effectStyle { get { throw null; } set { } }
	public int fontSize { get { throw null; } set { } }
	public UnityEngine.FontStyle fontStyle { get { throw null; } set { } }
	public int maxLineCount { get { throw null; } set { } }
	public bool multiLine { get { throw null; } set { } }
	public UILabel.Overflow overflowMethod { get { throw null; } set { } }
	public void ProcessText() { throw null; }
	public bool supportEncoding { get { throw null; } set { } }
	public NGUIText.SymbolStyle symbolStyle { get { throw null; } set { } }
	public string text { get { throw null; } set { } }
	public void UpdateNGUIText() { throw null; }
	public enum Effect {  }
	public enum Overflow {  }
}
