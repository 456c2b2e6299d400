// Stand-in for NGUI's UISpriteAnimation: steps the sprite on its object through the atlas sprites whose names
// start with the prefix, in name order, at the frame rate.
using System.Collections.Generic;
using UnityEngine;

public partial class UISpriteAnimation : MonoBehaviour
{
	public int framesPerSecond = 30;
	public string namePrefix = "";
	public bool loop = true;

	UISprite mSprite;
	List<string> mNames = new List<string>();
	float mDelta;
	int mIndex;
	bool mActive = true;

	void Start()
	{
		mSprite = GetComponent<UISprite>();
		if (mSprite != null && mSprite.atlas != null)
			foreach (UISpriteData sd in mSprite.atlas.spriteList)
				if (sd.name.StartsWith(namePrefix)) mNames.Add(sd.name);
		mNames.Sort(string.CompareOrdinal);
	}

	void Update()
	{
		if (!mActive || mNames.Count < 2 || framesPerSecond <= 0) return;
		mDelta += RealTime.deltaTime;
		float rate = 1f / framesPerSecond;
		for (; mDelta >= rate; mDelta -= rate)
		{
			if (++mIndex >= mNames.Count)
			{
				mIndex = 0;
				mActive = loop;
			}
			if (mActive) mSprite.spriteName = mNames[mIndex];
		}
	}

	/// <summary>Shows the first frame and plays again.</summary>
	public void ResetToBeginning()
	{
		mActive = true;
		mIndex = 0;
		mDelta = 0f;
		if (mSprite != null && mNames.Count > 0) mSprite.spriteName = mNames[0];
	}
}
