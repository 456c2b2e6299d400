/*
 * Poses one instance of a skeleton from keyframed clips and turns the pose into skinning matrices.
 * The constructor copies the template's rest pose into per-bone local arrays and links the bones
 * into a first-child/next-sibling tree. It also computes model-space transforms and their inverses
 * as bind-pose matrices. StartAnimation or SetSoleAnimation picks a clip and maps its tracks to
 * bones. UpdateAndApplyAnimations advances the clip, cross-fading from the previous one while a
 * fade runs, and lets an optional procedural controller overwrite listed bones.
 * SetSkinningMatrices rebuilds the palette only after skinningPaletteCurrent has been cleared.
 */
using System;
using System.Diagnostics;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Irrelevant.Assets.Scripts.Animation
{
public class Skeleton
{
    /// <summary>
    /// Bone indices are stored as bytes, and byte.MaxValue (255) marks "no bone". With at most 254
    /// bones every real index is 253 or lower, so it never collides with that marker.
    /// </summary>
    public const int MaxBones = 254;
    public enum AnimMode{
        Once,
        Loop,
        FirstFrame,
        FinalFrame
    }
    
    public readonly CoreSkeleton CoreSkeleton;
    public readonly int NumSkinnedBones;

    /// <summary>
    /// Holds the bones whose ParentIndex is -1, in bone order; its length comes from the template's
    /// NumRootBones.
    /// </summary>
    public readonly byte[] RootBoneIndices;
    public readonly Quaternion[] LocalBoneRotations;
    public readonly Quaternion[] ModelSpaceBoneRotations;    
    public readonly Vector3[] LocalBoneTranslations;
    public readonly Vector3[] ModelSpaceBoneTranslations;
    /// <summary>
    /// Entry [i,0] is bone i's first child and [i,1] its next sibling, with 255 when absent, so the
    /// tree can be walked without per-bone lists.
    /// </summary>
    public readonly byte[,] ChildBoneIndices;
    /// <summary>
    /// Written by SetSkinningMatrices and handed out by GetSkinningMatrices.
    /// </summary>
    public Matrix4x4[] skinningPaletteBuffer;

    public OEAnimation RunningAnimation;
    public ProceduralAnimationControllerBase ProceduralAnim;
    private object syncObject = new object();
    /// <summary>
    /// Incremented on each palette rebuild, so the first rebuild makes it 0; a holder of an earlier
    /// value can see that the buffer was rewritten.
    /// </summary>
    public int skinningMatrixGeneration = -1;
    /// <summary>
    /// Per-thread cache of parent model-space matrices. [ThreadStatic] fields get no per-thread
    /// initializer, so SetSkinningMatrices allocates them on first use on each thread.
    /// </summary>
    [ThreadStatic] private static Matrix4x4[] scratchTransforms;
    [ThreadStatic] private static bool[] scratchMatrixValid;
    //used to lerp-smooth transitions between two animations
    private float crossFade = 1f; 
    /// <summary>
    /// crossFade rises by deltaTime / crossFadeTime per update. For example, 0.033 s frames add 0.1
    /// each, so a fade ends after about 10 frames.
    /// </summary>
    private float crossFadeTime = 0.33f;
    //bindPosMatrix modelSpaceBoneTransform parentBoneInverseTransform (local bone position)
    //transforms the vertices to the root/model/skeleton's origin, NOT the bones origin
    Matrix4x4[] bindPosMatrices;
    //the anim we are blending towards
    OEAnimation fadingAnimation; 
    //tracks which anim track drives each bone's rotation...-1 is none.
    //this lets us look it up in O(1) vs iterating every frame
    int[] runningAnimBoneRotTrack;
    /// <summary>
    /// These are the maps of the clip being faded out. SwapBoneTrackMaps moves the running maps
    /// here when a new clip starts, so they need no rebuild.
    /// </summary>
    int[] fadingAnimBoneRotTrack;
    int[] runningAnimBoneTransTrack;
    int[] fadingAnimBoneTransTrack;
    //skinning palette is the "uber" variant of bind pos matrices...contains the updated matrices necessary
    //to transform every vertice of the unanimated model into the animated model. In all other cases, this
    //data would be precomputed, but here, we pretty much have to recompute it every frame
    bool skinningPaletteCurrent;

    public Skeleton(CoreSkeleton templateSkel, Matrix4x4[] paletteBuffer)
    {
        int numBones = templateSkel.Bones.Length;
        MyDebug.Assert(numBones <= MaxBones, "Animation", "Too many bones in skeleton " + templateSkel.Name +
                            " Bones " + numBones + " Max " + MaxBones);
        CoreSkeleton = templateSkel;
        this.skinningPaletteBuffer = paletteBuffer; // ownership is passed to this skeleton
        NumSkinnedBones = templateSkel.NumSkinnedBones;
        
        LocalBoneRotations = new Quaternion[numBones];
        LocalBoneTranslations = new Vector3[numBones];
        ModelSpaceBoneRotations = new Quaternion[numBones];
        ModelSpaceBoneTranslations = new Vector3[numBones];
        ChildBoneIndices = new byte[numBones, 2];
        for (int i = 0; i < numBones; i++)
        {
            ChildBoneIndices[i, 0] = byte.MaxValue;
            ChildBoneIndices[i, 1] = byte.MaxValue;
        }
        int numRootBones = 0;
        RootBoneIndices = new byte[templateSkel.NumRootBones];
        for (int i = 0; i < numBones; ++i)
        {
            LocalBoneRotations[i] = templateSkel.Bones[i].Rotation;
            LocalBoneTranslations[i] = templateSkel.Bones[i].Offset;
            int parentIdx = templateSkel.Bones[i].ParentIndex;
            if (parentIdx == -1)
            {
                RootBoneIndices[numRootBones++] = (byte) i;
                continue;
            }
            // Example: bones 1 and 2 are both children of 0. Bone 1 becomes 0's first child; bone
            // 2 is then appended by walking the sibling chain from 1, which sets [1,1] = 2.
            if (ChildBoneIndices[parentIdx, 0] == byte.MaxValue)
                ChildBoneIndices[parentIdx, 0] = (byte) i;
            else
            {
	            byte siblingIdx = ChildBoneIndices[parentIdx, 0];
	            while (ChildBoneIndices[siblingIdx, 1] != byte.MaxValue)
	                siblingIdx = ChildBoneIndices[siblingIdx, 1];
	            ChildBoneIndices[siblingIdx, 1] = (byte) i;
            }
        }
        // Bind-pose matrices are the inverses of the model-space transforms, so those transforms
        // must be computed first.
        SetAllModelSpaceTransforms();
        CreateBindPoseMatrices();

        runningAnimBoneRotTrack = new int[numBones];
        fadingAnimBoneRotTrack = new int[numBones];
        runningAnimBoneTransTrack = new int[numBones];
        fadingAnimBoneTransTrack = new int[numBones];
    }

    public void SetAllModelSpaceTransforms()
    {
        for (int i = 0; i < RootBoneIndices.Length; ++i)
            SetModelSpaceTransformsRecursive(RootBoneIndices[i], Vector3.zero,
                                            Quaternion.identity);
    }
    
    void SetModelSpaceTransformsRecursive(int boneIndex, Vector3 parentTranslation, Quaternion parentRotation)
    {
	    SetModelSpaceTransform(boneIndex, parentTranslation, parentRotation);
        int siblingIdx = ChildBoneIndices[boneIndex, 0];
        while (siblingIdx != byte.MaxValue) // walking the sibling hierarchy
        {
            SetModelSpaceTransformsRecursive(siblingIdx, ModelSpaceBoneTranslations[boneIndex],
                                        ModelSpaceBoneRotations[boneIndex]);
            siblingIdx = ChildBoneIndices[siblingIdx, 1];
        }
    }

    void SetModelSpaceTransform(int boneIndex, Vector3 parentTranslation,
                                        Quaternion parentRotation)
    {
        var localTranslation = LocalBoneTranslations[boneIndex];
        var localRotation = LocalBoneRotations[boneIndex];
        // Rotating the local offset by the parent's rotation and then adding the parent's position
        // gives the model-space position; the parent's rotation is composed before the bone's own.
        localTranslation = parentRotation * localTranslation;
        localTranslation += parentTranslation;
        localRotation = parentRotation * localRotation;
        ModelSpaceBoneTranslations[boneIndex] = localTranslation;
        ModelSpaceBoneRotations[boneIndex] = localRotation;
    }

    public void StartAnimation(CoreAnimation ca)
    {
        StartAnimation(ca, AnimMode.Loop);
    }

    /// <summary>
    /// The current clip becomes the fading one and the blend restarts at 0. No fade is kept when
    /// the same clip is restarted after being held on its first frame, or when IsStartPose holds
    /// for the old clip.
    /// </summary>
    public void StartAnimation(CoreAnimation ca, AnimMode mode)
    {
        lock (syncObject)
        {
            fadingAnimation = RunningAnimation;
            crossFade = 0f;
            skinningPaletteCurrent = false; 
            if (fadingAnimation != null)
            {
                if (fadingAnimation.CoreAnimation == ca)
                {
                    if (fadingAnimation.PlayMode == AnimMode.FirstFrame)
                    {
                        fadingAnimation = null;
                    }
                }
                else if (ca.IsStartPose(fadingAnimation.CoreAnimation))
                    fadingAnimation = null;
            }
            RunningAnimation = new OEAnimation(ca, mode);
            // A FinalFrame clip starts at its end time.
            if (mode == AnimMode.FinalFrame)
                RunningAnimation.SetTime(ca.Duration);
            // The swap comes first, so the old running maps become the fading maps and the freed
            // arrays are refilled for the new clip.
            SwapBoneTrackMaps();
	        SetRunningAninBoneTracks();
            if (ca.DefaultSkeletonName != CoreSkeleton.Name)
                RunningAnimation.MapBones(runningAnimBoneRotTrack, runningAnimBoneTransTrack);
            // With no fade, bones go back to the rest pose, so bones the new clip leaves untouched
            // do not keep the old pose.
            if (fadingAnimation == null)
                ResetAllBones();
        }
    }

    public void StartProceduralAnimation(ProceduralAnimationControllerBase procAnim)
    {
        lock (syncObject)
        {
            ProceduralAnim = procAnim;
        }
    }

    /// <summary>
    /// Switches clips instantly: no fade, crossFade at 1, and any procedural controller is dropped.
    /// Bones are reset before the maps are rebuilt, so untracked bones show the rest pose.
    /// </summary>
    public void SetSoleAnimation(CoreAnimation ca, AnimMode mode)
    {
        lock (syncObject)
        {
            RunningAnimation = new OEAnimation(ca, mode);
            ResetAllBones();
	        SetRunningAninBoneTracks();
            if (ca.DefaultSkeletonName != CoreSkeleton.Name)
                RunningAnimation.MapBones(runningAnimBoneRotTrack, runningAnimBoneTransTrack);
            fadingAnimation = null;
            crossFade = 1f;
            skinningPaletteCurrent = false;
            ProceduralAnim = null;
        }
    }

    internal void SetTime(float time)
    {
        if (RunningAnimation != null)
        {
            lock (syncObject)
            {
                RunningAnimation.SetTime(time);
                skinningPaletteCurrent = false;
            }
        }
    }

    /// <summary>
    /// Without a fade, only bones that have a track are written and the others keep their last
    /// value. Once the palette is current and the clip reports itself finished, the update is
    /// skipped entirely.
    /// </summary>
    public void UpdateAndApplyAnimations(float deltaTime)
    {
        lock (syncObject)
        {
            if (RunningAnimation == null)
                return;

            if (fadingAnimation != null)
            {
                UpdateAndApplyAnimationsBlended(deltaTime);
                return;
            }

            var anim = RunningAnimation;
            if (skinningPaletteCurrent && anim.IsFinished())
                return;
                
            skinningPaletteCurrent = false;
            anim.Update(deltaTime);
            float acTime = anim.CurrentTime;
            float acDuration = anim.Duration;
            int numRotTracks = anim.RotationTracks.Length;
            for (int i = 0; i < numRotTracks; ++i)
            {
                var rTrack = anim.RotationTracks[i];
                var idx = rTrack.TargetBoneIndex;
                // In this path the track's own TargetBoneIndex is used directly; out-of-range
                // bones are ignored.
                if (idx < 0 || idx >= LocalBoneRotations.Length)
                    continue;
                var q = rTrack.GetCurrentRotation(acTime, acDuration);
                LocalBoneRotations[idx] = q;
            }
            int numTransTracks = anim.TranslationTracks.Length;
            for (int i = 0; i < numTransTracks; ++i)
            {
                var tTrack = anim.TranslationTracks[i];
                var idx = tTrack.TargetBoneIndex;
                if (idx < 0 || idx >= LocalBoneTranslations.Length)
                    continue;
                var v = tTrack.GetCurrentTranslation(acTime, acDuration);
                LocalBoneTranslations[idx] = v;
            }
            // Procedural values are applied last, so they override the clip on the bones the
            // controller lists.
            if (ProceduralAnim != null)
                UpdateAndApplyProceduralAnimation(deltaTime);
        }
    }

    public void SetSkinningMatrices()
    {
        SetSkinningMatrices(skinningPaletteBuffer);
    }
    
    /// <summary>
    /// Each skinned bone's matrix is parentModelSpace × local × bindPose. The bind pose moves a
    /// rest-pose vertex into the bone's frame, local (T·R, rotating then offsetting) places it
    /// relative to the parent, and the parent matrix takes it to model space. The parent matrix is
    /// built from the model-space arrays and cached per parent, so siblings share one build.
    /// </summary>
    public void SetSkinningMatrices(Matrix4x4[] skinningPalette)
    {
        if (skinningPaletteCurrent)
            return;
        if (scratchTransforms == null)
        {
            scratchTransforms = new Matrix4x4[MaxBones];
            scratchMatrixValid = new bool[MaxBones];
        }
        
        Matrix4x4 localXform = Matrix4x4.identity;
        Matrix4x4 parentTransform = Matrix4x4.identity;
        Matrix4x4 translMatrix = Matrix4x4.identity;
        // Only the first NumSkinnedBones cache flags are cleared, matching the bones this loop
        // fills.
        for (int i = 0; i < NumSkinnedBones; ++i)
            scratchMatrixValid[i] = false;
        for (int i = 0; i < NumSkinnedBones; ++i)
        {
            localXform = Matrix4x4.TRS(Vector3.zero, LocalBoneRotations[i],
                                        Vector3.one);
            var translation = LocalBoneTranslations[i];
            translMatrix.m03 = translation.x;
            translMatrix.m13 = translation.y;
            translMatrix.m23 = translation.z;
            // local translation should be applied before rotation
            Matrix4x4 localTransform = translMatrix * localXform;
            int parentIdx = CoreSkeleton.Bones[i].ParentIndex;
            if (parentIdx != -1)
            {
                bool parentTransformCalculated = scratchMatrixValid[parentIdx];
                if (parentTransformCalculated)
                {
                    skinningPalette[i] = scratchTransforms[parentIdx] * localTransform * bindPosMatrices[i];
                    continue;
                }
                Matrix4x4 parentModelRotation = Matrix4x4.TRS(Vector3.zero,
                                                    ModelSpaceBoneRotations[parentIdx], Vector3.one);
                var parentTranslation = ModelSpaceBoneTranslations[parentIdx];
                parentTransform.m03 = parentTranslation.x;
                parentTransform.m13 = parentTranslation.y;
                parentTransform.m23 = parentTranslation.z;
                Matrix4x4 tempXform = (parentTransform * parentModelRotation);
                scratchTransforms[parentIdx] =  tempXform;
                scratchMatrixValid[parentIdx] = true;                
                localTransform = scratchTransforms[parentIdx] * localTransform;
            }
            skinningPalette[i] = localTransform * bindPosMatrices[i];
        }
        // The palette stays current until an animation call or update clears the flag.
        skinningPaletteCurrent = true;
        ++skinningMatrixGeneration;
    }

    public Matrix4x4[] GetSkinningMatrices()
    {
        SetSkinningMatrices(skinningPaletteBuffer);
        return skinningPaletteBuffer;
    }

    /// <summary>
    /// Each bind-pose matrix inverts the bone's rest model-space transform: negating x, y and z
    /// conjugates a unit quaternion, and R⁻¹·T(−t) undoes T(t)·R. For example, a vertex at the
    /// bone's rest position (0,1,0) maps to the origin.
    /// </summary>
    void CreateBindPoseMatrices()
    {
        int numBones = CoreSkeleton.Bones.Length;
        bindPosMatrices = new Matrix4x4[numBones];
        for (int i = 0; i < numBones; ++i)
        {
            // The bind pose is the inverse transform of the model
            // space bone transforms
            var bindPosTranslation = -ModelSpaceBoneTranslations[i];
            var bindPosRotation = ModelSpaceBoneRotations[i];
            bindPosRotation.x = -bindPosRotation.x;
            bindPosRotation.y = -bindPosRotation.y;
            bindPosRotation.z = -bindPosRotation.z;
            var xRotMatrix = Matrix4x4.TRS(Vector3.zero, bindPosRotation,
                                         Vector3.one);
            var xTranslMatrix = Matrix4x4.TRS(bindPosTranslation, Quaternion.identity,
                                         Vector3.one);
            // local translation should be applied before rotation
            Matrix4x4 bindPosMatrix = xRotMatrix * xTranslMatrix;
            bindPosMatrices[i] = bindPosMatrix;            
        }
    }
	
    /// <summary>
    /// Restores every bone to the template's rest rotation and offset.
    /// </summary>
    void ResetAllBones()
    {
        for (int i = 0; i < CoreSkeleton.Bones.Length; ++i)
        {
            LocalBoneRotations[i] = CoreSkeleton.Bones[i].Rotation;
            LocalBoneTranslations[i] = CoreSkeleton.Bones[i].Offset;
        }
        skinningPaletteCurrent = false;
    }

    /// <summary>
    /// Every bone is written. Each side reads its track through the bone maps or falls back to the
    /// rest pose; rotations are slerped and translations lerped by crossFade. Example: at crossFade
    /// 0.25, an offset of 0 in the old clip and 4 in the new gives 1. At 1 the fading clip is
    /// dropped and later updates take the plain path.
    /// </summary>
    void UpdateAndApplyAnimationsBlended(float deltaTime)
    {
        // The caller already holds syncObject, and a Monitor lock allows re-entry by the same
        // thread.
        lock (syncObject)
        {
            skinningPaletteCurrent = false;
            RunningAnimation.Update(deltaTime);
            fadingAnimation.Update(deltaTime);
            crossFade += deltaTime / crossFadeTime;
            if (crossFade > 1f)
                crossFade = 1f;
            float rAnimTime = RunningAnimation.CurrentTime;
            float rDuration = RunningAnimation.Duration;
            float fAnimTime = fadingAnimation.CurrentTime;
            float fDuration = fadingAnimation.Duration;
            int boneCount = CoreSkeleton.Bones.Length;
            for (int i = 0; i < boneCount; ++i)
            {
                var rIdx = runningAnimBoneRotTrack[i];
                var fIdx = fadingAnimBoneRotTrack[i];
                Quaternion rotation1;
                if (rIdx != -1)
                    rotation1 = RunningAnimation.RotationTracks[rIdx].GetCurrentRotation(rAnimTime, rDuration);
                else
                    rotation1 = CoreSkeleton.Bones[i].Rotation;
                Quaternion rotation0;
                if (fIdx != -1)
                    rotation0 = fadingAnimation.RotationTracks[fIdx].GetCurrentRotation(fAnimTime, fDuration);
                else
                    rotation0 = CoreSkeleton.Bones[i].Rotation;
                var rotation = Quaternion.Slerp(rotation0, rotation1, crossFade);
                LocalBoneRotations[i] = rotation;
            }
            for (int i = 0; i < boneCount; ++i)
            {
                var rIdx = runningAnimBoneTransTrack[i];
                var fIdx = fadingAnimBoneTransTrack[i];
                Vector3 transl1;
                if (rIdx != -1)
                    transl1 = RunningAnimation.TranslationTracks[rIdx].GetCurrentTranslation(rAnimTime, rDuration);
                else
                    transl1 = CoreSkeleton.Bones[i].Offset;
                Vector3 transl0;
                if (fIdx != -1)
                    transl0 = fadingAnimation.TranslationTracks[fIdx].GetCurrentTranslation(fAnimTime, fDuration);
                else
                    transl0 = CoreSkeleton.Bones[i].Offset;
                var transl = transl0 * (1f - crossFade) + transl1 * crossFade;
                LocalBoneTranslations[i] = transl;
            }
            if (crossFade >= 1f) //finished blending
                fadingAnimation = null;
            if (ProceduralAnim != null)
                UpdateAndApplyProceduralAnimation(deltaTime);
        }
    }

    /// <summary>
    /// Copies the controller's values onto the bones it lists; either array may be null, which
    /// leaves that channel to the clip.
    /// </summary>
    void UpdateAndApplyProceduralAnimation(float deltaTime)
    {
        ProceduralAnim.Update(deltaTime);
        for (int i = 0; i < ProceduralAnim.boneIndices.Length; ++i)
        {
            int boneIndex = ProceduralAnim.boneIndices[i];
            if (ProceduralAnim.boneRotations != null)
                LocalBoneRotations[boneIndex] = ProceduralAnim.boneRotations[i];
            if (ProceduralAnim.boneTranslations != null)
                LocalBoneTranslations[boneIndex] = ProceduralAnim.boneTranslations[i];
        }
    }

    /// <summary>
    /// Each bone's entry becomes the index of the track that drives it, or -1 if none does. For a
    /// clip of this skeleton the track's bone index is used as is; when two tracks target one bone,
    /// the later track wins.
    /// </summary>
    void SetRunningAninBoneTracks()
    {
        lock (syncObject)
        {
            int numBones = runningAnimBoneRotTrack.Length;
            for (int i = 0; i < runningAnimBoneRotTrack.Length; ++i)
            {
                runningAnimBoneRotTrack[i] = -1;
                runningAnimBoneTransTrack[i] = -1;
            }
            if (RunningAnimation.CoreAnimation.DefaultSkeletonName == CoreSkeleton.Name)
            {
                for (int i = 0; i < RunningAnimation.RotationTracks.Length; ++i)
                {
                    var idx = RunningAnimation.RotationTracks[i].TargetBoneIndex;
                    if (idx < 0 || idx >= numBones)
                        continue;
                    runningAnimBoneRotTrack[idx] = i;
                }
                for (int i = 0; i < RunningAnimation.TranslationTracks.Length; ++i)
                {
                    var idx = RunningAnimation.TranslationTracks[i].TargetBoneIndex;
                    if (idx < 0 || idx >= numBones)
                        continue;
                    runningAnimBoneTransTrack[idx] = i;
                }
                return;
            }
            // A clip authored for another skeleton has its bone indices remapped through a
            // name-based map; bones with no counterpart (-1) are dropped. The range check here is
            // against the map's length, which covers the other skeleton's bones.
            CoreSkeleton animSkeleton = CoreSkeleton.GetSkeleton(RunningAnimation.CoreAnimation.DefaultSkeletonName);
            int[] otherToThisMap = CoreSkeleton.GetOrCreateBoneMapFromOther(animSkeleton);
            for (int i = 0; i < RunningAnimation.RotationTracks.Length; ++i)
            {
                int idx = RunningAnimation.RotationTracks[i].TargetBoneIndex;
                if (idx < 0 || idx >= otherToThisMap.Length)
                    continue;
                idx = otherToThisMap[idx];
                if (idx != -1)
                    runningAnimBoneRotTrack[idx] = i;
            }
            for (int i = 0; i < RunningAnimation.TranslationTracks.Length; ++i)
            {
                int idx = RunningAnimation.TranslationTracks[i].TargetBoneIndex;
                if (idx < 0 || idx >= otherToThisMap.Length)
                    continue;
                idx = otherToThisMap[idx];
                if (idx != -1)
                    runningAnimBoneTransTrack[idx] = i;
            }
        }
    }

    /// <summary>
    /// Only the array references are exchanged; the new fading maps keep exactly the values they
    /// had while running.
    /// </summary>
    void SwapBoneTrackMaps()
    {
        lock (syncObject)
        {
            var temp = runningAnimBoneRotTrack;
            runningAnimBoneRotTrack = fadingAnimBoneRotTrack;
            fadingAnimBoneRotTrack = temp;
            temp = runningAnimBoneTransTrack;
            runningAnimBoneTransTrack = fadingAnimBoneTransTrack;
            fadingAnimBoneTransTrack = temp;
        }
    }
}
}
