// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIDragDropItem : UnityEngine.MonoBehaviour
{
	public bool interactable;
	public UIButton mButton;
	public UnityEngine.Collider mCollider;
	public UIDragScrollView mDragScrollView;
	public UnityEngine.Transform mParent;
	public UnityEngine.Transform mTrans;
}
