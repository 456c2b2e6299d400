/*
 * Plays one instance of a shared CoreAnimation with its own clock and play mode, and wraps each
 * rotation and translation track so that it can drive a chosen bone. Update and SetTime move
 * CurrentTime, wrapping it for Loop and clamping it at Duration otherwise. Each track's GetCurrent
 * method samples it at a given time, and TargetBoneIndex names the bone the result belongs to.
 * MapBones rebinds the tracks to a skeleton's bone order, and IsFinished reports when a clip that
 * does not loop has reached its end.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Animation;

namespace Irrelevant.Assets.Scripts.Animation
{
	public class OEAnimation
	{
		public readonly CoreAnimation CoreAnimation;
		public float CurrentTime = 0.0f;
		public float Duration = 0.0f;
		public Skeleton.AnimMode PlayMode;

		public class RotationTrack
		{
			public readonly CoreAnimation.RotationTrack CoreTrack;
			/// <summary>
			/// Starts as the core track's default bone and is changed by MapBones. It is held in a
			/// byte.
			/// </summary>
			public byte	TargetBoneIndex;

			public RotationTrack(CoreAnimation.RotationTrack ct)
			{
				CoreTrack = ct;
				TargetBoneIndex = (byte)ct.DefaultTargetIndex;
			}

			/// <summary>
			/// Wraps animTime into 0..duration, finds the keys on either side of it and blends them
			/// linearly. Example: with times {0, 0.5, 1} and animTime 0.75, the search stops at i =
			/// 2, so it blends keys 1 and 2 with t0 0.5, t1 1 and param 0.5. If no key time is at
			/// or after animTime, the defaults blend the first and last keys with param animTime /
			/// duration.
			/// </summary>
			public Quaternion GetCurrentRotation(float animTime, float duration)
			{
				if (animTime < 0)
				{
					while(animTime < 0)
						animTime += duration;
				}
				if (animTime > duration)
				{
					animTime = animTime % duration;
				}

				// find the correct frame for this bone, and the next frame, and the parametric distance against those in time.
				int	index0 = 0;
				int index1 = CoreTrack.times.Length - 1;
				float t0 = 0;
				float t1 = duration;
				for (int i = 1; i < CoreTrack.times.Length; i++)
				{
					float tkey = CoreTrack.times[i];
					if (animTime <= tkey)
					{
						index1 = i;
						t1 = tkey;
						index0 = i - 1;
						t0 = CoreTrack.times[index0];
						break;
					}
				}

				float param = (animTime - t0) / (t1 - t0);
				Quaternion q = Quaternion.Lerp(CoreTrack.rotationKeys[index0], CoreTrack.rotationKeys[index1], param );
				return q;
			}
		}
		public RotationTrack[] RotationTracks;

		public class TranslationTrack
		{
			public readonly CoreAnimation.TranslationTrack CoreTrack;
			public byte TargetBoneIndex;

			public TranslationTrack(CoreAnimation.TranslationTrack tt)
			{
				CoreTrack = tt;
				TargetBoneIndex = (byte)tt.DefaultTargetIndex;
			}

			/// <summary>
			/// Uses the same search and blend as GetCurrentRotation, but with Vector3.Lerp on the
			/// translation keys.
			/// </summary>
			public Vector3 GetCurrentTranslation(float animTime, float duration)
			{
				if (animTime < 0)
				{
					while(animTime < 0)
						animTime += duration;
				}
				if (animTime > duration)
				{
					animTime = animTime % duration;
				}

				// find the correct frame for this bone, and the next frame, and the parametric distance against those in time.
				int	index0 = 0;
				int index1 = CoreTrack.times.Length - 1;
				float t0 = 0;
				float t1 = duration;
				for (int i = 1; i < CoreTrack.times.Length; i++)
				{
					float tkey = CoreTrack.times[i];
					if (animTime <= tkey)
					{
						index1 = i;
						t1 = tkey;
						index0 = i - 1;
						t0 = CoreTrack.times[index0];
						break;
					}
				}

				float param = (animTime - t0) / (t1 - t0);
				Vector3 v = Vector3.Lerp(CoreTrack.translationKeys[index0], CoreTrack.translationKeys[index1], param);
				return v;
			}
		}
		public TranslationTrack[] TranslationTracks;

		public OEAnimation(CoreAnimation ca, Skeleton.AnimMode mode)
		{
			CoreAnimation = ca;
			Duration = ca.Duration;
			PlayMode = mode;
			RotationTracks = new RotationTrack[ca.RotationTracks.Count];
			for (int i = 0; i < ca.RotationTracks.Count; i++)
			{
				RotationTracks[i] = new RotationTrack(ca.RotationTracks[i]);
			}
			TranslationTracks = new TranslationTrack[ca.TranslationTracks.Count];
			for (int i = 0; i < ca.TranslationTracks.Count; i++)
			{
				TranslationTracks[i] = new TranslationTrack(ca.TranslationTracks[i]);
			}
			// FinalFrame starts at Duration, not zero, and Update never advances it.
			if (mode == Skeleton.AnimMode.FinalFrame)
				CurrentTime = Duration;
		}

		internal void Update(float deltaTime)
		{
			// FirstFrame and FinalFrame keep their starting time, so the clock in these modes
			// never advances.
			if (PlayMode == Skeleton.AnimMode.FirstFrame || PlayMode == Skeleton.AnimMode.FinalFrame)
			{
				return;
			}
			CurrentTime += deltaTime;

			if (CurrentTime > Duration)
			{
				// Loop subtracts whole durations and keeps the overshoot, so Duration 1 and
				// CurrentTime 2.3 give 0.3. A zero Duration resets the time to 0 instead, because
				// subtracting zero would never bring it down.
				if (PlayMode == Skeleton.AnimMode.Loop)
				{
					if (Duration == 0.0f)
					{
						CurrentTime = 0.0f;
					}
					else
						while(CurrentTime > Duration)
							CurrentTime -= Duration;
				}
				else
				{
					// Other modes stop exactly at Duration, which is the value IsFinished tests
					// for.
					CurrentTime = Duration;
				}
			}
		}

		/// <summary>
		/// Jumps the clock using the same wrap or clamp as Update, but in any play mode. Only times
		/// above Duration are adjusted.
		/// </summary>
		internal void SetTime(float time)
		{
			CurrentTime = time;

			if (CurrentTime > Duration)
			{
				if (PlayMode == Skeleton.AnimMode.Loop)
				{
					if (Duration == 0.0f)
					{
						CurrentTime = 0.0f;
					}
					else
						while(CurrentTime > Duration)
							CurrentTime -= Duration;
				}
				else
				{
					CurrentTime = Duration;
				}
			}
		}

		/// <summary>
		/// Each map is indexed by bone and holds a track index or -1. For example, rotTrackMap[3] =
		/// 0 makes RotationTracks[0] drive bone 3. Tracks that no entry names keep their previous
		/// bone.
		/// </summary>
		internal void MapBones(int[] rotTrackMap, int[] transTrackMap)
		{
			for (int i = 0; i < rotTrackMap.Length; i++)
			{
				int ti = rotTrackMap[i];
				if (ti != -1)
				{
					RotationTracks[ti].TargetBoneIndex = (byte)i;
				}
			}
			for (int i = 0; i < transTrackMap.Length; i++)
			{
				int ti = transTrackMap[i];
				if (ti != -1)
				{
					TranslationTracks[ti].TargetBoneIndex = (byte)i;
				}
			}
		}

		internal bool IsFinished()
		{
			if (PlayMode == Skeleton.AnimMode.Loop)
				return false;
			// The exact comparison works because the clamp assigns Duration itself. FirstFrame
			// clips stay at 0, so they report finished only when Duration is 0.
			if (CurrentTime == Duration)
				return true;
			return false;
		}
	}
}
