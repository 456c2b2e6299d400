/*
 * Holds one animation clip as bone-targeted translation and rotation key tracks, plus optional
 * linear root motion, numbered trigger times and a set of start-pose animations.
 * AddTranslationTrack and AddRotationTrack build the tracks and also raise Duration to the latest
 * final key time. Vector3 and Quaternion keys are marked NonSerialized, so each track copies them
 * into a flat float array just before binary serialization and rebuilds them after
 * deserialization. GetOrCreateBoneMap works out which track drives each bone of a given skeleton:
 * by stored index on the default skeleton, and by bone name on any other.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

using Irrelevant.Assets.Scripts.Debugging;
namespace Irrelevant.Assets.Scripts.Animation
{
	[Serializable]
	public class CoreAnimation
	{
		/// <summary>
		/// Triggers are numbered 1 to NumTriggers and stored at that number minus one.
		/// </summary>
		const int NumTriggers = 4;
		
		public CoreAnimation (string name, string defaultSkelName)
		{
			this.Name = name;
			this.DefaultSkeletonName = defaultSkelName;
			InitTriggerTimes ();
		}
		
		public string Name {
			get;
			private set;
		}
		 
		public string DefaultSkeletonName {
			get;
			private set;
		}
		 
		[Serializable]
		public class TranslationTrack : Track
		{
			[NonSerialized]
			public Vector3[] translationKeys;

			/// <summary>
			/// Flat copy of translationKeys with three floats per key, filled only for
			/// serialization.
			/// </summary>
			float[] transFloats;
			
			public TranslationTrack (string targetName, int targetIndex, int numKeys) : base (targetName, targetIndex, numKeys)
			{
				translationKeys = new Vector3[numKeys];
			}
			
			/// <summary>
			/// Keys must come in strictly rising time; out-of-order keys are only logged and are
			/// still stored.
			/// </summary>
			public void AddKey (float time, Vector3 trans)
			{
				if (nextKey >= NumKeys) {
					Debug.LogError ("Attempt to add to many keys");
				}
				if (nextKey > 0 && time <= times [nextKey - 1]) {
					Debug.LogError ("Key added out of order");
				}
				times [nextKey] = time;
				translationKeys [nextKey] = trans;
				nextKey++;
			}
			
			[OnSerializing]
			public void OnSerializingMethod (StreamingContext context)
			{
				// Example: the keys (1,2,3) and (4,5,6) become [1,2,3,4,5,6].
				transFloats = new float[translationKeys.Length * 3];
				int floatIndex = 0;
				for (int i = 0; i < translationKeys.Length; i++) {
					Vector3 vec = translationKeys [i];
					transFloats [floatIndex++] = vec.x;
					transFloats [floatIndex++] = vec.y;
					transFloats [floatIndex++] = vec.z;
				}
			}
			
			[OnDeserialized]
			public void OnDeserializedMethod (StreamingContext context)
			{
				// The key count comes from the array length, so six floats give two keys; the
				// float copy is dropped afterwards.
				translationKeys = new Vector3[transFloats.Length / 3];
				int floatIndex = 0;
				for (int i = 0; i < translationKeys.Length; i++) {
					float x = transFloats [floatIndex++];
					float y = transFloats [floatIndex++];
					float z = transFloats [floatIndex++];
					translationKeys [i] = new Vector3 (x, y, z);
				}
				transFloats = null;
			}
		}
		
		[Serializable]
		public class RotationTrack : Track
		{
			[NonSerialized]
			public Quaternion[] rotationKeys;

			/// <summary>
			/// Flat copy of rotationKeys with four floats per key, in x, y, z, w order.
			/// </summary>
			float[] quatFloats;
			
			public RotationTrack (string targetName, int targetIndex, int numKeys) : base (targetName, targetIndex, numKeys)
			{
				rotationKeys = new Quaternion[numKeys];
			}
			
			public void AddKey (float time, Quaternion rot)
			{
				if (nextKey >= NumKeys) {
					Debug.LogError ("Attempt to add to many keys");
				}
				if (nextKey > 0 && time <= times [nextKey - 1]) {
					Debug.LogError ("Key added out of order");
				}
				times [nextKey] = time;
				rotationKeys [nextKey] = rot;
				nextKey++;
			}
			
			[OnSerializing]
			public void OnSerializingMethod (StreamingContext context)
			{
				quatFloats = new float[rotationKeys.Length * 4];
				int floatIndex = 0;
				for (int i = 0; i < rotationKeys.Length; i++) {
					UnityEngine.Quaternion quat = rotationKeys [i];
					quatFloats [floatIndex++] = quat.x;
					quatFloats [floatIndex++] = quat.y;
					quatFloats [floatIndex++] = quat.z;
					quatFloats [floatIndex++] = quat.w;
				}
			}
			
			[OnDeserialized]
			public void OnDeserializedMethod (StreamingContext context)
			{
				// Eight floats give two quaternions, read back in the x, y, z, w order written
				// above.
				rotationKeys = new Quaternion[quatFloats.Length / 4];
				int floatIndex = 0;
				for (int i = 0; i < rotationKeys.Length; i++) {
					float x = quatFloats [floatIndex++];
					float y = quatFloats [floatIndex++];
					float z = quatFloats [floatIndex++];
					float w = quatFloats [floatIndex++];
					rotationKeys [i] = new Quaternion (x, y, z, w);
				}
				quatFloats = null;
			}
		}
		
		[Serializable]
		public abstract class Track
		{
			public string TargetName;
			public int DefaultTargetIndex;
			public int NumKeys;
			/// <summary>
			/// One time per key, filled in order by AddKey; NumKeys fixes the capacity at
			/// construction.
			/// </summary>
			public readonly float[] times;
			/// <summary>
			/// Slot the next AddKey writes, which equals the number of keys added so far.
			/// </summary>
			protected int nextKey;
			
			protected Track (string targetName, int targetIndex, int numKeys)
			{
				TargetName = targetName;
				this.DefaultTargetIndex = targetIndex;
				NumKeys = numKeys;
				times = new float[numKeys];
			}
		}

		/// <summary>
		/// Latest final key time across all tracks; it stays zero until the first track is added.
		/// </summary>
		public float Duration;
		
		public List<TranslationTrack> TranslationTracks = new List<TranslationTrack> ();
		public List<RotationTrack> RotationTracks = new List<RotationTrack> ();
		/// <summary>
		/// Root motion set by SetGlobalTranslation, stored as SVector3 and handed out as Vector3 by
		/// the properties below.
		/// </summary>
		private SVector3 _rootLinearTransform;
		private SVector3 _rootLinearTransformRate;
		
		public Vector3 RootLinearTranslation {
			get {
				return _rootLinearTransform;
			}
		}
		
		public Vector3 RootLinearTranslationRate {
			get {
				return _rootLinearTransformRate;
			}
		}
		
		public float RootLinearRotation {
			get;
			private set;
		}
		
		public float RootLinearYRotationRate {
			get;
			private set;
		}
		
		public bool HasRootLinearTranslation {
			get;
			private set;
		}
		
		public bool HasRootLinearYRotation {
			get;
			private set;
		}
		
		/// <summary>
		/// Animations registered through AddStartPose; a repeated pose is not added twice.
		/// </summary>
		private List<CoreAnimation> startPoseAnims = new List<CoreAnimation> (3);
		
		/// <summary>
		/// Expects times in rising order, so the last time is the track's end. Example: with
		/// Duration 2.0, a track ending at 2.5 logs a warning and raises Duration to 2.5, while a
		/// track ending at 1.5 warns but leaves 2.0. While Duration is still zero, the first track
		/// sets it without a warning.
		/// </summary>
		public void AddTranslationTrack (float[] times, Vector3[] transKeys, string targetName, int targetIndex)
		{
			if (times.Length != transKeys.Length) {
				Debug.LogError ("Key data lengths are uneven");
			}
			TranslationTrack track = new TranslationTrack (targetName, targetIndex, times.Length);
			for (int i = 0; i < times.Length; i++) {
				track.AddKey (times [i], transKeys [i]);
			}
			TranslationTracks.Add (track);
			float max = times [times.Length - 1];
			if (Duration != 0f && !Mathf.Approximately (Duration, max)) {
				Debug.LogWarning (Name + " Anim has tracks with different durations. Track " + targetName + " Duration " + max + " Anim Duration " + Duration);
			}
			if (max > Duration) {
				Duration = max;
			}
		}
		
		/// <summary>
		/// Follows the same rules as AddTranslationTrack and shares Duration with the translation
		/// tracks.
		/// </summary>
		public void AddRotationTrack (float[] times, Quaternion[] rotKeys, string targetName, int targetIndex)
		{
			if (times.Length != rotKeys.Length) {
				Debug.LogError ("Key data lengths are uneven");
			}
			RotationTrack track = new RotationTrack (targetName, targetIndex, times.Length);
			for (int i = 0; i < times.Length; i++) {
				track.AddKey (times [i], rotKeys [i]);
			}
			RotationTracks.Add (track);
			float max = times [times.Length - 1];
			if (Duration != 0f && !Mathf.Approximately (Duration, max)) {
				Debug.LogWarning (Name + " Anim has tracks with different durations. Track " + targetName + " Duration " + max + " Anim Duration " + Duration);
			}
			if (max > Duration) {
				Duration = max;
			}
		}
		
		/// <summary>
		/// The rate is total movement over time t: (0,0,3) over t = 1.5 gives (0,0,2) per unit of
		/// time.
		/// </summary>
		public void SetGlobalTranslation (Vector3 vec, float t)
		{
			_rootLinearTransform = new SVector3 (vec);
			_rootLinearTransformRate = new SVector3 (vec / t);
			HasRootLinearTranslation = true;
		}
		
		/// <summary>
		/// Same split for Y rotation: an amount of 90 over t = 2 gives a rate of 45.
		/// </summary>
		public void SetGlobalYRotation (float amount, float t)
		{
			RootLinearRotation = amount;
			RootLinearYRotationRate = amount / t;
			HasRootLinearYRotation = true;
		}

		#region Triggers

		internal void AddStartPose (CoreAnimation pose)
		{
			if (!startPoseAnims.Contains (pose)) {
				startPoseAnims.Add (pose);
			}
		}
		 
		internal bool IsStartPose (CoreAnimation pose)
		{
			return startPoseAnims.Contains (pose);
		}
		/// <summary>
		/// Highest trigger number set so far, not a count of set triggers: setting only trigger 3
		/// makes it 3.
		/// </summary>
		internal int NumTriggerTimes;
		/// <summary>
		/// float.MinValue marks a trigger that has not been set.
		/// </summary>
		float[] triggerTimes;
		 
		internal void SetTriggerTime (int triggerNum, float time)
		{
			if (triggerNum <= 0 || triggerNum > NumTriggers) {
				MyDebug.Error ("Animation", "Trigger num " + triggerNum + " out of range in anim " + Name);
			} else {
				// Setting a trigger to a different time warns, then the newer time replaces the
				// old one.
				if (triggerTimes [triggerNum - 1] != float.MinValue && triggerTimes [triggerNum - 1] != time) {
					MyDebug.Warning ("Animation", "Trigger " + triggerNum + " conflicting values set " + Name);
				}
				triggerTimes [triggerNum - 1] = time;
				if (triggerNum > NumTriggerTimes) {
					NumTriggerTimes = triggerNum;
				}
			}
		}
		 
		/// <summary>
		/// An out-of-range number logs an error and returns float.MinValue; an unset trigger fails
		/// the assert and also returns float.MinValue.
		/// </summary>
		internal float GetTriggerTime (int triggerNum)
		{
			if (triggerNum <= 0 || triggerNum > NumTriggers) {
				MyDebug.Error ("Animation", "Attempting to get invalid trigger num " + triggerNum + " out of range in anim " + Name);
				return float.MinValue;
			}
			float result = triggerTimes [triggerNum - 1];
			MyDebug.Assert (result != float.MinValue, "Animation", "Attempting to get trigger that has not been set " + Name + " Trigger " + triggerNum);
			return result;
		}
		
		void InitTriggerTimes ()
		{
			triggerTimes = new float[NumTriggers];
			for (int i = 0; i < triggerTimes.Length; i++) {
				triggerTimes [i] = float.MinValue;
			}
		}

		internal string SoundSet;

		#endregion
		
		/// <summary>
		/// Binary deserialization runs no constructor or field initializer, so fields missing from
		/// the stream arrive null and are rebuilt here.
		/// </summary>
		[OnDeserialized]
		void OnDeserialized (StreamingContext context)
		{
			if (triggerTimes == null) {
				InitTriggerTimes ();
			}
			if (startPoseAnims == null) {
				startPoseAnims = new List<CoreAnimation> (2);
			}
		}
		
		/// <summary>
		/// Fills the two caller-supplied arrays, indexed by bone of skel, with the index of the
		/// track driving that bone, or -1 when none does. numBones comes from rotationTracks, so
		/// translationTracks must be at least that long.
		/// </summary>
		internal void GetOrCreateBoneMap(CoreSkeleton skel, int[] rotationTracks, int[] translationTracks)
		{
			
			int numBones = rotationTracks.Length;
			for(int i = 0; i < numBones; i++){
				rotationTracks[i] = -1;
				translationTracks[i] = -1;
			}
			
			// On the animation's own skeleton the stored target indices are used directly, and
			// indices outside the arrays are skipped.
			if(skel.Name == this.DefaultSkeletonName){
				for(int i = 0; i < RotationTracks.Count; i++){
					int idx = RotationTracks[i].DefaultTargetIndex;
					if(idx < 0 || idx >= numBones){
						continue;
					}
					rotationTracks[idx] = i;
				}
				for(int i = 0; i < TranslationTracks.Count; i++){
					int idx = TranslationTracks[i].DefaultTargetIndex;
					if(idx < 0 || idx >= numBones){
						continue;
					}
					translationTracks[idx] = i;
				}
			} else {
				// On another skeleton, each target index becomes a bone name on the default
				// skeleton, which is then looked up in skel. Example: a track aimed at index 5,
				// named Spine there, with Spine at index 2 in skel, sets entry 2 to that track.
				// Names missing from skel give -1 and are skipped. If two tracks reach one bone,
				// the later track wins.
				string[] boneNames = CoreSkeleton.GetSkeleton(this.DefaultSkeletonName).BoneNames;
				for(int i = 0 ; i < RotationTracks.Count; i++){
					int idx = RotationTracks[i].DefaultTargetIndex;
					string name = boneNames[idx];
					idx = Array.IndexOf(skel.BoneNames, name);
					if(idx < 0 || idx >= numBones){
						continue;
					}
					rotationTracks[idx] = i;
				}
				for(int i = 0; i < TranslationTracks.Count; i++){
					int idx = TranslationTracks[i].DefaultTargetIndex;
					string name = boneNames[idx];
					idx = Array.IndexOf(skel.BoneNames, name);
					if(idx < 0 || idx >= numBones){
						continue;
					}
					translationTracks[idx] = i;
				}
			}
		}
	}
}
