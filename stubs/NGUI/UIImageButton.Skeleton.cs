// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIImageButton : UnityEngine.MonoBehaviour
{
	public bool isEnabled { get { throw null; } set { } }
}
