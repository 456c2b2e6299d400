// Stand-in for NGUI's UIImageButton: a button enabled while its collider is.
using UnityEngine;

public partial class UIImageButton : MonoBehaviour
{
	public bool isEnabled
	{
		get
		{
			Collider c = collider;
			return c != null && c.enabled;
		}
		set
		{
			Collider c = collider;
			if (c != null) c.enabled = value;
		}
	}
}
