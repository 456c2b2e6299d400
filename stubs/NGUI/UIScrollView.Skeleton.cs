// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIScrollView : UnityEngine.MonoBehaviour
{
	public bool disableDragIfFits;
	public void InvalidateBounds() { throw null; }
	public void MoveRelative(UnityEngine.Vector3 relative) { throw null; }
	public void ResetPosition() { throw null; }
	public bool RestrictWithinBounds(bool instant, bool horizontal, bool vertical) { throw null; }
	public void SetDragAmount(float x, float y, bool updateScrollbars) { throw null; }
}
