/*
 * Bakes animated 3D soldier models into 1024×1024 render-texture pages with a hidden orthographic
 * camera, and draws each unit stack or ambient group as one mesh of flat quads that sample those
 * pages. Callers get a StackSpriteHolder, ask RequestSpritePage for a page per unit-type element
 * and colour set, and assign sprites to it with SetPage. Pages are reference-counted. When all 30
 * are held, further requests wait in a list and use slot 0 until a page frees up. Update must run
 * each frame: it advances sprite frames at 8 per second, rebuilds every holder mesh against the
 * main camera, applies deferred disables, then moves the page-baking state machine on by one
 * stage, so one bake spans six calls. Until a page finishes baking, its sprites draw with the
 * owning player's tinted default material.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using UnityEngine;
using Element = Irrelevant.Assets.Scripts.CoreTypes.UnitType.Element;
using StackSpriteHolder = Irrelevant.Assets.Scripts.Avatars.SoldierSpriteManager.StackSpriteHolder;

namespace Irrelevant.Assets.Scripts.Avatars
{
    /// <summary>
    /// All state is static. Page slots 0..30 run in parallel across frameDetails, renderTextures,
    /// materials and frameContents, and the same page number is the bucket index in each holder's
    /// materialSorter.
    /// </summary>
    public static class SoldierSpriteManager
    {
        /// <summary>
        /// Thirty bakeable pages. Each per-page array has one extra slot because RequestSpritePage
        /// never claims index 0 and returns it as the fallback page.
        /// </summary>
        private const int numSpriteTextures = 30;
        private const int spritePageWidth = 1024;
        private const int spritePageHeight = 1024;
        /// <summary>
        /// Baking and playback share this rate: frame j of an animation is posed at j*0.125 s, and
        /// playback advances one frame per 0.125 s of accumulated time.
        /// </summary>
        private const float framesPerSecond = 8.0f;
        private const float frameTime = 1f/framesPerSecond;
        /// <summary>
        /// Cap on pooled bake models. One is needed per animation frame per actor, e.g. 40 frames ×
        /// 2 actors = 80.
        /// </summary>
        private const int MAX_RENDERING_MODLES = 750;
        /// <summary>
        /// Number of sprite animation slots per element; FrameDetails, SetElementAnimSizes and
        /// PositionModels all iterate this many.
        /// </summary>
        private const int numAnimations = 7;

        private static GameObject cameraHolder;
        private static GameObject lightHolder;
        private static Camera spriteCamera;
        private static Light spriteLight;

        /// <summary>
        /// Pooled bake objects and the skeleton posing each, indexed in the anim → frame → actor
        /// order shared by CreateRenderObjects, SetElementAnimSizes and PositionModels.
        /// </summary>
        private static GameObject[] spriteModels;
        private static Skeleton[] animationControllers;

        /// <summary>
        /// One default material per player, indexed by Player.Index, used for buckets whose page
        /// has no baked FrameDetails.
        /// </summary>
        private static Material[] defaultSpriteMaterials;

        /// <summary>
        /// Layout and page of the job currently moving through the RenderStage machine; both are
        /// set in the Idle stage and read by the later stages.
        /// </summary>
        private static FrameDetails currentFrameDetails;
        private static int currentPageNumber;

        private static bool initialized = false;
        /// <summary>
        /// Every live holder. Update iterates this list, so a holder keeps being animated and
        /// rebuilt until it goes through Release.
        /// </summary>
        private static List<StackSpriteHolder> stacks = new List<StackSpriteHolder>();
        /// <summary>
        /// Scratch skinning matrices handed to every Skeleton created for baking.
        /// </summary>
        private static Matrix4x4[] commonSkinningBuffer = new Matrix4x4[32];
        /// <summary>
        /// How many entries of spriteModels exist; the pool only grows.
        /// </summary>
        private static int numSpriteModels = 0;
        /// <summary>
        /// Baked layout per page. It is null while a page is unbaked or awaiting a re-bake, which
        /// SetMeshData treats as "draw with the default material".
        /// </summary>
        private static FrameDetails[] frameDetails = new FrameDetails[numSpriteTextures + 1];
        private static RenderTexture[] renderTextures = new RenderTexture[numSpriteTextures + 1];
        private static Material[] materials = new Material[numSpriteTextures + 1];
        private static FrameContents[] frameContents = new FrameContents[numSpriteTextures + 1];
        /// <summary>
        /// Requests that found no free page: each is a FrameContents with page 0 holding the count
        /// of waiting users.
        /// </summary>
        private static List<FrameContents> spritePageRequests = new List<FrameContents>();
        /// <summary>
        /// Pages awaiting a bake; HandlePendingRenderJobs takes one per Idle stage.
        /// </summary>
        private static Queue<FrameContents> pendingRenderJobs = new Queue<FrameContents>();
        private static RenderStage currentRenderStage = RenderStage.Idle;

        /// <summary>
        /// Builds the camera, light, page textures and materials on first use; later calls reuse
        /// them and rebuild only the default materials. It then empties every page slot and the
        /// waiting list.
        /// </summary>
        public static void InitForGame()
        {
            MyDebug.Info("Sprites", "Init For Game");
            InitRenderSetup();
            for (int i = 0; i < frameContents.Length; i++)
            {
                frameContents[i] = null;
                frameDetails[i] = null;
            }
            spritePageRequests.Clear();
            initialized = true;
        }

        /// <summary>
        /// Only grows the default material array, cloning material 0, so InitForGame must already
        /// have created at least one.
        /// </summary>
        public static void OnNumberOfPlayersChanged()
        {
            AddDefaultMaterialsForNewPlayers();
        }

        /// <summary>
        /// Order matters. Frames advance before meshes are built, and PostUpdate runs after
        /// SetMeshData so a sprite marked with DisableAfterNextUpdate is drawn once more before its
        /// frame becomes 255. The bake stage runs last. An exception skips the remaining steps of
        /// this call but is only logged, so the next call runs normally.
        /// </summary>
        public static void Update(float deltaTime)
        {
            try
            {
                UpdateAnimations(deltaTime);
                SetMeshData(Camera.main);
                foreach (var ssh in stacks)
                {
                    ssh.PostUpdate();
                }
                HandlePendingRenderJobs();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                MyDebug.Error("Soldiers", "Exception in sprite update " + e);
            }
        }

        /// <summary>
        /// Registers the holder so Update animates and rebuilds it; the sprite count comes from the
        /// stack.
        /// </summary>
        public static StackSpriteHolder AllocateStackSpriteHolder(UnitStack us)
        {
            var ssh = new StackSpriteHolder(us);
            stacks.Add(ssh);
            return ssh;
        }

        /// <summary>
        /// Holder with no stack. Its null stack makes NotifySpritePageAvailable route prompts
        /// through AmbientManager, and it uses default material 0.
        /// </summary>
        public static StackSpriteHolder AllocateAmbientSpriteHolder(int spriteCount)
        {
            var ssh = new StackSpriteHolder(spriteCount);
            stacks.Add(ssh);
            return ssh;
        }

        /// <summary>
        /// The mesh is destroyed explicitly because it was created in code by Init, so it is a
        /// separate object that destroying the GameObject leaves behind.
        /// </summary>
        internal static void Release(StackSpriteHolder ssh)
        {
            stacks.Remove(ssh);
            UnityEngine.Object.Destroy(ssh.gameObject.GetComponent<MeshFilter>().sharedMesh);
            UnityEngine.Object.Destroy(ssh.gameObject);
        }

        /// <summary>
        /// Page -1 maps to slot 0.
        /// </summary>
        public static RenderTexture GetTexture(int page)
        {
            if (page == -1) return renderTextures[0];
            else return renderTextures[page];
        }

        // Returns the index to the sprite page to render from
        public static int RequestSpritePage(UnitType ut, int elementIndex, int symbolIndex, int number = 1)
        {
            // First reuse a slot already baked for an equivalent element, even one whose count has
            // dropped to 0, so a page released and requested again needs no new bake. Matches
            // compares colour set and actor models, not unit type, so different unit types built
            // from the same models share a page.
            for (int i = 0; i < frameContents.Length; ++i)
            {
                var fc = frameContents[i];
                if (fc == null) continue;
                if (fc.Matches(ut, elementIndex, symbolIndex))
                {
                    // Each caller adds its own count, and ReduceSpritePageUse must later subtract
                    // the same amount.
                    fc.numRequired += number;
                    return i;
                }
            }
            int available = -1;
            // Otherwise claim the first slot from 1 upward that is empty or has no users; slot 0
            // is never claimed.
            for (int i = 1; i < frameContents.Length; ++i)
            {
                FrameContents fc = frameContents[i];
                if (fc == null || fc.numRequired == 0)
                {
                    available = i;
                    break;
                }
            }
            if (available == -1)
            {
                // All 30 pages are busy, so the wait is recorded for ReduceSpritePageUse to act on
                // later. Example: with every page at count ≥1, a request for 5 adds a waiting
                // entry of 5 (or raises an existing one) and returns 0.
                UpdateSpritePageRequest(ut, elementIndex, symbolIndex, number);

                // Return the universal frame
                return 0;
            }

            // Got an available page, add the request
            var newFrame = new FrameContents(available, ut, elementIndex, symbolIndex, number);
            // The new page joins the bake queue and its old FrameDetails is dropped, so its
            // sprites use the default material until TidyUp stores the new layout.
            pendingRenderJobs.Enqueue(newFrame);
            frameContents[available] = newFrame;
            frameDetails[available] = null;
            return available;
        }

        /// <summary>
        /// A page that reaches 0 users keeps its contents for reuse, but waiting requests are now
        /// offered pages, the one with the largest waiting count first.
        /// </summary>
        public static void ReduceSpritePageUse(int page, int num)
        {
            frameContents[page].numRequired-=num;

            MyDebug.Assert(frameContents[page].numRequired >= 0, "Sprite page use count gone -ve " + frameContents[page]);
            MyDebug.Assert(frameContents[page].numRequired >= 0, "Units", "Sprite page use count gone -ve " + frameContents[page]);

            if (frameContents[page].numRequired == 0)
            {
                // We can start service tasks waiting for a page (O(m*n*sizeof(require))...)
                while (spritePageRequests.Count > 0)
                {
                    // Service nextmost require
                    int max = 0;
                    FrameContents maxr = null;
                    foreach (FrameContents r in spritePageRequests)
                    {
                        if (r.numRequired > max)
                        {
                            maxr = r;
                            max = r.numRequired;
                        }
                    }

                    // Only entries with counts above 0 can be chosen; if there are none, stop.
                    if (maxr == null)
                    {
                        break;
                    }
                    // The request is dropped from the list whatever the outcome. If none of the
                    // prompted re-requests raised this page's count, the loop moves on to the
                    // next-largest request, so several may be prompted before the page is taken or
                    // the list empties.
                    NotifySpritePageAvailable(maxr);
                    spritePageRequests.Remove(maxr);

                    if (frameContents[page].numRequired > 0)
                    {
                        // Just serviced one
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lowers a waiting, not yet paged, request. An entry that drops to 0 or below is removed,
        /// and a request with no entry is left alone.
        /// </summary>
        internal static void CancelRequest(UnitType unitType, int elementIndex, int colorIndex, int number)
        {
            UpdateSpritePageRequest(unitType, elementIndex, colorIndex, -number);
        }        

        /// <summary>
        /// Handles page textures that may have lost their contents. It rebuilds the bake queue from
        /// every page still in use, dropping queued jobs for pages nobody needs, and clears each
        /// re-queued page's FrameDetails so its sprites use the default material until re-baked.
        /// </summary>
        public static void OnTexturesPossiblyLost()
        {
            if (!initialized) return;

            pendingRenderJobs.Clear();
            
            // Re-queue any that has a connected unit
            for (int i = 0; i < frameContents.Length; ++i)
            {
                FrameContents fc = frameContents[i];
                if (fc == null) continue;
                if (fc.numRequired == 0 || fc.pageNumber == -1) continue;
                frameDetails[i] = null;
                pendingRenderJobs.Enqueue(fc);
            }
        }

        /// <summary>
        /// Each holder steps at most one frame per call; surplus time stays in carriedTime.
        /// Example: with 0.05 s steps, carriedTime goes 0.05, 0.10, 0.15, then steps and keeps
        /// 0.025.
        /// </summary>
        private static void UpdateAnimations(float deltaTime)
        {
            foreach (var ssh in stacks)
            {
                ssh.carriedTime += deltaTime;
                if (ssh.carriedTime < frameTime) continue;
                ssh.carriedTime -= frameTime;

                var entry = ssh.materialSorter;
                for (int i = 0; i < entry.NumBuckets; ++i)
                {
                    if (entry.NumItemsInBucket(i) == 0) continue;
                    // Bucket i holds the sprites on page i. An unbaked page has no frame counts,
                    // so its sprites hold their current frame.
                    FrameDetails details = frameDetails[i];
                    if (details == null) continue;
                    // Each bucket's sprites sit at positions min..max, inclusive, of
                    // entry.indices.
                    short minIndex = entry.bucketRanges[i, 0]; 
                    short maxIndex = entry.bucketRanges[i, 1];
                    for (int j = minIndex; j <= maxIndex; ++j)
                    {
                        // Diagnostic dump of every bucket range and the index contents when a
                        // range runs past the index array.
                        if (j >= entry.indices.Length)
                        {
                            Debug.Log("Bucket out of range " + j + " max " + entry.indices.Length);
                            Debug.Log("Bucket  " + i + " Num Buckets " + entry.NumBuckets);
                            string s = "Buckets\n";
                            for (int i2 = 0; i2 < entry.NumBuckets; i2++)
                                s += i2 + " min " + entry.bucketRanges[i2, 0] + " to " + entry.bucketRanges[i2, 1] + "\n";
                            Debug.Log(s);
                            s = "Contents\n";
                            for (int i2 = 0; i2 < entry.indices.Length; i2++)
                                s += (entry.indices[i2]) + " ";                            
                            Debug.Log(s);
                        }
                        int spriteIndex = entry.indices[j];
                        byte anim = ssh.anims[spriteIndex];
                        int numFrames = details.frameCounts[anim];
                        // Single-frame animations, such as AtEase, Ready or very short clips,
                        // never advance.
                        if (numFrames == 1) continue;

                        byte frame = ssh.frames[spriteIndex];
                        if (frame == 255) continue; // Sprite is disabled
                        frame++;
                        // Die stops on its last frame, and every other animation wraps to 0.
                        // Example: with 7 frames, frame 6 becomes 7, so Die stays at 6 and the
                        // others become 0.
                        if (frame >= numFrames)
                        {
                            if (anim == (int)Animation.AnimSet.SpriteAnim.Die)
                                frame = (byte)(numFrames - 1);
                            else
                                frame = 0;
                        }
                        ssh.frames[spriteIndex] = frame;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every holder's mesh from scratch on each call. There is one quad per sprite and
        /// one submesh per non-empty page bucket, using that page's material, or the player's
        /// default material when the page has no baked layout. Page 0 is never baked, so its bucket
        /// always takes the default branch.
        /// </summary>
        private static void SetMeshData(Camera camera)
        {
            float cameraRot = camera.transform.eulerAngles.y;

            foreach (var ssh in stacks)
            {
                // All four vertices of a quad share the sprite position. The corner offsets in
                // model units go to uv2 (uvss0) and the atlas rectangle goes to uv (uvss1).
                var vertices = new Vector3[ssh.numSprites * 4];
                var uvss0 = new Vector2[ssh.numSprites * 4];
                var uvss1 = new Vector2[ssh.numSprites * 4];

                // subMeshNum counts only non-empty buckets, so submesh k need not be page k; the
                // materials list is built in the same order.
                var subMeshes = new int[ssh.materialSorter.NumBuckets][];
                int subMeshNum = 0;
                int vertexCount = 0;

                var materials = new List<Material>();

                var entry = ssh.materialSorter;
                for (int i = 0; i < entry.NumBuckets; ++i)
                {
                    if (entry.NumItemsInBucket(i) == 0) continue;
                    FrameDetails details = frameDetails[i];
                    // Six indices, two triangles, per sprite in this bucket.
                    int[] subMesh = new int[entry.NumItemsInBucket(i) * 6];
                    int index = 0;
                    var minIndex = entry.bucketRanges[i, 0];
                    var maxIndex = entry.bucketRanges[i, 1];
                    for (int j = minIndex; j <= maxIndex; ++j)
                    {
                        if (j >= entry.indices.Length)
                        {
                            Debug.Log("Bucket out of range " + j + " max " + entry.indices.Length);
                            Debug.Log("Bucket  " + i + " Num Buckets " + entry.NumBuckets);
                            string s = "Buckets\n";
                            for (int i2 = 0; i2 < entry.NumBuckets; i2++)
                                s += i2 + " min " + entry.bucketRanges[i2, 0] + " to " + entry.bucketRanges[i2, 1] + "\n";
                            Debug.Log(s);
                            s = "Contents\n";
                            for (int i2 = 0; i2 < entry.indices.Length; i2++)
                                s += (entry.indices[i2]) + " ";                            
                            Debug.Log(s);
                        }
                        int spriteIndex = entry.indices[j];
                        byte anim = ssh.anims[spriteIndex];
                        int frame = ssh.frames[spriteIndex];

                        Vector3 pos = ssh.positions[spriteIndex];
                        vertices[vertexCount + 0] = pos;
                        vertices[vertexCount + 1] = pos;
                        vertices[vertexCount + 2] = pos;
                        vertices[vertexCount + 3] = pos;

                        // Picks which of the four baked yaw strips to sample. Strip s was baked
                        // with the model turned fd.rotation + 90*s, and the 45 - rotation term
                        // centres each 90° range on that yaw. Example for a Centre element
                        // (rotation 0): facing 110 with camera yaw 30 gives 80 + 45 = 125, so
                        // strip 1, baked at 90°. For other elements (rotation 45) the same sprite
                        // gives 80, so strip 0, baked at 45°.
                        float rot = ssh.facing[spriteIndex];
                        rot -= cameraRot;
                        if (details != null)
                            rot += 45f - details.rotation;
                        else
                            rot -= 45f;

                        while (rot < 0f) rot += 360f;
                        while (rot > 360f) rot -= 360f;
                        // Strip s occupies v from 0.25*s up to 0.25*s + 0.25 on the page.
                        float rotV = 0.25f * Mathf.Floor(rot / 90f);

                        float offsetX;
                        float offsetY;
                        float UVoffsetX;
                        float UVoffsetY;
                        float sizeX;
                        float sizeY;
                        
                        // Register index 255 shows a position that has not been added
                        if (frame == 255)
                        {
                            // A disabled sprite collapses to a zero-size quad rather than being
                            // removed, so vertex and index counts stay fixed.
                            offsetX = offsetY = 0;
                            UVoffsetX = UVoffsetY = sizeX = sizeY = 0;
                        }
                        else if (details != null)
                        {
                            // The quad is the frame width wide, centred on the position, and the
                            // frame height tall from the position upward, in model units. The UV
                            // rectangle is the frame's cell plus the strip offset.
                            offsetX = details.frameSizes[anim*2] * 0.5f;
                            offsetY = details.frameSizes[anim*2 + 1];
                            sizeX = details.uvSize[anim*2];
                            sizeY = details.uvSize[anim*2+1];
                            // Logs an out-of-range animation or frame before the lookup.
                            if (anim >= details.framePositions.Length || frame * 2 >= details.framePositions[anim].Length)
                            {
                                MyDebug.Error("Sprites", details.element.UnitType.ID + "Element " + details.element.Index + " anim " + anim + " frame " + frame + " out of range");
                            }
                            UVoffsetX = details.framePositions[anim][frame * 2];
                            UVoffsetY = details.framePositions[anim][frame * 2 + 1];
                            UVoffsetY += rotV;
                        }
                        else
                        {
                            // Unbaked page: a fixed 0.8 by 1.7 quad showing the whole default
                            // texture.
                            offsetX = 0.4f;
                            offsetY = 1.7f;
                            UVoffsetX = UVoffsetY = 0;
                            sizeX = sizeY = 1;
                        }

                        uvss0[vertexCount + 0] = new Vector2(-offsetX, offsetY);
                        uvss0[vertexCount + 1] = new Vector2(offsetX, offsetY);                        
                        uvss0[vertexCount + 2] = new Vector2(offsetX, 0f);                    
                        uvss0[vertexCount + 3] = new Vector2(-offsetX, 0f);                    

                        uvss1[vertexCount + 3] = new Vector2(UVoffsetX, UVoffsetY);                        
                        uvss1[vertexCount + 2] = new Vector2(UVoffsetX + sizeX, UVoffsetY);                        
                        uvss1[vertexCount + 1] = new Vector2(UVoffsetX + sizeX, UVoffsetY + sizeY);                        
                        uvss1[vertexCount + 0] = new Vector2(UVoffsetX, UVoffsetY + sizeY);     

                        subMesh[index++] = vertexCount;
                        subMesh[index++] = vertexCount + 1;
                        subMesh[index++] = vertexCount + 2;
                        subMesh[index++] = vertexCount;
                        subMesh[index++] = vertexCount + 2;
                        subMesh[index++] = vertexCount + 3;
                        vertexCount += 4;
                    }

                    // The local list shadows the static field, hence the qualified name for the
                    // page material.
                    if (details != null)
                        materials.Add(SoldierSpriteManager.materials[i]);
                    else
                        materials.Add(defaultSpriteMaterials[ssh.defaultMaterialIndex]);
                    subMeshes[subMeshNum++] = subMesh;

                }
                // Clearing first drops the old triangles, which may index past a smaller new
                // vertex array.
                ssh.mesh.Clear();
                ssh.mesh.vertices = vertices;
                ssh.mesh.uv = uvss1;
                ssh.mesh.uv2 = uvss0;
                ssh.mesh.subMeshCount = subMeshNum;
                for (int i = 0; i < subMeshNum; i++)
                {
                    if (subMeshes[i] != null)
                        ssh.mesh.SetTriangles(subMeshes[i], i);
                }
                // Every vertex sits at a sprite position, so the bounds span only those positions
                // and not the quad extents.
                ssh.mesh.RecalculateBounds();
                ssh.renderer.sharedMaterials = materials.ToArray();
            }
        }

        private static Vector2[] elementAnimSizes = new Vector2[7];

        /// <summary>
        /// Camera, light and page textures are created once, guarded by spriteCamera; default
        /// materials are rebuilt on every call.
        /// </summary>
        private static void InitRenderSetup()
        {
            Shader spriteShader = Shader.Find("Custom/SoldierSprite");
            MyDebug.Assert(spriteShader != null, "Unable to find shader Custom/SoldierSprite");
            MyDebug.Assert(spriteShader != null, "Resources", "Unable to find shader Custom/SoldierSprite");

            if (cameraHolder == null)
            {
                cameraHolder = new GameObject("SoldierSprite Camera Holder");
            }

            if (lightHolder == null)
            {
                lightHolder = new GameObject("SoldierSprite Light Holder");
            }

            if (spriteCamera == null)
            {
                spriteCamera = cameraHolder.AddComponent<Camera>();
                spriteCamera.transform.position = new Vector3(0, 0, 0);
                spriteCamera.transform.rotation = Quaternion.identity;
                spriteCamera.backgroundColor = Color.clear;
                spriteCamera.clearFlags = CameraClearFlags.Color;
                spriteCamera.orthographic = true;
                // Orthographic size 0.5 makes the view one unit tall, and with aspect 1 one unit
                // wide, so page UV 0..1 maps to world -0.5..0.5 (see
                // SetModelTransformForRenderPosOrtho).
                spriteCamera.orthographicSize = 0.5f;
                spriteCamera.enabled = false;
                spriteCamera.fieldOfView = 20;
                spriteCamera.farClipPlane = 100;
                spriteCamera.aspect = 1;
                spriteCamera.ResetAspect();
                // This camera sees only objects on SpriteGenLayer, where EnsureSufficientModels
                // puts the pooled bake models; the light is masked the same way.
                spriteCamera.cullingMask = 1 << LayerMask.NameToLayer("SpriteGenLayer");
                spriteCamera.aspect = 1;
                spriteCamera.ResetAspect();

                // Slots 1..30 get textures and materials; slot 0 gets none here.
                for (int i = 1; i < renderTextures.Length; i++)
                {
                    renderTextures[i] = new RenderTexture(spritePageWidth, spritePageHeight, 16, RenderTextureFormat.ARGB32);
                    renderTextures[i].isPowerOfTwo = true;
                    renderTextures[i].Create();

                    materials[i] = new Material(spriteShader);
                    materials[i].SetTexture("_MainTex", renderTextures[i]);
                    materials[i].SetFloat("_alphaCutOff", 0.4f);
                }
                spriteCamera.targetTexture = renderTextures[0];
                spriteLight = lightHolder.AddComponent<Light>();
                spriteLight.type = LightType.Directional;
                spriteLight.shadows = LightShadows.None;
                spriteLight.cullingMask = 1 << LayerMask.NameToLayer("SpriteGenLayer");
            }

            CreateDefaultMaterials(spriteShader);
        }

        /// <summary>
        /// Destroys any previous set, then clones a template once per player, tinted with the
        /// player's primary colour. The template itself is destroyed after cloning.
        /// </summary>
        private static void CreateDefaultMaterials(Shader shader)
        {
            if (defaultSpriteMaterials != null)
                foreach (var mat in defaultSpriteMaterials)
                    UnityEngine.Object.Destroy(mat);

            defaultSpriteMaterials = new Material[Player.Players.Count];
            Material template = new Material(shader);
            template.SetTexture("_MainTex", Resources.Load("Misc/DefaultSpriteTexture") as Texture2D);
            template.SetFloat("_alphaCutOff", 0.4f);
            foreach (var player in Player.Players)
            {
                Material mat = new Material(template);
                mat.SetColor("_Color", player.SymbolSet.PrimaryColor);
                defaultSpriteMaterials[player.Index] = mat;
            }
            UnityEngine.Object.Destroy(template);
        }

        /// <summary>
        /// New entries clone material 0 and recolour it, so existing players keep their materials.
        /// </summary>
        private static void AddDefaultMaterialsForNewPlayers()
        {
            if (defaultSpriteMaterials.Length < Player.Players.Count)
            {
                int oldCount = defaultSpriteMaterials.Length;
                Array.Resize(ref defaultSpriteMaterials, Player.Players.Count);
                for (int i = oldCount; i < Player.Players.Count; ++i)
                {
                    Material mat = new Material(defaultSpriteMaterials[0]);
                    mat.SetColor("_Color", Player.Players[i].SymbolSet.PrimaryColor);
                    defaultSpriteMaterials[i] = mat;
                }
            }
        }

        /// <summary>
        /// Prepares one pooled model per animation frame per actor, posed at that frame's time with
        /// the colour set's colours, in anim → frame → actor order. PositionModels and
        /// SetElementAnimSizes rely on exactly this order to find each model's index.
        /// </summary>
        private static void CreateRenderObjects(Element el, int colIndex, FrameDetails fd)
        {
            Color primary = SymbolSet.GetPrimaryColor(colIndex);
            Color secondary = SymbolSet.GetSecondaryColor(colIndex);
            int numAnims = fd.numAnims;
            int numModLevels = fd.totalFrames * el.Actors.Count;
            // Example: 40 total frames for a two-actor element need 80 models.
            if (numModLevels > MAX_RENDERING_MODLES)
            {
                MyDebug.Error("Resources", "Too many models needed to create sprites for " + el.UnitType.ID + " Required " + numModLevels + " Max " + MAX_RENDERING_MODLES);
            }
            EnsureSufficientModels(numModLevels);

            int modelIndex = 0;
            for (int i = 0; i < numAnims; i++)
            {
                int numFrames = fd.frameCounts[i];
                if (numFrames == 0) continue;
                for (int j = 0; j < numFrames; ++j)
                {
                    foreach (var actor in el.Actors)
                    {
                        SoldierModel model = actor.Model;
                        // Falls back to animation 0 when the actor lacks this one.
                        var anim = actor.GetAnimSet(model.DefaultConfig).SpriteAnimations[i];
                        if (anim == null)
                        {
                            anim = actor.GetAnimSet(model.DefaultConfig).SpriteAnimations[0];
                        }
                        GameObject obj = spriteModels[modelIndex];
                        int lodLevel = model.NumLODLevels - 1; //Using -1 because we want to use utmost detail always
                        var mesh = model.GetVariation(lodLevel, 0).GetComponent<MeshFilter>().sharedMesh;
                        obj.GetComponent<MeshFilter>().sharedMesh = mesh;
                        var material = obj.GetComponent<MeshRenderer>().sharedMaterial;
                        // Each pooled object keeps its material once made; later bakes only reset
                        // its parameters.
                        if (material == null)
                        {
                            material = new Material(model.DefaultMaterial);
                            obj.GetComponent<MeshRenderer>().sharedMaterial = material;
                        }
                        SoldierModel.Configuration config = model.GetConfigForSpriteAction((AnimSet.SpriteAnim)i);
                        model.SetMaterialParameters(material, primary, secondary, 0, config);

                        // Posing at j*frameTime, e.g. frame 3 at 0.375 s, matches the 8 fps
                        // playback in UpdateAnimations.
                        var animController = new Skeleton(model.Skeleton, commonSkinningBuffer);                        
                        animationControllers[modelIndex] = animController;
                        animController.SetSoleAnimation(anim, Skeleton.AnimMode.Loop);
                        animController.SetTime(j*frameTime);
                        animController.UpdateAndApplyAnimations(0f);
                        animController.SetAllModelSpaceTransforms();

                        var st = obj.GetComponent<SetBoneWeights>();

                        st.Init(animController, material);
                        st.CalculateAndSetWeights();

                        ObjectHelper.Activate(obj);

                        modelIndex ++;
                    }
                }
            }

            // Sizes are measured only after all skeletons are posed, because they read bone
            // positions from animationControllers.
            SetElementAnimSizes(el, fd);
        }

        /// <summary>
        /// For each animation with frames, merges the bounds of every actor's mesh at the
        /// animation's first frame, shifting each extra actor to where its attach bone meets actor
        /// 0's target bone. It stores width and height in elementAnimSizes for CalcLayout and
        /// PositionModels. The default Bounds starts at the origin with zero size, so the origin
        /// always lies inside the result. Width is max(x, y), so a cell is never narrower than it
        /// is tall.
        /// </summary>
        private static void SetElementAnimSizes(Element el, FrameDetails fd)
        {
            int modelIndex = 0;
            for (int i = 0; i < numAnimations; ++i)
            {
                if (fd.frameCounts[i] == 0) continue;
                Bounds bounds = new Bounds();
                
                //The models have to be spaced out appropriately.
                //Note that each model can have different attach and target bones, 
                //and these have to be aligned for spacing, which is why we need the skeleton to be active so that
                //we can get the bone transforms.
                int attachIndex = modelIndex, targetIndex = modelIndex;
                // attachIndex steps one model per actor from the animation's first frame, while
                // targetIndex stays on actor 0 at that frame.
                for (int a = 0; a < el.Actors.Count; ++a)
                {
                    var actor = el.Actors[a];
                    var model = actor.Model;
                    var obj = model.GetVariation(model.NumLODLevels - 1 /* Hack - we want to use utmost detail always */, 0);
                    var mesh = obj.GetComponent<MeshFilter>().sharedMesh;
                    var meshbounds = mesh.bounds;

                    if (a != 0)
                    {
                        int attachBoneIndex = actor.AttachBoneIndex, targetBoneIndex = actor.TargetBoneIndex;
                        Vector3 attachTrans = animationControllers[attachIndex].ModelSpaceBoneTranslations[attachBoneIndex];
                        //In terms of localTrans, this is (0, 0, 0) if targetBoneIndex is -1.
                        Vector3 targetTrans = targetBoneIndex==-1 ? Vector3.zero : animationControllers[targetIndex].ModelSpaceBoneTranslations[targetBoneIndex];
                        Vector3 localTrans = targetTrans-attachTrans;
                        meshbounds.center += localTrans;
                    }
                    bounds.Encapsulate(meshbounds);

                    attachIndex++;
                }
                float height = bounds.size.y;
                float width = Mathf.Max(bounds.size.x, bounds.size.y);
                elementAnimSizes[i] = new Vector2(width, height);
                // Skips this animation's frames×actors models to reach the next animation's first
                // frame. Example: 3 actors and 5 frames advance modelIndex by 15.
                modelIndex += el.Actors.Count * fd.frameCounts[i];
            }
        }

        /// <summary>
        /// The arrays are allocated at full capacity once. Objects are created lazily up to
        /// numRequired and start deactivated on SpriteGenLayer, so the sprite camera sees only
        /// models activated for a bake.
        /// </summary>
        private static void EnsureSufficientModels(int numRequired)
        {
            if (numRequired > MAX_RENDERING_MODLES)
            {
                MyDebug.Error("Soldiers", "Too many sprite models needed " + numRequired);
            }
            if (spriteModels == null)
            {
                spriteModels = new GameObject[MAX_RENDERING_MODLES];
                animationControllers = new Skeleton[MAX_RENDERING_MODLES];
            }
            if (numSpriteModels < numRequired)
            {
                int layer = LayerMask.NameToLayer("SpriteGenLayer");
                
                for (int i = numSpriteModels; i < numRequired; ++i)
                {
                    GameObject obj = new GameObject("Sprite Render Object " + i);

                    spriteModels[i] = obj;

                    obj.AddComponent<MeshFilter>();
                    obj.AddComponent<SetBoneWeights>();
                    obj.layer = layer;

                    MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
                    renderer.castShadows = false;
                    renderer.receiveShadows = false;
                    ObjectHelper.Deactivate(obj);
                }
                MyDebug.Info("Soldiers", "Expanding num sprite models from " + numSpriteModels + " to " + numRequired);
                numSpriteModels = numRequired;
            }
        }

        /// <summary>
        /// Places every pooled model in its page cell for one yaw strip rot (0..3), turned
        /// fd.rotation + rot*90. X is the cell's centre and Y is the cell bottom plus rot*0.25, so
        /// the model's origin sits on the cell floor. Scale maps the animation's height onto the
        /// cell height: with camera size 1, a cell 0.2 tall and an animation 2 units tall give
        /// scale 0.1.
        /// </summary>
        private static void PositionModels(FrameDetails fd, int rot)
        {
            float cameraSz = 2 * spriteCamera.orthographicSize;
            int index = 0;
            Element el = fd.element;
            for (int i = 0; i < numAnimations; i++)
            {
                int numFrames = fd.frameCounts[i];
                if (numFrames == 0) continue;
                for (int j = 0; j < numFrames; ++j)
                {
                    int baseIndex = index;
                    for (int a = 0; a < el.Actors.Count; ++a)
                    {
                        var actor = el.Actors[a];
                        var obj = spriteModels[index];
                        float positionX = fd.framePositions[i][j * 2] + fd.uvSize[i * 2] * 0.5f;
                        float positionY = fd.framePositions[i][j * 2 + 1] + rot * 0.25f;
                        float scale = fd.uvSize[i * 2 + 1] / (elementAnimSizes[i].y * cameraSz);

                        SetModelTransformForRenderPosOrtho(obj, new Vector2(positionX, positionY), fd.uvSize[i * 2 + 1], scale);
                        obj.transform.rotation = Quaternion.Euler(0, fd.rotation + rot * 90, 0);
                        //The models have to be spaced out appropriately.
                        //Note that each model can have different attach and target bones, 
                        //and these have to be aligned for spacing, which is why we need the skeleton to be active so that
                        //we can get the bone transforms.
                        if (a != 0)
                        {
                            int attachBoneIndex = actor.AttachBoneIndex, targetBoneIndex = actor.TargetBoneIndex;
                            Vector3 attachTrans = animationControllers[index].ModelSpaceBoneTranslations[attachBoneIndex];
                            // Extra actors move so their attach bone meets actor 0's target bone
                            // in this frame, scaled like the model; a target of -1 means actor 0's
                            // origin.
                            Vector3 targetTrans = targetBoneIndex == -1 ? Vector3.zero : animationControllers[baseIndex].ModelSpaceBoneTranslations[targetBoneIndex];
                            Vector3 localTrans = targetTrans-attachTrans;
                            localTrans *= obj.transform.localScale.y;
                            obj.transform.position += localTrans;
                        }
                        index++;
                    }
                }
            }
        }

        private static void SetModelTransformForRenderPosOrtho(GameObject gObject, Vector2 renderPos, float vpHeight, float scale)
        {
            // Shifts page coordinates 0..1 into the camera's -0.5..0.5 view; z = 50 lies inside
            // the 100-unit far plane.
            Vector3 newPos = new Vector3(renderPos.x - 0.5f, renderPos.y - 0.5f, 50.0f);

            gObject.transform.position = newPos;
            gObject.transform.localScale = new Vector3(scale, scale, scale);
        }

        /// <summary>
        /// Advances the bake by one stage per call. Idle picks a job, builds its FrameDetails and
        /// poses the models. Render0 lays out the page, points the enabled camera at it with a
        /// colour clear and places models for strip 0. Render1–3 place models for strips 1–3
        /// without clearing, so each call's camera render adds one strip. TidyUp publishes the
        /// layout, turns the camera off and hides the models.
        /// </summary>
        private static void HandlePendingRenderJobs()
        {
            switch (currentRenderStage)
            {
                case RenderStage.Idle:
                    {
                        FrameContents fc = null;
                        // Queued jobs go first; a stale page is re-baked only when the queue is
                        // empty.
                        if (pendingRenderJobs.Count == 0)
                        {
                            //See if we have some sprites that are possibly not being used..
                            fc = CheckRelightingJob();
                        }
                        else
                        {
                            fc = pendingRenderJobs.Dequeue();
                        }
                        if (fc == null)
                            return;
                        currentPageNumber = fc.pageNumber;
                        UnitType ut = fc.unitType;

                        Element el = ut.Elements[fc.elementIndex];
                        currentFrameDetails = new FrameDetails(el);
                        CreateRenderObjects(el, fc.symbolIndex, currentFrameDetails);
                        // The page material takes the colour set's primary colour.
                        materials[currentPageNumber].SetColor("_Color", SymbolSet.GetPrimaryColor(fc.symbolIndex));

                        currentRenderStage = RenderStage.Render0;

                        if (frameContents[currentPageNumber] == null)
                        {
                            Debug.LogError("Frame contents nill. Page num " + currentPageNumber + " ID " + fc.unitType.ID);
                        }
                        // Recording season and camera yaw lets CheckRelightingJob later tell when
                        // this bake has gone stale.
                        frameContents[currentPageNumber].Season = GameWorldController.CurrentSeason;
                        frameContents[currentPageNumber].CameraYRot = Camera.main.transform.rotation.eulerAngles.y;
                    }
                    break;

                case RenderStage.Render0:
                    currentFrameDetails.CalcLayout();
                    spriteCamera.clearFlags = CameraClearFlags.Color;
                    spriteCamera.targetTexture = renderTextures[currentPageNumber];
                    spriteCamera.enabled = true;
                    SetupLight();

                    PositionModels(currentFrameDetails, 0);
                    currentRenderStage = RenderStage.Render1;
                    break;

                case RenderStage.Render1:
                    spriteCamera.clearFlags = CameraClearFlags.Nothing;
                    PositionModels(currentFrameDetails, 1);
                    currentRenderStage = RenderStage.Render2;
                    break;

                case RenderStage.Render2:
                    PositionModels(currentFrameDetails, 2);
                    currentRenderStage = RenderStage.Render3;
                    break;

                case RenderStage.Render3:
                    PositionModels(currentFrameDetails, 3);
                    currentRenderStage = RenderStage.TidyUp;
                    break;

                case RenderStage.TidyUp:
                    // Storing the layout only now keeps SetMeshData on the default material until
                    // all four strips are drawn.
                    frameDetails[currentPageNumber] = currentFrameDetails;
                    spriteCamera.enabled = false;
                    DisableRenderedObjects();
                    currentRenderStage = RenderStage.Idle;
                    break;
            }
        }

        /// <summary>
        /// Returns the in-use page with the most users whose bake was made in another season or
        /// with the main camera yaw more than 30° away, or null. Example: baked at yaw 10 with the
        /// camera now at 45, the difference is 35, so the page is a candidate.
        /// </summary>
        private static FrameContents CheckRelightingJob()
        {
            if (!SoldierGlobalSettings.Instance._rerenderSpritesForCamAngle) return null;

            SeasonType season = GameWorldController.CurrentSeason;
            float camRotY = Camera.main.transform.rotation.eulerAngles.y;

            // Starting below any count means the first candidate always wins.
            int numCounts = Int32.MinValue;
            FrameContents mostUsed = null;
            for (int i = 0; i < frameContents.Length; ++i)
            {
                FrameContents fc = frameContents[i];
                if (fc == null) continue;
                if (fc.numRequired == 0 || fc.pageNumber == -1) continue;

                if (fc.Season != season || Mathf.Abs(Mathf.DeltaAngle(fc.CameraYRot, camRotY)) > 30)
                {
                    if (fc.numRequired > numCounts)
                    {
                        mostUsed = fc;
                        numCounts = fc.numRequired;
                    }
                }
            }
            return mostUsed;
        }

        /// <summary>
        /// Hides the whole pool, not just the models this bake used.
        /// </summary>
        private static void DisableRenderedObjects()
        {
            if (spriteModels == null) return;
            for (int i = 0; i < numSpriteModels; ++i)
            {
                ObjectHelper.Deactivate(spriteModels[i]);
            }
        }

        /// <summary>
        /// Adjusts the waiting count for an equivalent request, using the same Matches rule as
        /// pages. A positive change with no entry adds one with page 0, a negative change with no
        /// entry does nothing, and an entry that drops to 0 or below is removed.
        /// </summary>
        private static void UpdateSpritePageRequest(UnitType ut, int elementIndex, int symbolIndex, int change)
        {
            FrameContents visualFrame = null;
            foreach (FrameContents vr in spritePageRequests)
            {
                if (vr.Matches(ut, elementIndex, symbolIndex))
                {
                    visualFrame = vr;
                    break;
                }
            }
            if (visualFrame == null)
            {
                if (change > 0)
                {
                    visualFrame = new FrameContents(0, ut, elementIndex, symbolIndex, change);
                    spritePageRequests.Add(visualFrame);
                }
            }
            else
            {
                // Modify existing vr                
                visualFrame.numRequired+=change;
                MyDebug.Assert(visualFrame.numRequired >= 0, "Num sprite requests -ve " + ut.ID + " " + elementIndex + " Sym " + symbolIndex);
                MyDebug.Assert(visualFrame.numRequired >= 0, "Units", "Num sprite requests -ve " + ut.ID + " " + elementIndex + " Sym " + symbolIndex);
                if (visualFrame.numRequired <= 0)
                    spritePageRequests.Remove(visualFrame);
            }
        }

        /// <summary>
        /// Asks every user that could want req's element to request again: each unit of a stack
        /// whose avatar exists and is not releasing sprites, and each ambient holder through
        /// AmbientManager.
        /// </summary>
        private static void NotifySpritePageAvailable(FrameContents req)
        {
            foreach (var ssh in stacks)
            {
                if (ssh.stack != null)
                {
                    if (ssh.stack.Avatar == null || ssh.stack.Avatar.ReleasingSprites) continue;
                    foreach (GameUnit unit in ssh.stack.Units)
                    {
                        unit.PromptRerequestSpritePage(req);
                    }
                }
                else
                {
                    AmbientManager.PromptRerequestSpritePage(ssh, req);
                }
            }
        }

        /// <summary>
        /// Light colour and strength follow the current season. The light's yaw is set relative to
        /// the main camera's yaw, and CheckRelightingJob compares that same camera yaw to decide
        /// when to re-bake.
        /// </summary>
        private static void SetupLight()
        {
            SeasonData season = SeasonData.Items[(int)GameWorldController.CurrentSeason];
            spriteLight.color = season.DirectionalColor;
            spriteLight.intensity = season.DirectionalLightIntensity;

            Vector3 rot = season.DirectionalLightDirection;
            Quaternion camRot = Camera.main.transform.rotation;
            float camRotY = camRot.eulerAngles.y;
            float lightY = rot.y - camRotY;
            Quaternion lightRot = Quaternion.Euler(rot.x, lightY, 0);
            lightHolder.transform.rotation = lightRot;
        }


        /// <summary>
        /// Per-sprite state for one stack or ambient group, held in parallel arrays indexed by
        /// sprite index, plus the mesh that SetMeshData rebuilds. A frame of 255 marks a disabled
        /// sprite, which UpdateAnimations skips and SetMeshData collapses.
        /// </summary>
        public class StackSpriteHolder
        {
            public UnitStack stack;
            public int numSprites;
            public bool onScreen = true;
            public int colorIndex;
            public int defaultMaterialIndex;
            public float carriedTime;

            public Vector3[] positions;
            public float[] facing;
            public byte[] frames;
            public byte[] anims;

            /// <summary>
            /// Indices to disable at the end of the next Update.
            /// </summary>
            BetterList<int> toDisableAfterUpdate = new BetterList<int>();
            /// <summary>
            /// Groups sprite indices by page; the bucket number equals the page number.
            /// </summary>
            public Neutronium.IndexBucket materialSorter;
            public GameObject gameObject;
            public Mesh mesh;
            public MeshRenderer renderer;

            public StackSpriteHolder(UnitStack us)
            {
                stack = us;
                colorIndex = us.Player.SymbolSet.ColorSetIndex;
                defaultMaterialIndex = us.Player.Index;
                numSprites = us.GetRequiredSpriteCount();
                Init();
            }

            public StackSpriteHolder(int spriteCount)
            {
                colorIndex = 0;
                defaultMaterialIndex = 0;
                numSprites = spriteCount;
                Init();
            }

            /// <summary>
            /// The disable is deferred so the sprite is still drawn in the current Update before
            /// its frame becomes 255; see Update.
            /// </summary>
            public void DisableAfterNextUpdate(int index)
            {
                toDisableAfterUpdate.Add(index);
            }

            /// <summary>
            /// Moves the sprite into the bucket for its page; both values are narrowed to short.
            /// </summary>
            internal void SetPage(int spriteIndex, int spritePage)
            {
                materialSorter.ChangeBucket((short)spriteIndex, (short)spritePage);
            }

            internal void PostUpdate()
            {
                if (toDisableAfterUpdate.size > 0)
                {
                    foreach (int i in toDisableAfterUpdate)
                    {
                        frames[i] = 255;
                    }
                    toDisableAfterUpdate.Clear();
                }
            }

            private void Init()
            {
                positions = new Vector3[numSprites];
                facing = new float[numSprites];
                frames = new byte[numSprites];
                anims = new byte[numSprites];
                // 31 buckets, one per page slot including 0.
                materialSorter = new Neutronium.IndexBucket(numSpriteTextures + 1, (short)numSprites);
                gameObject = new GameObject("Stack Sprite Holder");
                renderer = gameObject.AddComponent<MeshRenderer>();
                renderer.castShadows = false;
                renderer.receiveShadows = false;
                mesh = new Mesh();
                MeshFilter mf = gameObject.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
            }
        }

        /// <summary>
        /// Layout of one baked page: frames per animation, each animation's size in model units and
        /// its UV cell size, per-frame cell corners in page UV, and the yaw the bake starts from.
        /// </summary>
        private sealed class FrameDetails
        {
            public int numAnims;
            public readonly Element element;
            public int maxFrames;
            public int totalFrames;
            public float rotation;
            public readonly float[] frameSizes;
            public readonly float[] uvSize;
            public int[] frameCounts;
            public readonly float[][] framePositions;

            public FrameDetails(Element el)
            {
                element = el;
                // Must run first, because it sets numAnims, which sizes the arrays below.
                GetFrameCounts();
                frameSizes = new float[numAnims * 2]; // xy
                uvSize = new float[numAnims * 2]; // xy
                framePositions = new float[numAnims][];
                for (int i = 0; i < numAnims; ++i)
                {
                    int s = frameCounts[i];
                    // Animations with no frames still get one cell's slot, so frame 0 can be
                    // indexed.
                    if (s == 0) s = 1;
                    framePositions[i] = new float[s * 2];
                }
                // Centre elements bake strips at 0/90/180/270°, others at 45/135/225/315°.
                if (el.Type == UnitType.ElementType.Centre)
                    rotation = 0;
                else
                    rotation = 45;
            }

            /// <summary>
            /// Packs every frame into a 1 by 0.25 strip (one of four per page) at a single scale,
            /// mix, with a one-pixel gap between cells. Example: 20 frames, each 2 by 2 units, give
            /// area 40 &gt; 8, so k = √5, the layout is ≈17.9 by 4.47 and mix ≈ 0.056. Rows come
            /// from 0.25/0.112 ≈ 2.24; with 3 rows there are 7 columns, and the pixel gaps reduce
            /// mix to ≈0.041.
            /// </summary>
            public void CalcLayout()
            {
                // Find total area required.
                const float pixelWidth = 1f / spritePageWidth;
                const float pixelHeight = 1f / spritePageHeight;

                float height = 0;
                float area = 0;
                int numFrames = 0;

                for (int i = 0; i < numAnims; ++i)
                {
                    Vector2 sz = elementAnimSizes[i];
                    if (sz.y > height)
                        height = sz.y;
                    area += sz.x * frameCounts[i];
                    numFrames += frameCounts[i];
                }
                float layoutWidth = area;
                float layoutHeight = height;
                // If one row would be more than four times as wide as it is tall, reshape it to a
                // 4:1 box of the same area, matching the strip's aspect.
                if (layoutWidth > 4f * layoutHeight)
                {
                    float k = Mathf.Sqrt(layoutWidth/(4f * layoutHeight));
                    layoutWidth /= k;
                    layoutHeight *= k;
                }
                // mix is the largest scale at which the box fits the strip in both directions.
                float yMix = 1f / layoutWidth;
                float spaceMix = 0.25f / layoutHeight;

                float mix = Mathf.Min(yMix, spaceMix);
                int numRows = Utils.DivideRoundingUp(0.25, height * mix);
                // OK, now we know how many rows to use
                int numColumnsTotal = Utils.DivideRoundingUp(numFrames, numRows);
                // Refit once the grid is known, reserving one pixel per column gap and per row.
                yMix = (1f - (numColumnsTotal - 1) * pixelWidth) / layoutWidth;
                spaceMix = (0.25f - numRows * pixelHeight) / (height * numRows);
                mix = Mathf.Min(yMix, spaceMix);

                float runningWidth = 0;
                float runningHeight = 0;
                float itemheight = height * mix;

                // Now we know that all animations will fit into numColumnsTotal*numRows
                // We can add each frame to the layout one by one
                for (int i = 0; i < numAnims; ++i)
                {
                    var sz = elementAnimSizes[i];
                    float itemWidth = sz.x * mix;
                    // frameSizes keeps model units for the quad size in SetMeshData; uvSize keeps
                    // the page-UV cell, shared by every frame of this animation.
                    frameSizes[i * 2 + 1] = sz.y;
                    frameSizes[i * 2] = sz.x;
                    uvSize[i * 2] = itemWidth;
                    uvSize[i * 2 + 1] = itemheight;

                    // Greedy row wrap: start a new row whenever the next cell would pass u = 1.
                    for (int j = 0; j < frameCounts[i]; ++j)
                    {
                        if (runningWidth > 1 - itemWidth)
                        {
                            runningWidth = 0;
                            runningHeight += itemheight + pixelHeight;
                        }
                        framePositions[i][j * 2] = runningWidth;
                        framePositions[i][j * 2 + 1] = runningHeight;
                        runningWidth += itemWidth + pixelWidth;
                    }
                }
            }

            private Vector2 GetSizeInCamera(GameObject gameObject)
            {
                Bounds b = gameObject.GetComponent<MeshFilter>().sharedMesh.bounds;
                return new Vector2(b.size.x, b.size.y);
            }

            /// <summary>
            /// For each animation, takes the longest duration over the element's actors at 8 fps,
            /// floored but at least 1 frame. AtEase and Ready get 1 frame when any actor has them,
            /// and an animation no actor has gets 0. Example: 0.9 s gives 7 frames and 0.1 s gives
            /// 1.
            /// </summary>
            private void GetFrameCounts()
            {
                maxFrames = 0;
                totalFrames = 0;
                frameCounts = new int[numAnimations];

                numAnims = frameCounts.Length;
                for (int i = 0; i < numAnims; ++i)
                {
                    float maxduration = -1;
                    foreach (var actor in element.Actors)
                    {
                        var anim = actor.GetAnimSet(actor.Model.DefaultConfig).SpriteAnimations[i];
                        if (anim == null)
                        {
                        }
                        else if (i == (int)AnimSet.SpriteAnim.AtEase || i == (int)AnimSet.SpriteAnim.Ready)
                        {
                            if (maxduration < 0) maxduration = 0;
                        }
                        else
                        {
                            float duration = anim.Duration;
                            if (duration > maxduration) maxduration = duration;
                        }
                    }
                    if (maxduration == -1)
                    {
                        frameCounts[i] = 0;
                    }
                    else
                    {
                        int numFrames;
                        if (maxduration == 0)
                        {
                            numFrames = 1;
                        }
                        else
                        {
                            numFrames = (int)(maxduration * framesPerSecond);
                            numFrames = Mathf.Max(1, numFrames);
                        }

                        frameCounts[i] = numFrames;
                        totalFrames += numFrames;
                        if (numFrames > maxFrames) maxFrames = numFrames;
                    }
                }
            }
        }

        /// <summary>
        /// Identity and user count of a page (pageNumber ≥ 1) or of a waiting request (pageNumber
        /// 0), plus the season and camera yaw of its last bake.
        /// </summary>
        public sealed class FrameContents
        {
            public UnitType unitType;
            public int elementIndex;
            public int symbolIndex;
            public int pageNumber;
            public int numRequired;
            public SeasonType Season;
            public float CameraYRot;

            public FrameContents(int page, UnitType ut, int elIndex, int symIndex, int num)
            {
                pageNumber = page;
                unitType = ut;
                elementIndex = elIndex;
                symbolIndex = symIndex;
                numRequired = num;
            }
            /// <summary>
            /// Two elements are equivalent when the colour set matches and both have the same actor
            /// models, by reference, in the same order; the unit type itself is not compared.
            /// </summary>
            public bool Matches(UnitType ut, int elIndex, int symIndex)
            {
                if (symbolIndex != symIndex) return false;
                Element el1 = unitType.Elements[elementIndex];
                Element el2 = ut.Elements[elIndex];

                if (el2.Actors.Count != el1.Actors.Count) return false;
                for (int i = 0; i < el1.Actors.Count; ++i)
                {
                    if (!ReferenceEquals(el2.Actors[i].Model, el1.Actors[i].Model))
                        return false;
                }
                return true;
            }
            
            public override string ToString()
            {
                 return unitType.ID + " El " + elementIndex + " Colorset " + symbolIndex;   
            }
        }
        /// <summary>
        /// One stage per Update call, taken in declaration order, with TidyUp returning to Idle.
        /// </summary>
        private enum RenderStage
        {
            Idle, Render0, Render1, Render2, Render3, TidyUp
        }
    }
}
