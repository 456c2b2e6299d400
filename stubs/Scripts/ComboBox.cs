// Stands in for the ComboBox script (an IMGUI drop-down list from outside the project): a button
// that opens and closes a list of buttons under it.
using UnityEngine;

public partial class ComboBox
{
	/// <summary>Whether the combo takes part this frame; List draws nothing while it is false, then sets it again.</summary>
	public bool active = true;
	/// <summary>Whether the list is open.</summary>
	public bool isClickedComboButton;
	public string m_curLabel;
	/// <summary>The size of the list, set by List.</summary>
	public float m_width, m_height;
	/// <summary>The button's place, set by List.</summary>
	public Rect position;
	/// <summary>The item last clicked, -1 for none; the caller resets it.</summary>
	public int selectedItemIndex = -1;

	public int List(Rect rect, GUIContent buttonContent, GUIContent[] listContent, GUIStyle buttonStyle, GUIStyle boxStyle, GUIStyle listStyle)
	{
		position = rect;
		m_width = rect.width;
		m_height = rect.height * listContent.Length;
		if (!active)
		{
			active = true;
			return selectedItemIndex;
		}
		if (GUI.Button(rect, buttonContent.text, buttonStyle))
			isClickedComboButton = !isClickedComboButton;
		if (isClickedComboButton)
		{
			GUI.Box(new Rect(rect.x, rect.y + rect.height, m_width, m_height), "");
			for (int i = 0; i < listContent.Length; i++)
			{
				if (GUI.Button(new Rect(rect.x, rect.y + rect.height * (i + 1), rect.width, rect.height), listContent[i].text, listStyle))
				{
					selectedItemIndex = i;
					isClickedComboButton = false;
				}
			}
		}
		return selectedItemIndex;
	}
}
