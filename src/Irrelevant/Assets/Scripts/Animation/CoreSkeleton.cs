/*
 * Describes skeletons as flat arrays of bones linked by parent and child indices, and keeps a
 * static registry of them looked up by name. CreateFromUnityObject builds one from a transform
 * hierarchy: transforms whose names end in _NS go after all the others, and every bone exists
 * before any parents are linked. Each bone's offset and rotation are NonSerialized and pass
 * through a seven-float array during binary serialization. GetOrCreateBoneMapFromOther caches, per
 * other skeleton name, where each of that skeleton's bones sits in this one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;

using Irrelevant.Assets.Scripts.Debugging;
namespace Irrelevant.Assets.Scripts.Animation
{
    [Serializable]
    public class CoreBone
    {
        public readonly string Name;
        public int ParentIndex = -1;
        public List<int> ChildIndices = new List<int>();

        [NonSerialized]
        public Vector3 Offset;
        [NonSerialized]
        public Quaternion Rotation;

        /// <summary>
        /// Offset x, y, z then rotation x, y, z, w; filled only for serialization and cleared after
        /// it is read back.
        /// </summary>
        float[] serFloats;

        public CoreBone (string name, Vector3 offset, Quaternion rotation)
        {
            Name = name;
            this.Offset = offset;
            this.Rotation = rotation;
        }

        [OnSerializing]
        public void OnSerializingMethod (StreamingContext context)
        {
            serFloats = new float[7];
            serFloats [0] = Offset.x;
            serFloats [1] = Offset.y;
            serFloats [2] = Offset.z;
            serFloats [3] = Rotation.x;
            serFloats [4] = Rotation.y;
            serFloats [5] = Rotation.z;
            serFloats [6] = Rotation.w;
        }

        [OnDeserialized]
        public void OnDeserializedMethod (StreamingContext context)
        {
            Offset = new Vector3 (serFloats [0], serFloats [1], serFloats [2]);
            Rotation = new Quaternion (serFloats [3], serFloats [4], serFloats [5], serFloats [6]);
            serFloats = null;
        }

    }

    [Serializable]
    public class CoreSkeleton
    {
        /// <summary>
        /// Number of matrices AnimationManager allocates for each managed skeleton.
        /// </summary>
        public const int MaxSupportedBones = 32; // might as well match the maximum skeleton size

        public readonly string Name;
        public readonly CoreBone[] Bones;
        /// <summary>
        /// Parallel to Bones: BoneNames[i] is Bones[i].Name, kept in step by SetBone.
        /// </summary>
        public readonly string[] BoneNames;

        /// <summary>
        /// The bone whose parent lies outside the bone list, or -1; NumRootBones counts such bones
        /// plus any bones with no parent at all.
        /// </summary>
        public int RootBoneIndex = -1;
        public int NumRootBones = 0;
        /// <summary>
        /// Bones 0 to NumSkinnedBones-1 are the skinned ones, and the rest follow them.
        /// </summary>
        public int NumSkinnedBones;

        public CoreSkeleton (string name, int numBones)
        {
            this.Name = name;
            this.Bones = new CoreBone[numBones];
            this.BoneNames = new string[numBones];
            NumSkinnedBones = numBones;
        }
        
        #region Instantiation

        /// <summary>
        /// Registry shared by every lookup; filled through AddSkeletons, which does not reject
        /// duplicate names.
        /// </summary>
        static List<CoreSkeleton> skeletons = new List<CoreSkeleton> ();

        public static CoreSkeleton CreateFromUnityObject (string name, GameObject hierarchy)
        {
	
            // An empty list logs an error but still produces a skeleton with zero bones.
            List<Transform> childList = ObjectHelper.GetListOfChildTransforms (hierarchy.transform, true);
            Transform[] childs = childList.ToArray ();
            if (childs == null || childs.Length == 0) {
	    	MyDebug.Error ("Animation", "No bones found to make skeleton from");
            }
            List<Transform> skinnedTransforms = new List<Transform> (childs.Length);
            List<Transform> nonSkinnedTransforms = new List<Transform> (childs.Length);
            foreach (Transform t in childs) {
	    	// Example: children A, B_NS, C are reordered to A, C, B_NS, with NumSkinnedBones set
	    	// to 2.
	    	if (t.name.EndsWith ("_NS")) {
		    nonSkinnedTransforms.Add (t);
                } else {
		    skinnedTransforms.Add (t);
		}
            }
            // rearrange - all skinned first.
            // for now the rest are just renderers
            for (int i = 0; i < skinnedTransforms.Count; i++) {
	    	childs [i] = skinnedTransforms [i];
             }
            for (int i = 0; i < nonSkinnedTransforms.Count; i++) {
	    	childs [skinnedTransforms.Count + i] = nonSkinnedTransforms [i];
            }
            
            CoreSkeleton skel = new CoreSkeleton (name, childs.Length);
            // skinned bones must be first n numbers of list
            skel.NumSkinnedBones = skinnedTransforms.Count;
            // make all before doing anything else that requires all bones existing
            int boneIndex = 0;
            // All bones must exist before linking, because MakeParent writes to both the parent
            // and the child.
            foreach (Transform trans in childs) {
	    	Vector3 offset = childs [boneIndex].localPosition;
	    	UnityEngine.Quaternion rot = childs [boneIndex].localRotation;
	    	CoreBone bone = new CoreBone (trans.name, offset, rot);
	    	skel.SetBone (bone, boneIndex);
	    	boneIndex++;
            }
            boneIndex = 0;
            {
	    	foreach (Transform child in childs) {
		    Transform trans = child;
		    int parentIndex = -1;
		    if (trans.parent != null) {
	            // find parent and connect parent child relationship
	            // assumes only one hierarchy
			parentIndex = Array.FindIndex (childs, x => (x.name == trans.parent.name));
			// Parents are matched by name, so with duplicate names the first match is used; a
			// parent not in the list makes this bone the root.
			if (parentIndex != -1) {
			    skel.MakeParent (parentIndex, boneIndex);
			} else {
		    	    skel.SetRoot (boneIndex);
			    skel.NumRootBones++;
			}
		    } else {
			skel.NumRootBones++;
		    }
		    boneIndex++;
            	}
	    }
            return skel;
        }

        

	
        /// <summary>
        /// Linear search by name: an unknown name fails the assert and returns null, and with
        /// duplicate names the first registered skeleton is returned.
        /// </summary>
        public static CoreSkeleton GetSkeleton (string name)
        {
            CoreSkeleton skel = skeletons.Find (x => (x.Name == name));
	    MyDebug.Assert (skel != null, "Animation", "Skeleton not found " + name);
	
            return skel;
        }
        
        public static void AddSkeletons (List<CoreSkeleton> newSkelts)
        {
            foreach (CoreSkeleton skel in newSkelts) {
                MyDebug.Info ("Animation", "Added Skeleton " + skel.Name + " Bones " + skel.Bones.Length);
            }
            skeletons.AddRange (newSkelts);
        }

		#endregion

		#region Manipulation
		

        
        public void MakeParent (int parentID, int childID)
        {
            // Appends the child to the parent's list and overwrites the child's parent index,
            // leaving any earlier parent's list unchanged.
            Bones [parentID].ChildIndices.Add (childID);
            Bones [childID].ParentIndex = parentID;
        }

        public void SetRoot (int boneID)
        {
            // Only one root is expected; a second call fails the assert but still overwrites the
            // index.
            MyDebug.Assert (RootBoneIndex == -1, "Animation", "Root bone index already set for CoreSkeleton " + Name);
            RootBoneIndex = boneID;
        }

        public void SetBone (CoreBone bone, int index)
        {
            MyDebug.Assert (index >= 0 && index < Bones.Length, "Animation", "Attempt to set bone index out of range. Skel " + Name + " bone " + bone.Name + " Index " + index);
            // Each slot may be filled only once.
            MyDebug.Assert (Bones [index] == null, "Animation", "Bone index already used for CoreSkeleton " + Name);
            Bones [index] = bone;
            BoneNames [index] = bone.Name;
        }
		#endregion
        public int GetBoneIndex (string boneName)
        {
            // Returns -1 when no bone has that name.
            return Array.FindIndex (Bones, x => (x.Name == boneName));
        }
        
        public override string ToString ()
        {
            string printString = Name + " Bones " + Bones.Length + " Skinned Bones " + NumSkinnedBones + "\n";
            return printString;
        }

        private Dictionary<string, int[]> boneMapDict;

        /// <summary>
        /// The result is indexed by the other skeleton's bone index and gives this skeleton's index
        /// for the same name, or -1. Example: other [Hip, Spine] and this [Spine, Hip, Head] give
        /// [1, 0]. Maps are cached by the other skeleton's Name alone, and the cached array itself
        /// is returned.
        /// </summary>
        public int[] GetOrCreateBoneMapFromOther (CoreSkeleton other)
        {
            if (boneMapDict == null) {
	    	boneMapDict = new Dictionary<string, int[]> ();
            }
            int[] result;
            if (boneMapDict.TryGetValue (other.Name, out result)) {
	    	return result;
            }
            int[] newMap = new int[other.BoneNames.Length];
            for (int i = 0; i < other.BoneNames.Length; i++) {
	    	int otherIndex = Array.IndexOf (this.BoneNames, other.BoneNames [i]);
	    	newMap [i] = otherIndex;
            }
            boneMapDict.Add (other.Name, newMap);
            return newMap;
        }
        
    }
}
