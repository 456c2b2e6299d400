// Stand-in for NGUI's UIRect: the base of widgets and panels, with its anchors and alpha. The anchors are held
// as set; nothing here moves a rectangle to its anchors.
using UnityEngine;

public partial class UIRect : MonoBehaviour
{
	[System.Serializable]
	public partial class AnchorPoint
	{
		public Transform target;
		public int absolute;
	}

	public AnchorPoint leftAnchor = new AnchorPoint();
	public AnchorPoint rightAnchor = new AnchorPoint();
	public AnchorPoint bottomAnchor = new AnchorPoint();
	public AnchorPoint topAnchor = new AnchorPoint();

	[SerializeField] float mAlpha = 1f;

	public virtual float alpha
	{
		get { return mAlpha; }
		set { mAlpha = value; }
	}
}
