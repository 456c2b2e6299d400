// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class NGUIMath
{
	public static UnityEngine.Bounds CalculateRelativeWidgetBounds(UnityEngine.Transform trans, bool considerInactive) { throw null; }
	public static UnityEngine.Rect ConvertToTexCoords(UnityEngine.Rect rect, int width, int height) { throw null; }
}
