// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIBasicSprite : UIWidget
{
	public float fillAmount { get { throw null; } set { } }
	public UIBasicSprite.FillDirection fillDirection { get { throw null; } set { } }
	public UIBasicSprite.Type type { get { throw null; } set { } }
	public enum Type { Simple, Sliced }
	public enum FillDirection {  }
}
