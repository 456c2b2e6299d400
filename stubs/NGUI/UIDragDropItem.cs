// Stand-in for NGUI's UIDragDropItem: an object that can be dragged and dropped. The first OnDrag event that
// UICamera sends starts the drag, each OnDrag moves the item by its delta, and OnPress(false) drops it on the
// hovered object.
using UnityEngine;

public partial class UIDragDropItem : MonoBehaviour
{
	/// <summary>While false the item can't be dragged.</summary>
	public bool interactable = true;

	protected Transform mTrans;
	protected Transform mParent;
	protected Collider mCollider;
	protected Collider2D mCollider2D;
	protected UIButton mButton;
	protected UIDragScrollView mDragScrollView;

	bool mDragging;

	protected virtual void Start()
	{
		mTrans = transform;
		mCollider = collider;
		mButton = GetComponent<UIButton>();
		mDragScrollView = GetComponent<UIDragScrollView>();
	}

	void OnDrag(Vector2 delta)
	{
		if (!interactable || !enabled) return;
		if (!mDragging)
		{
			mDragging = true;
			OnDragDropStart();
		}
		OnDragDropMove(delta);
	}

	void OnPress(bool isPressed)
	{
		if (isPressed || !mDragging) return;
		mDragging = false;
		OnDragDropRelease(UICamera.hoveredObject);
	}

	/// <summary>Turns off the item's button or collider and its scroll dragging, and moves it under the drag root.</summary>
	protected virtual void OnDragDropStart()
	{
		if (mButton != null) mButton.isEnabled = false;
		else if (mCollider != null) mCollider.enabled = false;
		if (mDragScrollView != null) mDragScrollView.enabled = false;
		mParent = mTrans.parent;
		if (UIDragDropRoot.root != null) mTrans.parent = UIDragDropRoot.root;
		NGUITools.MarkParentAsChanged(gameObject);
	}

	protected virtual void OnDragDropMove(Vector3 delta) { mTrans.localPosition += delta; }

	/// <summary>Turns the button or collider and the scroll dragging back on, and puts the item back under its parent.</summary>
	protected virtual void OnDragDropRelease(GameObject surface)
	{
		if (mButton != null) mButton.isEnabled = true;
		else if (mCollider != null) mCollider.enabled = true;
		if (mDragScrollView != null) mDragScrollView.enabled = true;
		mTrans.parent = mParent;
		NGUITools.MarkParentAsChanged(gameObject);
	}
}
