/*
 * Pools terrain patch meshes in three fixed vertex sizes and reuses them in least-recently-used
 * order. Init must run before anything else, because every pool array and free list starts null.
 * It builds each PatchBuffer, a hidden GameObject with its own dynamic Mesh, and builds singly
 * linked free lists of UpdateBufferSet scratch arrays. UpdateMesh copies a same-sized
 * UpdateBufferSet into a PatchBuffer's mesh, and SetTriangles must follow it. patchBufferSync
 * guards the pools and their allocated counters, and updateBufferSync guards the free lists.
 */
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
   internal static class PatchBufferManager
    {
        /// <summary>
        /// Pool sizes. Each is also the ceiling that the matching allocated counter is compared
        /// against before a buffer is handed out.
        /// </summary>
        public static readonly short numLargePatchBuffers = 100;
        public static readonly short numMediumPatchBuffers = 300;
        public static readonly short numSmallPatchBuffers = 900;

        /// <summary>
        /// Besides sizing the meshes, these exact counts decide which pool a buffer or update set
        /// belongs to, because every release and mark method matches NumVerts by equality.
        /// </summary>
        private const int largeBufferNumVerts = 1152;
        private const int mediumBufferNumVerts = 384;
        private const int smallBufferNumVerts = 128;

        /// <summary>
        /// How many scratch sets each free list starts with. GetUpdateBufferSet returns null once a
        /// list is used up.
        /// </summary>
        private const int numLargeUpdateBuffers = 16;
        private const int numMediumUpdateBuffers = 32;
        private const int numSmallUpdateBuffers = 64;

        /// <summary>
        /// A pooled mesh slot with a fixed vertex count, created once by CreateBuffers and never
        /// destroyed here.
        /// </summary>
        public class PatchBuffer
        {
            public readonly int NumVerts;
            /// <summary>
            /// The slot of this buffer in its pool's array, set from the creation loop counter so
            /// Release, SetUsed and GetRefCount address the right entry.
            /// </summary>
            public short Index;
            public bool Active;

            GameObject gameObject;
            Mesh mesh;
            MeshRenderer renderer;

            // The map patch owning the buffer. Used to let the owner know when the buffer is
            // reused.
            private MapPatch owner;
            /// <summary>
            /// Opaque value handed back to the owner through BufferReused when the buffer is taken
            /// again.
            /// </summary>
            private object ownerData;

            public PatchBuffer(string name, int numVerts, short index)
            {
                this.Index = index;
                this.NumVerts = numVerts;
                this.gameObject = new GameObject(name);
                this.mesh = new Mesh();
                // Unity hint that the mesh will be rewritten often.
                this.mesh.MarkDynamic();
                var filter = this.gameObject.AddComponent<MeshFilter>();
                filter.sharedMesh = this.mesh;
                this.renderer = this.gameObject.AddComponent<MeshRenderer>();
                this.renderer.castShadows = false;
                this.renderer.receiveShadows = true;
                // Buffers start hidden, which matches Active defaulting to false.
                ObjectHelper.Deactivate(this.gameObject);
            }

            public void Activate()
            {
                // The Active flag skips redundant activation calls and keeps the flag in step with
                // the GameObject.
                if (!Active)
                {
                    ObjectHelper.Activate(this.gameObject);
                    Active = true;
                }
            }

            public void Deactivate()
            {
                if (Active)
                {
                    ObjectHelper.Deactivate(this.gameObject);
                    Active = false;
                }
            }

            public void UpdateMesh(UpdateBufferSet bf)
            {
                // An update set of a different size would not match this mesh's slot, so the sizes
                // must agree.
                MyDebug.Assert(bf.NumVerts == NumVerts, "Terrain", "Attempting to update patch buffer with incorrect number of verts");
                // Clear also drops the triangles, so new vertex arrays never meet old indices;
                // SetTriangles has to be called after this to give the mesh faces again.
                mesh.Clear();
                mesh.vertices = bf.Verts;
                mesh.normals = bf.Normals;
                mesh.uv = bf.UVs;
            }

            internal void SetMaterials(Material[] materials)
            {
                renderer.sharedMaterials = materials;
            }

            internal void SetTriangles(int[][] newTris)
            {
                // On a jagged array GetLength(0) is the number of inner arrays, so each array
                // becomes one submesh; materials from SetMaterials map to submeshes by the same
                // index.
                var numTris = newTris.GetLength(0);
                mesh.subMeshCount = numTris;
                for(int i = 0; i < numTris; i++)
                {
                    mesh.SetTriangles(newTris[i], i);
                }
                // Bounds depend on the new vertices and triangles, so they are recomputed after
                // both are set.
                mesh.RecalculateBounds();
            }

            public void NotifyOwnerNoLongerAvailable()
            {
                // The owner reference is not cleared here; it stays until SetOwner replaces it or
                // ReleaseBuffer resets it to null.
                if (owner != null)
                    owner.BufferReused(ownerData);
            }

            public void SetOwner(MapPatch mp, object data)
            {
                this.owner = mp;
                ownerData = data;
            }

            public object GetOwner()
            {
                return this.owner;
            }
        }

        /// <summary>
        /// Public so other code can hold the same locks. The two locks are independent, so the
        /// pools and the free lists can be used at the same time.
        /// </summary>
        public static object updateBufferSync = new object();
        public static object patchBufferSync = new object();

        /// <summary>
        /// Slots are reference counted and ordered by use. The least recently used index is what
        /// the Get*Buffer helpers hand out.
        /// </summary>
        static RefCountedFixedSizeLRUArray<PatchBuffer> largePatchBuffers;
        static RefCountedFixedSizeLRUArray<PatchBuffer> mediumPatchBuffers;
        static RefCountedFixedSizeLRUArray<PatchBuffer> smallPatchBuffers;

        /// <summary>
        /// Number of slots currently in use per pool. ReleaseBuffer and MarkBufferUnused lower it,
        /// and MarkBufferUsed raises it only when the slot's ref count is zero.
        /// </summary>
        public static int largePatchBuffersAllocated = 0;
        public static int mediumPatchBuffersAllocated = 0;
        public static int smallPatchBuffersAllocated = 0;

        /// <summary>
        /// Heads of the free lists of update sets, chained through UpdateBufferSet.next.
        /// </summary>
        static UpdateBufferSet freeLargeUpdateBuffersHead;
        static UpdateBufferSet freeMediumUpdateBuffersHead;
        static UpdateBufferSet freeSmallUpdateBuffersHead;

        public class UpdateBufferSet
        {
            public readonly int NumVerts;
            public readonly Vector3[] Verts;
            public readonly Vector3[] Normals;
            public readonly Vector2[] UVs;

            /// <summary>
            /// Link to the next free set. It is only meaningful while the set sits on a free list.
            /// </summary>
            public UpdateBufferSet next;

            public UpdateBufferSet(int numVerts)
            {
                this.NumVerts = numVerts;
                this.Verts = new Vector3[numVerts];
                this.Normals = new Vector3[numVerts];
                this.UVs = new Vector2[numVerts];
            }

        }

        public static void Init()
        {
            // Patch buffers are created before update sets; neither step depends on the other.
            CreateBuffers();
            CreateUpdateBuffers();
        }

        public static PatchBuffer GetBuffer(int numVerts)
        {
            PatchBuffer returnBuffer = null;
            lock (patchBufferSync)
            {
                // Fallback order by request size: a request of 1152 or more tries large then
                // medium; 385 to 1151 tries large, medium, then small; 129 to 384 tries medium
                // then small; 128 or fewer tries small then medium. For example, 500 vertices is
                // above 384 and below 1152, so a large buffer is tried first. The result is null
                // when every pool tried is at its ceiling.
                if (numVerts >= largeBufferNumVerts)
                {
                    returnBuffer = GetLargeBuffer();
                    if (returnBuffer == null)
                        returnBuffer = GetMediumBuffer();
                }
                else if (numVerts > mediumBufferNumVerts)
                {
                    returnBuffer = GetLargeBuffer();
                    if (returnBuffer == null)
                        returnBuffer = GetMediumBuffer();
                    if (returnBuffer == null)
                        returnBuffer = GetSmallBuffer();
                }
                else if (numVerts > smallBufferNumVerts)
                {
                    returnBuffer = GetMediumBuffer();
                    if (returnBuffer == null)
                        returnBuffer = GetSmallBuffer();
                }
                else
                {
                    returnBuffer = GetSmallBuffer();
                    if (returnBuffer == null)
                        returnBuffer = GetMediumBuffer();
                }

                // The slot may still belong to an earlier patch, so that owner is told through
                // BufferReused before the caller gets the buffer.
                if (returnBuffer != null)
                    returnBuffer.NotifyOwnerNoLongerAvailable();
            }
            return returnBuffer;
        }

        // Only to be used when releasing all references to a PatchData.
        public static void ReleaseBuffer(PatchBuffer pb)
        {
            // The buffer is hidden and its owner cleared before the lock is taken, so a later
            // GetBuffer has no owner to notify for this slot.
            pb.Deactivate();
            pb.SetOwner(null, null);
            lock (patchBufferSync)
            {
                // A buffer whose NumVerts matches none of the three sizes falls through and is
                // left untouched.
                if (pb.NumVerts == largeBufferNumVerts)
                {
                    ushort r = largePatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Released large buffer with ref count not 1. Ref Count " + r);
                    // The r > 0 check keeps a zero ref count from being released again and stops
                    // the counter from dropping below the real usage; the assert reports any count
                    // other than 1.
                    if (r > 0)
                    {
                        largePatchBuffers.Release(pb.Index);
                        largePatchBuffersAllocated--;
                    }
                }
                else if (pb.NumVerts == mediumBufferNumVerts)
                {
                    ushort r = mediumPatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Released medium buffer with ref count not 1. Ref Count " + r);
                    if (r > 0)
                    {
                        mediumPatchBuffers.Release(pb.Index);
                        mediumPatchBuffersAllocated--;
                    }
                }
                else if (pb.NumVerts == smallBufferNumVerts)
                {
                    ushort r = smallPatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Released small buffer with ref count not 1. Ref Count " + r);
                    if (r > 0)
                    {
                        smallPatchBuffers.Release(pb.Index);
                        smallPatchBuffersAllocated--;
                    }
                }
            }
        }

        // Mark as less recently used at an appropriate point during steal
        public static void MarkBufferUnused(PatchBuffer pb)
        {
            // Same bookkeeping as ReleaseBuffer, but the owner is kept, so if the slot is handed
            // out again its owner still gets BufferReused.
            pb.Deactivate();
            lock (patchBufferSync)
            {
                if (pb.NumVerts == largeBufferNumVerts)
                {
                    ushort r = largePatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Marked unused buffer with ref count not 1 = " + r);
                    if (r > 0)
                    {
                        largePatchBuffers.Release(pb.Index);
                        largePatchBuffersAllocated--;
                    }
                }
                else if (pb.NumVerts == mediumBufferNumVerts)
                {
                    ushort r = mediumPatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Marked unused buffer with ref count not 1 = " + r);
                    if (r > 0)
                    {
                        mediumPatchBuffers.Release(pb.Index);
                        mediumPatchBuffersAllocated--;
                    }
                }
                else if (pb.NumVerts == smallBufferNumVerts)
                {
                    ushort r = smallPatchBuffers.GetRefCount(pb.Index);
                    MyDebug.Assert(r == 1, "Terrain", "Marked unused buffer with ref count not 1 = " + r);
                    if (r > 0)
                    {
                        smallPatchBuffers.Release(pb.Index);
                        smallPatchBuffersAllocated--;
                    }
                }
            }
        }

        // Mark as more recently used at an appropriate point during steal
        public static void MarkBufferUsed(PatchBuffer pb)
        {
            lock (patchBufferSync)
            {
                if (pb.NumVerts == largeBufferNumVerts)
                {
                    // The counter is raised only when the slot was free, so marking an already
                    // used buffer again does not count it twice.
                    if (largePatchBuffers.GetRefCount(pb.Index) == 0)
                        largePatchBuffersAllocated++;
                    largePatchBuffers.SetUsed(pb.Index);
                }
                else if (pb.NumVerts == mediumBufferNumVerts)
                {
                    if (mediumPatchBuffers.GetRefCount(pb.Index) == 0)
                        mediumPatchBuffersAllocated++;
                    mediumPatchBuffers.SetUsed(pb.Index);
                }
                else if (pb.NumVerts == smallBufferNumVerts)
                {
                    if (smallPatchBuffers.GetRefCount(pb.Index) == 0)
                        smallPatchBuffersAllocated++;
                    smallPatchBuffers.SetUsed(pb.Index);
                }
            }
        }

        /// <summary>
        /// Only the recency order is updated; the ref counts and allocated counters stay the same.
        /// </summary>
        public static void SetUsedRecently(PatchBuffer pb)
        {
            lock (patchBufferSync)
            {
                if (pb.NumVerts == largeBufferNumVerts)
                    largePatchBuffers.SetUsedRecently(pb.Index);
                else if (pb.NumVerts == mediumBufferNumVerts)
                    mediumPatchBuffers.SetUsedRecently(pb.Index);
                else if (pb.NumVerts == smallBufferNumVerts)
                    smallPatchBuffers.SetUsedRecently(pb.Index);
            }
        }

        /// <summary>
        /// Pops the head of the free list that matches the buffer's size. It returns null when that
        /// list is empty or the size matches no pool, and the caller gets the set exclusively until
        /// it is released.
        /// </summary>
        public static UpdateBufferSet GetUpdateBufferSet(PatchBuffer pb)
        {
            lock (updateBufferSync)
            {
                if (pb.NumVerts == largeBufferNumVerts)
                {
                    if (freeLargeUpdateBuffersHead == null)
                        return null;
                    UpdateBufferSet ret = freeLargeUpdateBuffersHead;
                    freeLargeUpdateBuffersHead = ret.next;
                    return ret;
                }
                else if (pb.NumVerts == mediumBufferNumVerts)
                {
                    if (freeMediumUpdateBuffersHead == null)
                        return null;
                    UpdateBufferSet ret = freeMediumUpdateBuffersHead;
                    freeMediumUpdateBuffersHead = ret.next;
                    return ret;
                }
                else if (pb.NumVerts == smallBufferNumVerts)
                {
                    if (freeSmallUpdateBuffersHead == null)
                        return null;
                    UpdateBufferSet ret = freeSmallUpdateBuffersHead;
                    freeSmallUpdateBuffersHead = ret.next;
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Pushes the set back onto the front of its size's free list. A set of any other size is
        /// not relinked.
        /// </summary>
        public static void ReleaseUpdateBufferSet(UpdateBufferSet bs)
        {
            lock (updateBufferSync)
            {
                if (bs.NumVerts == largeBufferNumVerts)
                {
                    bs.next = freeLargeUpdateBuffersHead;
                    freeLargeUpdateBuffersHead = bs;
                }
                else if (bs.NumVerts == mediumBufferNumVerts)
                {
                    bs.next = freeMediumUpdateBuffersHead;
                    freeMediumUpdateBuffersHead = bs;
                }
                else if (bs.NumVerts == smallBufferNumVerts)
                {
                    bs.next = freeSmallUpdateBuffersHead;
                    freeSmallUpdateBuffersHead = bs;
                }
            }
        }

        // Internals

        static void CreateBuffers()
        {
            // Each pool is filled completely at start-up, so every index from 0 to its size minus
            // 1 holds a buffer, and the buffer's Index equals its slot.
            largePatchBuffers = new RefCountedFixedSizeLRUArray<PatchBuffer>(numLargePatchBuffers);
            for (short i = 0; i < numLargePatchBuffers; i++)
            {
                PatchBuffer pb = new PatchBuffer("Large Patch Buffer " + i, largeBufferNumVerts, i);
                largePatchBuffers.Set(pb, i);
            }
            mediumPatchBuffers = new RefCountedFixedSizeLRUArray<PatchBuffer>(numMediumPatchBuffers);
            for (short i = 0; i < numMediumPatchBuffers; i++)
            {
                PatchBuffer pb = new PatchBuffer("Medium Patch Buffer " + i, mediumBufferNumVerts, i);
                mediumPatchBuffers.Set(pb, i);
            }
            smallPatchBuffers = new RefCountedFixedSizeLRUArray<PatchBuffer>(numSmallPatchBuffers);
            for (short i = 0; i < numSmallPatchBuffers; i++)
            {
                PatchBuffer pb = new PatchBuffer("Small Patch Buffer " + i, smallBufferNumVerts, i);
                smallPatchBuffers.Set(pb, i);
            }
        }

        static void CreateUpdateBuffers()
        {
            // Each new set is pushed onto the front, so the list ends up holding all the sets in
            // reverse creation order.
            for (int i = 0; i < numLargeUpdateBuffers; i++)
                freeLargeUpdateBuffersHead = new UpdateBufferSet(largeBufferNumVerts) { next = freeLargeUpdateBuffersHead };
            for (int i = 0; i < numMediumUpdateBuffers; i++)
                freeMediumUpdateBuffersHead = new UpdateBufferSet(mediumBufferNumVerts) { next = freeMediumUpdateBuffersHead };
            for (int i = 0; i < numSmallUpdateBuffers; i++)
                freeSmallUpdateBuffersHead = new UpdateBufferSet(smallBufferNumVerts) { next = freeSmallUpdateBuffersHead };
        }

        static PatchBuffer GetLargeBuffer()
        {
            // Monitor locks are reentrant, so taking patchBufferSync again while GetBuffer already
            // holds it does not block.
            lock (patchBufferSync)
            {
                // Equality is enough as long as the counter stays in step with the ref counts;
                // once the pool is full, no slot is taken from another user through this path.
                if (largePatchBuffersAllocated == numLargePatchBuffers)
                    return null;

                short i = largePatchBuffers.GetLeastRecentlyUsed();
                PatchBuffer pb = largePatchBuffers[i];
                largePatchBuffersAllocated++;
                return pb;
            }
        }
        static PatchBuffer GetMediumBuffer()
        {
            lock (patchBufferSync)
            {
                if (mediumPatchBuffersAllocated == numMediumPatchBuffers)
                    return null;

                short i = mediumPatchBuffers.GetLeastRecentlyUsed();
                PatchBuffer pb = mediumPatchBuffers[i];
                mediumPatchBuffersAllocated++;
                return pb;
            }
        }
        static PatchBuffer GetSmallBuffer()
        {
            lock (patchBufferSync)
            {
                if (smallPatchBuffersAllocated == numSmallPatchBuffers)
                    return null;

                short i = smallPatchBuffers.GetLeastRecentlyUsed();
                PatchBuffer pb = smallPatchBuffers[i];
                smallPatchBuffersAllocated++;
                return pb;
            }
        }
    }
}
