// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UITexture : UIBasicSprite
{
	public UnityEngine.Texture mainTexture { get { throw null; } set { } }
	public UnityEngine.Material material { get { throw null; } set { } }
}
