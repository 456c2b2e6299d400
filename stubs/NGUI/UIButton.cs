// Stand-in for NGUI's UIButton: runs its onClick delegates when clicked while enabled. It is enabled while the
// component and its collider are.
using System.Collections.Generic;
using UnityEngine;

public partial class UIButton : UIButtonColor
{
	public List<EventDelegate> onClick = new List<EventDelegate>();

	/// <summary>Turning the button off turns its collider off, so it takes no more events, and shows it Disabled.</summary>
	public override bool isEnabled
	{
		get
		{
			if (!enabled) return false;
			Collider c = collider;
			return c == null || c.enabled;
		}
		set
		{
			if (isEnabled == value) return;
			Collider c = collider;
			if (c != null) c.enabled = value;
			else enabled = value;
			SetState(value ? State.Normal : State.Disabled, false);
		}
	}

	protected virtual void OnClick()
	{
		if (isEnabled) EventDelegate.Execute(onClick);
	}
}
