// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class UITable : UIWidgetContainer
{
	public int columns;
	public UITable.Direction direction;
	public bool keepWithinPanel;
	public void Reposition() { throw null; }
	public bool repositionNow { get { throw null; } set { } }
	public UITable.Sorting sorting;
	public enum Direction { Down }
	public enum Sorting { Alphabetic }
}
