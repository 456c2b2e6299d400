// Stand-in for NGUI's UITweener: the base of the tweens. While enabled it moves its factor from 0 to 1 (or back
// when playing in reverse) over the duration, after the delay, with the frame time, and applies it; a tween
// that plays once stops at the end and runs onFinished.
using System.Collections.Generic;
using UnityEngine;

public partial class UITweener : MonoBehaviour
{
	public enum Style { Once, Loop, PingPong }

	public Style style = Style.Once;
	public float duration = 1f;
	public float delay;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	float mFactor;
	int mDirection = 1;
	bool mStarted;
	float mDelayLeft;

	void Update()
	{
		float delta = RealTime.deltaTime;
		if (!mStarted)
		{
			mStarted = true;
			mDelayLeft = delay;
		}
		if (mDelayLeft > 0f)
		{
			mDelayLeft -= delta;
			return;
		}
		mFactor += mDirection * (duration > 0f ? delta / duration : 1f);
		if (style == Style.Loop && (mFactor > 1f || mFactor < 0f)) mFactor -= Mathf.Floor(mFactor);
		else if (style == Style.PingPong && (mFactor > 1f || mFactor < 0f))
		{
			mFactor = mFactor > 1f ? 2f - mFactor : -mFactor;
			mDirection = -mDirection;
		}
		if (style == Style.Once && (mDirection > 0 ? mFactor >= 1f : mFactor <= 0f))
		{
			mFactor = Mathf.Clamp01(mFactor);
			Sample(mFactor, true);
			enabled = false;
			// Delegates added while onFinished runs go to a new list and are kept for the next end.
			List<EventDelegate> done = onFinished;
			onFinished = new List<EventDelegate>();
			EventDelegate.Execute(done);
			foreach (EventDelegate d in done) if (!onFinished.Contains(d)) onFinished.Add(d);
		}
		else Sample(mFactor, false);
	}

	/// <summary>Plays from where the tween is, forward or in reverse.</summary>
	public void Play(bool forward)
	{
		mDirection = forward ? 1 : -1;
		enabled = true;
	}

	public void PlayForward() { Play(true); }

	public void PlayReverse() { Play(false); }

	/// <summary>Turns the tween round if it has left the start, else plays it forward.</summary>
	public void Toggle() { Play(mFactor <= 0f || mDirection < 0); }

	/// <summary>Goes back to the start of the direction it plays in, and applies it.</summary>
	public void ResetToBeginning()
	{
		mStarted = false;
		mFactor = mDirection < 0 ? 1f : 0f;
		Sample(mFactor, false);
	}

	public void Sample(float factor, bool isFinished) { OnUpdate(Mathf.Clamp01(factor), isFinished); }

	/// <summary>Makes the callback the only one of onFinished.</summary>
	public void SetOnFinished(EventDelegate.Callback del)
	{
		onFinished.Clear();
		onFinished.Add(new EventDelegate(del));
	}

	/// <summary>Applies the factor, 0 the start and 1 the end.</summary>
	protected virtual void OnUpdate(float factor, bool isFinished) { }

	/// <summary>The object's tween of that type, added if it has none, set to play once forward from the start.</summary>
	protected static T Begin<T>(GameObject go, float duration) where T : UITweener
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		comp.mStarted = false;
		comp.mFactor = 0f;
		comp.mDirection = 1;
		comp.duration = duration;
		comp.style = Style.Once;
		comp.enabled = true;
		return comp;
	}
}
