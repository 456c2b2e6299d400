// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
public partial class ComboBox
{
	public ComboBox() { }
	public bool active;
	public bool isClickedComboButton;
	public int List(UnityEngine.Rect rect, UnityEngine.GUIContent buttonContent, UnityEngine.GUIContent[] listContent, UnityEngine.GUIStyle buttonStyle, UnityEngine.GUIStyle boxStyle, UnityEngine.GUIStyle listStyle) { throw null; }
	public string m_curLabel;
	public float m_height;
	public float m_width;
	public UnityEngine.Rect position;
	public int selectedItemIndex;
}
