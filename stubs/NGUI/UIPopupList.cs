// Stand-in for NGUI's UIPopupList: a drop-down list of items. The chosen item is its value; a change runs
// onChange. No list pops up here: the host or a test sets the value.
using System.Collections.Generic;

public partial class UIPopupList : UIWidgetContainer
{
	/// <summary>The list whose onChange is running.</summary>
	public static UIPopupList current;

	public List<string> items = new List<string>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[UnityEngine.SerializeField] string mSelectedItem;

	public string value
	{
		get { return mSelectedItem; }
		set
		{
			if (mSelectedItem == value) return;
			mSelectedItem = value;
			UIPopupList prev = current;
			current = this;
			EventDelegate.Execute(onChange);
			current = prev;
		}
	}

	public void AddItem(string text) { items.Add(text); }

	public void Clear() { items.Clear(); }
}
