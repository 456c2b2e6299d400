/*
 * Loads serialized animation paks named in a text resource into a name-keyed animation table and
 * the shared skeleton registry, and runs per-frame skeleton updates on a fixed pool of four worker
 * threads. InitForGame must run first to start the workers. Each frame, BeginUpdateAnimations
 * folds queued additions and removals into the active list and opens every worker's gate. The
 * workers then pull skeletons from that list through one cursor guarded by a single lock.
 * WaitUntilUpdateCompleted blocks the caller until every worker has finished, so anything that
 * changes the active list calls it first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Animation
{
	public static class AnimationManager
	{
		/// <summary>
		/// Holds the contents of one pak; the Add methods skip, with a warning, any skeleton or
		/// animation whose name is already present, so the first one added under a name is kept.
		/// </summary>
		[Serializable]
		public class AnimPak
		{
			public List<CoreAnimation> Animations = new List<CoreAnimation>();
			public List<CoreSkeleton> Skeletons = new List<CoreSkeleton>();
			
			public AnimPak ()
			{
			}
			
			public void AddSkeleton (CoreSkeleton skel)
			{
				if (Skeletons.Exists (x => (x.Name == skel.Name))) {
					Debug.LogWarning ("Skeleton with this name already exists. Not adding. " + skel.Name);
					return;
				}
				Skeletons.Add (skel);
			}
			
			public void AddSkeletons (List<CoreSkeleton> skels)
			{
				foreach (CoreSkeleton skel in skels) {
					AddSkeleton (skel);
				}
			}
			
			public void AddAnimation (CoreAnimation anim)
			{
				if (Animations.Exists (x => (x.Name == anim.Name))) {
					Debug.LogWarning ("Animation with this name already exists. Not adding. " + anim.Name);
					return;
				}
				Animations.Add (anim);
			}
			
			public void AddAnimations (List<CoreAnimation> anims)
			{
				foreach (CoreAnimation anim in anims) {
					AddAnimation (anim);
				}
			}
			
			/// <summary>
			/// Deserializes through the restricted binder below; any exception, including a
			/// rejected type, is logged and yields null, and the stream is closed on both paths.
			/// </summary>
			public static AnimPak LoadFromBytes (byte[] bytes, string pakName)
			{
				AnimPak pak = null;
				MemoryStream stream = null;
				try {
					stream = new MemoryStream (bytes);
					BinaryFormatter bformat = new BinaryFormatter ();
					bformat.Binder = new AnimPakBinder ();
					pak = (AnimPak)bformat.Deserialize (stream);
				} catch (Exception e) {
					MyDebug.Error ("Animation", "Exception loading anim pak " + pakName + "\n" + e);
				} finally {
					if (stream != null) {
						stream.Close ();
					}
				}
				return pak;
			}
			
			/// <summary>
			/// Resources.Load takes a path relative to a Resources folder without extension; the
			/// TextAsset is unloaded once its bytes are deserialized, and null comes back when the
			/// asset is missing or fails to load.
			/// </summary>
			public static AnimPak LoadFromResource (string resName)
			{
				TextAsset ta = Resources.Load (resName) as TextAsset;
				if (ta == null) {
					MyDebug.Error ("Animation", "Unable to load animation pak " + resName);
					return null;
				}
				byte[] bytes = ta.bytes;
				AnimPak pak = LoadFromBytes (bytes, resName);
				Resources.UnloadAsset (ta);
				return pak;
			}
			
			// only animation data types and generic collections may be read from a pak
			sealed class AnimPakBinder : SerializationBinder
			{
				/// <summary>
				/// Throws for any type whose name neither starts with this project's namespace
				/// prefix nor is a System.Collections.Generic type from mscorlib; returning null
				/// for allowed types leaves resolution to the formatter's default.
				/// </summary>
				public override Type BindToType (string assemblyName, string typeName)
				{
					bool allowed = typeName.StartsWith ("Irrelevant.Assets.Scripts.", StringComparison.Ordinal)
						|| (assemblyName.StartsWith ("mscorlib", StringComparison.Ordinal)
							&& typeName.StartsWith ("System.Collections.Generic.", StringComparison.Ordinal));
					if (!allowed) {
						throw new SerializationException ("Type not allowed in anim pak: " + typeName);
					}
					return null;
				}
			}
		}
		
		const int NUM_WORKER_THREADS = 4;
		/// <summary>
		/// Workers not yet done with the current frame: BeginUpdateAnimations sets it to four, and
		/// each worker decrements it under threadSyncObject.
		/// </summary>
		static volatile int numThreadsStillBusy;
		/// <summary>
		/// Shared cursor into activeSkeletonList; workers read and advance it under the lock, so
		/// each skeleton is taken by one worker per frame.
		/// </summary>
		static int nextSkeletonToProcess;
		/// <summary>
		/// One manual-reset gate per worker: Set releases that worker for a frame, and the worker
		/// resets its own gate when done.
		/// </summary>
		static ManualResetEvent[] _Gates;
		static float updateTimeDelta;
		/// <summary>
		/// Additions and removals requested between frames wait here and reach activeSkeletonList
		/// only while no worker is running.
		/// </summary>
		static List<Skeleton> toAddList = new List<Skeleton> ();
		static List<Skeleton> toRemoveList = new List<Skeleton> ();
		static List<Skeleton> activeSkeletonList = new List<Skeleton> ();
		static object threadSyncObject = new object ();
		static Thread[] processThreads = null;
		
		// place to store serialized animations as resources that will bundle into packs
		public static readonly string pakListFile = "Pak_List.txt";
		/// <summary>
		/// Resources.Load paths are relative to Assets/Resources, so pakFolder and pakListPath
		/// serve loading, while the Full variants give project paths such as Assets/Resources/Built
		/// Resources/Animation/Pak_List.txt.
		/// </summary>
		public static readonly string pakFolder = "Built Resources/Animation/";
		public static readonly string pakFullPath = "Assets/Resources/" + pakFolder;
		public static readonly string pakListPath = pakFolder + pakListFile;
		public static readonly string pakListFullPath = "Assets/Resources/" + pakListPath;
		
		public static void ReadData ()
		{
			// The extension is stripped because Resources.Load expects none: Built
			// Resources/Animation/Pak_List.txt becomes Built Resources/Animation/Pak_List.
			string lf = pakListPath.Remove (pakListPath.IndexOf (".txt"));
			TextAsset packList = Resources.Load (lf) as TextAsset;
			if (packList == null) {
				MyDebug.Warning ("Cannot load pak list file: " + pakListPath);
				return;
			}
			StringReader sr = new StringReader (packList.text);
			string pakFileName;
			// Each line names one pak resource, and reading stops at the end of the text; LoadPak
			// skips a pak that fails to load.
			while (true) {
				pakFileName = sr.ReadLine ();
				if (pakFileName == null) {
					break;
				}
				LoadPak (pakFileName);
			}
		}
		
		public static void LoadPak (string pakName)
		{
			AnimPak pak = AnimPak.LoadFromResource (pakName);
			if (pak == null) {
				return;
			}
			foreach (CoreAnimation anim in pak.Animations) {
				// Dictionary.Add throws if an animation name was already registered by an earlier
				// pak.
				anims.Add (anim.Name, anim);
			}
			// CoreSkeleton.AddSkeletons appends without checking names.
			CoreSkeleton.AddSkeletons (pak.Skeletons);
		}
		
		/// <summary>
		/// Animations from every loaded pak, keyed by animation name.
		/// </summary>
		static Dictionary<string, CoreAnimation> anims = new Dictionary<string, CoreAnimation> ();
		
		/// <summary>
		/// An unknown name gives null rather than an exception.
		/// </summary>
		public static CoreAnimation GetAnimFromID (string name)
		{
			CoreAnimation anim = null;
			
			if (anims.TryGetValue (name, out anim)) {
				return anim;
			} else {
				return null;
			}
		}
		
		public static void InitForGame ()
		{
			// Lets any frame in flight finish before the lists the workers read are cleared.
			WaitUntilUpdateCompleted ();
			// Workers are created once per process, and later calls only clear the lists. Each
			// thread receives its index, which selects its gate.
			if (processThreads == null) {
				processThreads = new Thread[NUM_WORKER_THREADS];
				_Gates = new ManualResetEvent[NUM_WORKER_THREADS];
				for (int i = 0; i < NUM_WORKER_THREADS; i++) {
					processThreads [i] = new Thread (new ParameterizedThreadStart (AsyncWorkerStart));
					_Gates [i] = new ManualResetEvent (false);
					processThreads [i].Start (i);
				}
			}
			toAddList.Clear ();
			toRemoveList.Clear ();
			activeSkeletonList.Clear ();
		}
		
		public static void BeginUpdateAnimations (float deltaTime)
		{
			// The previous frame must finish first, so the active list is never modified while
			// workers iterate it.
			WaitUntilUpdateCompleted ();
			foreach (Skeleton sk in toRemoveList) {
				activeSkeletonList.Remove (sk);
			}
			activeSkeletonList.AddRange (toAddList);
			toAddList.Clear ();
			toRemoveList.Clear ();
			updateTimeDelta = deltaTime;
			nextSkeletonToProcess = 0;
			// The busy count is set before any gate opens, so WaitUntilUpdateCompleted cannot see
			// zero before the workers start.
			numThreadsStillBusy = NUM_WORKER_THREADS;
			for (int i = 0; i < NUM_WORKER_THREADS; i++) {
				_Gates [i].Set ();
			}
		}
		
		/// <summary>
		/// Polls the busy count every millisecond; it returns at once when no frame has started,
		/// since the count is then zero.
		/// </summary>
		public static void WaitUntilUpdateCompleted ()
		{
			while (true) {
				int busy = 0;
				lock (threadSyncObject) {
					busy = numThreadsStillBusy;
				}
				if (busy == 0) {
					break;
				}
				Thread.Sleep (1);
			}
		}
		
		internal static Skeleton AllocateManagedSkeleton (CoreSkeleton cs)
		{
			// Every skeleton gets MaxSupportedBones matrices regardless of its own bone count, and
			// it joins updates only at the next BeginUpdateAnimations.
			Matrix4x4[] matrices = new Matrix4x4[CoreSkeleton.MaxSupportedBones];
			Skeleton sk = new Skeleton (cs, matrices);
			toAddList.Add (sk);
			return sk;
		}
		
		internal static void FreeAllocatedSkeleton (Skeleton cs)
		{
			// Removal is deferred the same way, until the next BeginUpdateAnimations.
			toRemoveList.Add (cs);
		}
		
		static void UpdateSkeletons ()
		{
			while (true) {
				Skeleton sk = null;
				lock (threadSyncObject) {
					// Example: with 10 active skeletons, indices 0 to 9 are handed out one at a
					// time across the four workers; once the cursor reaches 10, every worker
					// leaves the loop.
					if (nextSkeletonToProcess >= activeSkeletonList.Count) {
						break;
					}
					sk = activeSkeletonList [nextSkeletonToProcess];
					nextSkeletonToProcess++;
				}
				UpdateSkeleton (sk, updateTimeDelta);
			}
		}
		
		static void UpdateSkeleton (Skeleton sk, float deltaTime)
		{
			sk.UpdateAndApplyAnimations (deltaTime);
			sk.SetAllModelSpaceTransforms ();
			sk.SetSkinningMatrices ();
		}
		
		static void AsyncWorkerStart (object gateNumberObj)
		{
			int gateNumber = (int)gateNumberObj;
			while (true) {
				// Blocks until BeginUpdateAnimations sets this gate. The gate is reset before the
				// busy count drops, so once the main thread sees zero it can Set the gate again
				// without a late Reset erasing that signal.
				_Gates [gateNumber].WaitOne ();
				UpdateSkeletons ();
				_Gates [gateNumber].Reset ();
				lock (threadSyncObject) {
					numThreadsStillBusy--;
				}
				Thread.Sleep (0);
			}
		}
	}
}
