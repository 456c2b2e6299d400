// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIAnchor : UnityEngine.MonoBehaviour
{
	public UIAnchor.Side side;
	public enum Side { Bottom, BottomLeft, BottomRight, Center, Left, Right, Top, TopLeft, TopRight }
}
