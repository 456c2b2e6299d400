// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UISpriteData
{
	public int height;
	public int paddingBottom;
	public int paddingLeft;
	public int paddingRight;
	public int paddingTop;
	public int width;
	public int x;
	public int y;
}
