// Stand-in for NGUI's UIToggle: a checkbox, or a radio button when it has a group. A click flips it; a change
// runs onChange. Turning one toggle of a group on turns the others of the group off, and a toggle of a group
// can't be turned off by itself.
using System.Collections.Generic;
using UnityEngine;

public partial class UIToggle : UIWidgetContainer
{
	static List<UIToggle> mList = new List<UIToggle>();

	/// <summary>The toggle whose onChange is running.</summary>
	public static UIToggle current;

	/// <summary>0 for no group.</summary>
	public int group;
	/// <summary>The value the toggle starts with; until Start runs, setting the value sets this.</summary>
	public bool startsActive;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	bool mIsActive;
	bool mStarted;

	public bool value
	{
		get { return mStarted ? mIsActive : startsActive; }
		set
		{
			if (!mStarted) startsActive = value;
			else if (group == 0 || value) Set(value);
		}
	}

	void OnEnable() { mList.Add(this); }

	void OnDisable() { mList.Remove(this); }

	void Start()
	{
		mIsActive = startsActive;
		mStarted = true;
	}

	void OnClick()
	{
		if (enabled) value = !value;
	}

	void Set(bool state)
	{
		if (mIsActive == state) return;
		if (state && group != 0)
		{
			foreach (UIToggle t in mList.ToArray())
			{
				if (t == this || t.group != group) continue;
				if (t.mStarted) t.Set(false);
				else t.startsActive = false;
			}
		}
		mIsActive = state;
		UIToggle prev = current;
		current = this;
		EventDelegate.Execute(onChange);
		current = prev;
	}
}
