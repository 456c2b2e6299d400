// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIWidget : UIRect
{
	public float alpha { get { throw null; } set { } }
	public bool autoResizeBoxCollider;
	public UnityEngine.Color color { get { throw null; } set { } }
	public int depth { get { throw null; } set { } }
	public int height { get { throw null; } set { } }
	public UnityEngine.Vector2 localSize { get { throw null; } set { } }
	public void MakePixelPerfect() { throw null; }
	public UIWidget.Pivot pivot { get { throw null; } set { } }
	public UIWidget.Pivot rawPivot { get { throw null; } set { } }
	public void ResizeCollider() { throw null; }
	public int width { get { throw null; } set { } }
	public enum Pivot { TopLeft }
}
