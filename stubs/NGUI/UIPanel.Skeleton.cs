// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIPanel : UIRect
{
	public void AddWidget(UIWidget w) { throw null; }
	public UnityEngine.Vector4 baseClipRegion { get { throw null; } set { } }
	public UnityEngine.Vector2 clipOffset { get { throw null; } set { } }
	public int depth { get { throw null; } set { } }
	public UnityEngine.Vector4 finalClipRegion { get { throw null; } set { } }
}
