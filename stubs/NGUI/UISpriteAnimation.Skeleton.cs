// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UISpriteAnimation : UnityEngine.MonoBehaviour
{
	public void ResetToBeginning() { throw null; }
}
