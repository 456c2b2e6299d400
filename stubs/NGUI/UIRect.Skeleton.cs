// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIRect : UnityEngine.MonoBehaviour
{
	public UIRect.AnchorPoint bottomAnchor;
	public UIRect.AnchorPoint leftAnchor;
	public UIRect.AnchorPoint rightAnchor;
	public UIRect.AnchorPoint topAnchor;
	public partial class AnchorPoint
	{
		public int absolute;
		public UnityEngine.Transform target;
	}
}
