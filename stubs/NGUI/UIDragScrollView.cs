// Stand-in for NGUI's UIDragScrollView: names the scroll view that drags on its object scroll.
using UnityEngine;

public partial class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView;
}
