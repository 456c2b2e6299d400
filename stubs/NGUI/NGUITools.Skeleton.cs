// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class NGUITools
{
	public static T AddChild<T>(UnityEngine.GameObject parent) { throw null; }
	public static UnityEngine.GameObject AddChild(UnityEngine.GameObject parent, UnityEngine.GameObject prefab) { throw null; }
	public static UnityEngine.GameObject AddChild(UnityEngine.GameObject parent) { throw null; }
	public static T AddWidget<T>(UnityEngine.GameObject go) { throw null; }
	public static UnityEngine.Camera FindCameraForLayer(int layer) { throw null; }
	public static T FindInParents<T>(UnityEngine.GameObject go) { throw null; }
	public static bool IsChild(UnityEngine.Transform parent, UnityEngine.Transform child) { throw null; }
	public static void MakePixelPerfect(UnityEngine.Transform t) { throw null; }
	public static void MarkParentAsChanged(UnityEngine.GameObject go) { throw null; }
	public static UnityEngine.Vector3 Round(UnityEngine.Vector3 v) { throw null; }
	public static void SetActive(UnityEngine.GameObject go, bool active) { throw null; }
	public static void SetLayer(UnityEngine.GameObject go, int layer) { throw null; }
	public static void UpdateWidgetCollider(UnityEngine.BoxCollider box, bool considerInactive) { throw null; }
	public static void UpdateWidgetCollider(UnityEngine.GameObject go) { throw null; }
}
