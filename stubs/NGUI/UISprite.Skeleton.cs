// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UISprite : UIBasicSprite
{
	public UIAtlas atlas { get { throw null; } set { } }
	public UISpriteData GetAtlasSprite() { throw null; }
	public void MakePixelPerfect() { throw null; }
	public string spriteName { get { throw null; } set { } }
}
