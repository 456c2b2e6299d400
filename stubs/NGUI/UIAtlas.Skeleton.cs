// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UIAtlas : UnityEngine.MonoBehaviour
{
	public UISpriteData GetSprite(string name) { throw null; }
	public UnityEngine.Material spriteMaterial { get { throw null; } set { } }
}
