// Stand-in for NGUI's UIDragDropRoot: the object that dragged items are moved under while they are dragged.
using UnityEngine;

public partial class UIDragDropRoot : MonoBehaviour
{
	public static Transform root;

	void OnEnable() { root = transform; }

	void OnDisable() { if (root == transform) root = null; }
}
