// Stand-in for NGUI's UIInput: a text field whose value shows on its label, or the default text while empty. A
// change of value runs onChange; Submit runs onSubmit, as pressing Enter in the field does.
using System.Collections.Generic;
using UnityEngine;

public partial class UIInput : MonoBehaviour
{
	public UILabel label;
	public List<EventDelegate> onSubmit = new List<EventDelegate>();
	public List<EventDelegate> onChange = new List<EventDelegate>();

	[SerializeField] string mValue = "";
	[SerializeField] string mDefaultText = "";

	public string defaultText
	{
		get { return mDefaultText; }
		set { mDefaultText = value; UpdateLabel(); }
	}

	public string value
	{
		get { return mValue; }
		set
		{
			if (value == null) value = "";
			if (mValue == value) return;
			mValue = value;
			UpdateLabel();
			EventDelegate.Execute(onChange);
		}
	}

	public void UpdateLabel()
	{
		if (label != null) label.text = mValue.Length == 0 ? mDefaultText : mValue;
	}

	/// <summary>For the host or a test: what pressing Enter in the field does.</summary>
	public void Submit() { EventDelegate.Execute(onSubmit); }
}
