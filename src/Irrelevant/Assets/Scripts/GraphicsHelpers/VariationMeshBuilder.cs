/*
 * Builds sets of combined skinned soldier meshes from several prefabs. Each prefab's skinned
 * renderers are grouped into part types by their matched PartSpec, and lower LOD versions of each
 * part are found by renderer name. Every part's bones are mapped onto one shared list of target
 * bone names. All combinations of one part per type are enumerated, random combinations are drawn,
 * and for each drawn combination one merged Mesh is built per LOD level, with bone indices in the
 * target-bone numbering and per-part data in uv2. Helpers also build a skeleton prototype and a
 * de-duplicated bone list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    /// <summary>
    /// Produces meshes from lists of parts.
    /// parts should belong to objects whose skinned meshes are each on a single object (not child objects) no skinned meshes are on the root object.
    /// </summary>
    static class VariationMeshBuilder
    {
        /// <returns>mesh[numVariations][numLODLevels]</returns>
        public static Mesh[][] MakeMeshSet(SoldierModel sModel, GameObject[] partPrefabs, int numVariations, string[] targetBoneNames, bool printDetails)
        {
            // Renderers whose names match no PartSpec are ignored. If nothing matches at all, an
            // exception is thrown, since an empty type list would leave no combination to build.
            List<List<CombineInstanceEx>> partList = GetVariationParts(partPrefabs, sModel);
            if (partList.Count == 0)
            {
                throw new Exception("No parts found");
            }

            return MakeMeshSet(partPrefabs, partList, numVariations, targetBoneNames, sModel.NumLODLevels);
        }

        /// <summary>
        /// partList holds the LOD 0 parts as one list per part type, and each entry records the
        /// prefab it came from. Every other LOD list is built to mirror it index for index, so one
        /// combination row selects the matching part at every level.
        /// </summary>
        private static Mesh[][] MakeMeshSet(GameObject[] partPrefabs, List<List<CombineInstanceEx>> partList, int numVariations, string[] targetBoneNames, int numLODLevels)
        {
            int numTypes = partList.Count;

            //  get skinned parts
            //  full
            SkinnedMeshRenderer[][] skinned = new SkinnedMeshRenderer[partPrefabs.Length][];
            // The root world-to-local matrices let lower LOD parts be placed relative to their own
            // prefab root, as the LOD 0 parts already are.
            Matrix4x4[] worldToLocal = new Matrix4x4[partPrefabs.Length];
            for (int p = 0; p < partPrefabs.Length; p++)
            {
                skinned[p] = partPrefabs[p].GetComponentsInChildren<SkinnedMeshRenderer>();
                worldToLocal[p] = partPrefabs[p].transform.worldToLocalMatrix;
            }
            
            //  Get the correct LOD level parts
            List<List<CombineInstanceEx>>[] parts = new List<List<CombineInstanceEx>>[numLODLevels];
            parts[0] = partList;
            for (int level = 1; level < numLODLevels; level++)
            {
                parts[level] = GetCorrespondingPartsForLevel(skinned, partList, level, worldToLocal);
            }

            //  Bone maps
            int[][][][] boneMaps = new int[numLODLevels][][][];
            // boneMaps[lod][type][variant] maps a part's own bone indices to positions in
            // targetBoneNames. Entries for parts missing at a level stay null.
            for (int lod = 0; lod < numLODLevels; lod++)
            {
                boneMaps[lod] = CreateBoneMaps(skinned, parts[lod], targetBoneNames);
            }

            //  clip number of return meshes to maximum number of unique combinations
            //  limit however many times you can go through to attempts to generate them
            int maxCombinations = 1;
            // The number of distinct combinations is the product of the part counts per type; for
            // example, types with 3, 2 and 4 parts give 24. Each type list holds at least one
            // part, so the product is never zero.
            foreach (List<CombineInstanceEx> part in partList)
            {
                maxCombinations *= part.Count;
            }
            if (numVariations > maxCombinations)
            {
                numVariations = maxCombinations;
            }

            //  All possible unique combinations
            //
            int[,] possibleVariant = CreateArrayOfAllVariations(partList, maxCombinations);

            //  create the meshes
            //  mess[numVariations][numLODlevels]
            Mesh[][] meshes = new Mesh[numVariations][];
            int i = 0;
            while (i < numVariations)
            {
                // Random.Range with integers excludes its upper bound, so the drawn value is
                // always a valid row of possibleVariant.
                int whichCombination = UnityEngine.Random.Range(0, maxCombinations);
                if (whichCombination >= maxCombinations ||
                    possibleVariant[whichCombination, 0] == -1)
                {
                    //  might happen because the modulus wastage means maxCommbinations is distributed between the 
                    //  LOD levels... or something
                    continue;
                }

                meshes[i] = new Mesh[numLODLevels];
                for (int j = 0; j < numLODLevels; j++)
                {
                    CombineInstanceEx[] levelParts = new CombineInstanceEx[numTypes];
                    int[][] boneMap = new int[numTypes][];
                    for (int k = 0; k < numTypes; k++)
                    {
                        // The same combination row is used at every LOD level, so each level of
                        // variation i uses the corresponding versions of the same parts.
                        levelParts[k] = parts[j][k][possibleVariant[whichCombination, k]];
                        boneMap[k] = boneMaps[j][k][possibleVariant[whichCombination, k]];
                    }

                    Mesh mesh = CombineSoldierMeshes(levelParts, boneMap);
                    meshes[i][j] = mesh;
                }
                i++;
            }

            return meshes;
        }

        /// <summary>
        /// For each LOD 0 part, looks up the renderer for the requested level in the same prefab.
        /// When none is found, an entry with a null mesh is still added so indices stay aligned
        /// with LOD 0. CreateBoneMaps and CombineSoldierMeshes skip null meshes, so that part is
        /// simply absent from that level's mesh.
        /// </summary>
        private static List<List<CombineInstanceEx>> GetCorrespondingPartsForLevel(SkinnedMeshRenderer[][] allParts, List<List<CombineInstanceEx>> partList, int lod, Matrix4x4[] worldToLocal)
        {
            List<List<CombineInstanceEx>> parts = new List<List<CombineInstanceEx>>();

            foreach (List<CombineInstanceEx> partVariation in partList)
            {
                List<CombineInstanceEx> newPartVariation = new List<CombineInstanceEx>();
                parts.Add(newPartVariation);

                foreach (CombineInstanceEx p in partVariation)
                {
                    int prefabIdx = p.prefabIdx;
                    SkinnedMeshRenderer skinnedPart = GetCorrespondingLODLevelPart(allParts[prefabIdx], p.mesh, lod);
                    CombineInstanceEx ci = new CombineInstanceEx();
                    if (skinnedPart != null)
                    {
                        ci.mesh = skinnedPart.sharedMesh;
                        ci.transform = worldToLocal[prefabIdx] * skinnedPart.transform.localToWorldMatrix;
                        ci.partSpec = p.partSpec;
                        ci.prefabIdx = p.prefabIdx;
                    }

                    newPartVariation.Add(ci);
                }
            }

            return parts;
        }

        /// <summary>
        /// Takes and array of parts and finds the ones with a name of form
        /// ~~N where N is the lod
        /// and test it can find the corresponding part 
        /// </summary>        
        private static SkinnedMeshRenderer GetCorrespondingLODLevelPart(SkinnedMeshRenderer[] allParts, Mesh m, int lod)
        {
            // Only the first digit of the level is used, so level 12 searches for '1'. The
            // renderer owning m is found by shared mesh, and its name is cut at the last
            // underscore to give a base. A candidate matches when the text before its own last
            // underscore equals that base and the level digit appears after that underscore; the
            // first such candidate in renderer order wins. For example, for Helmet_00 at level 1,
            // Helmet_01 matches and HelmetB_01 fails the base test. Helmet_10 would also match,
            // since only the presence of the digit is checked.
            char lodChar = (lod.ToString())[0];

            SkinnedMeshRenderer r = Array.Find<SkinnedMeshRenderer>(
                allParts,
                x => x.sharedMesh == m);

            string baseName = r.name;

            //  break off the _~~ (where ~~ is 00 or some known lod value)
            int breakAt = baseName.LastIndexOf('_');
            if (breakAt != -1)
            {
                baseName = baseName.Substring(0, breakAt);
            }

            foreach (SkinnedMeshRenderer next in allParts)
            {
                //  First test.
                //  NewPart_~~
                if (!next.name.StartsWith(baseName))
                {
                    continue;
                }

                //  Now try to find the lod indicator
                //  Get the last chunk, it has the _~~XX part
                int lastBreakAt = next.name.LastIndexOf('_');
                if (lastBreakAt != -1)
                {
                    //  the start is the old version
                    string newBase = next.name.Substring(0, lastBreakAt);
                    if (newBase != baseName)
                    {
                        continue;
                    }

                    //  Now try to find the lod indicator
                    int tryLod = next.name.LastIndexOf(lodChar);
                    if (tryLod > lastBreakAt)
                    {
                        return next;
                    }
                }
            }

            MyDebug.Info("Soldiers", "No Match " + m.name + " Base " + baseName + " break " + breakAt + " Lodchar " + lodChar);

            return null;
        }

        /// <summary>
        /// Fills one row per combination with the chosen part index for each type, counting like a
        /// mixed-radix number whose first type changes slowest. weigh is how many consecutive rows
        /// repeat an index, and whole is how often the full cycle repeats. For example, with counts
        /// 3 and 2 (max 6), type 0 gets weigh 2 and whole 1, giving 0,0,1,1,2,2. Type 1 gets weigh
        /// 1 and whole 3, giving 0,1,0,1,0,1. The rows are therefore (0,0), (0,1), (1,0), (1,1),
        /// (2,0), (2,1), and because max is the exact product, every row is filled.
        /// </summary>
        private static int[,] CreateArrayOfAllVariations(List<List<CombineInstanceEx>> partList, int maxCombinations)
        {
            int[,] possibleVariant = new int[maxCombinations, partList.Count];
            int combinationsToProcess = maxCombinations;

            for (int i = 0; i < partList.Count; i++)
            {
                int num = partList[i].Count;
                int weigh = combinationsToProcess / num;
                int whole = maxCombinations / (weigh * num);

                int r = 0;
                //  E.g 
                //  if max is 60
                //  and the current quantity weighing is 4
                //  we need to use each item at least four times, so 
                //  repeat loop 60/(4*num) times
                //  
                //         weigh  combinations2Copy
                //  1st    2          12
                //  2nd    2          24
                //  3rd    4          2
                //  4th    1          2

                for (int repetition = 0; repetition < whole; repetition++)
                {
                    for (int j = 0; j < num; j++)
                    {
                        for (int k = 0; k < weigh; k++)
                        {
                            possibleVariant[r++, i] = j;
                        }
                    }
                }

                combinationsToProcess /= num;
            }

            return possibleVariant;
        }

        /// <summary>
        /// Each part's renderer is found again by shared mesh within its own prefab so its bone
        /// array can be mapped. Null-mesh placeholders get no map.
        /// </summary>
        private static int[][][] CreateBoneMaps(SkinnedMeshRenderer[][] skinnedParts, List<List<CombineInstanceEx>> partList, string[] targetBoneNames)
        {
            int[][][] boneMaps = new int[partList.Count][][];
            for (int i = 0; i < partList.Count; ++i)
            {
                boneMaps[i] = new int[partList[i].Count][];
                for (int j = 0; j < partList[i].Count; ++j)
                {
                    if (partList[i][j].mesh == null)
                    {//there is nothing to map, skip
                        continue;
                    }
                    int prefabIdx = partList[i][j].prefabIdx;
                    Mesh m = partList[i][j].mesh;
                    SkinnedMeshRenderer r = Array.Find<SkinnedMeshRenderer>(
                        skinnedParts[prefabIdx],
                        x => x.sharedMesh == m);
                    int[] bMap = CreateBoneMap(r.bones, targetBoneNames);
                    boneMaps[i][j] = bMap;
                }
            }
            return boneMaps;
        }

        /// <summary>
        /// Creates a bare copy of a bone hierarchy under a new root object, with a skinned renderer
        /// whose empty mesh holds only bind poses. All bone objects are created first so the second
        /// pass can parent them by array index in any order. A bone whose parent is null or not in
        /// the array is attached to the root. Each bind pose is the copy's world-to-local matrix
        /// times the root's local-to-world matrix, taken after local position, rotation and scale
        /// have been copied.
        /// </summary>
        public static GameObject CreateSkeletonPrototype(Transform[] protoBones, string name)
        {
            GameObject prototype = new GameObject(name);
            SkinnedMeshRenderer newRenderer = prototype.AddComponent<SkinnedMeshRenderer>();
            Transform[] newBones = new Transform[protoBones.Length];
            for (int i = 0; i < protoBones.Length; ++i)
            {
                Transform bone = protoBones[i];
                GameObject newBoneGameObject = new GameObject(bone.name);
                Transform newBone = newBoneGameObject.transform;
                newBones[i] = newBone;
            }
            for (int i = 0; i < protoBones.Length; ++i)
            {
                Transform bone = protoBones[i];
                if (bone.parent == null)
                {
                    newBones[i].parent = prototype.transform;
                }
                else
                {//look for the parent
                    int j = 0;
                    for (; j < protoBones.Length; ++j)
                    {
                        if (protoBones[j] == bone.parent)
                        {
                            break;
                        }
                    }
                    if (j < protoBones.Length)
                    {
                        newBones[i].parent = newBones[j];
                    }
                    else
                    {
                        newBones[i].parent = prototype.transform;
                    }
                }

                Transform newBoneTransform = newBones[i];
                newBoneTransform.localPosition = bone.localPosition;
                newBoneTransform.localRotation = bone.localRotation;
                newBoneTransform.localScale = bone.localScale;
            }

            Matrix4x4[] bindPoses = new Matrix4x4[protoBones.Length];
            for (int i = 0; i < protoBones.Length; ++i)
            {
                bindPoses[i] = newBones[i].worldToLocalMatrix * prototype.transform.localToWorldMatrix;
            }

            Mesh prototypeMesh = new Mesh();
            prototypeMesh.bindposes = bindPoses;
            newRenderer.bones = newBones;
            newRenderer.sharedMesh = prototypeMesh;
            return prototype;
        }

        /// <summary>
        /// Collects bones from all renderers, keeping the first bone seen for each name in order of
        /// first appearance, so same-named bones from different renderers collapse into one entry.
        /// </summary>
        public static Transform[] CreateBoneArray(SkinnedMeshRenderer[] skinList)
        {
            List<Transform> boneList = new List<Transform>();
            List<string> boneNames = new List<string>();
            foreach (SkinnedMeshRenderer skin in skinList)
            {
                foreach (Transform bone in skin.bones)
                {
                    string boneName = bone.name;
                    if (!boneNames.Contains(boneName))
                    {
                        boneNames.Add(boneName);
                        boneList.Add(bone);
                    }
                }
            }

            return boneList.ToArray();
        }

        /// <summary>
        /// Groups one object's renderers into part types by name. The name is cut at the first '('
        /// and then at the first digit, and then lowercased, so "Head02 (1)" becomes "head". Every
        /// part shares one default PartSpec and prefab index 0.
        /// </summary>
        private static List<List<CombineInstanceEx>> GetVariationParts(GameObject obj)
        {
            char[] intChars = new char[]{
                '0', '1', '2', '3', '4', 
                '5', '6', '7', '8', '9'};

            //  Valid parts will not have index
            SoldierModel.PartSpec pSpec = new SoldierModel.PartSpec();

            SkinnedMeshRenderer[] skins = obj.GetComponentsInChildren<SkinnedMeshRenderer>();
            List<List<CombineInstanceEx>> parts = new List<List<CombineInstanceEx>>();
            List<string> typeNames = new List<string>();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                CombineInstanceEx part = new CombineInstanceEx();
                part.mesh = skin.sharedMesh;
                part.transform = obj.transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                part.partSpec = pSpec;

                //  Seperate the different types for part (indicated by their different prefix eg Head_)
                //
                string name = skin.name;
                string typeName = name;

                int brackAt = name.IndexOf('(');
                if (brackAt != -1)
                {
                    typeName = name.Substring(0, brackAt);
                }
                string actualName = typeName;

                //  Take off numbers
                int numAt = typeName.IndexOfAny(intChars);
                if (numAt != -1)
                {
                    actualName = typeName.Substring(0, numAt);
                }
                typeName = actualName.ToLower();
                //  Put those things away
                int pos = typeNames.IndexOf(typeName);
                if (pos != -1)
                {
                    parts[pos].Add(part);
                }
                else
                {
                    List<CombineInstanceEx> pList = new List<CombineInstanceEx>();
                    pList.Add(part);

                    parts.Add(pList);
                    typeNames.Add(typeName);
                }
            }

            return parts;
        }


        /// <summary>
        /// Groups soldier parts by type
        /// </summary>
        private static List<List<CombineInstanceEx>> GetVariationParts(GameObject[] obj, SoldierModel sModel)
        {
            //  First intermediate storage 
            List<CombineInstanceEx>[] intermediates = new List<CombineInstanceEx>[(int)SoldierModel.PartType.Num];

            // Renderers are bucketed by their PartSpec type, and then non-empty buckets are copied
            // out in PartType order. When some types have no parts, a list's position in the
            // result is therefore not its PartType value. Within a bucket, parts keep prefab order
            // and then renderer order.
            for (int i = 0; i < obj.Length; i++)
            {
                SkinnedMeshRenderer[] skins = obj[i].GetComponentsInChildren<SkinnedMeshRenderer>();
                if (obj == null)
                {
                    MyDebug.Error("Soldiers", "Object null in GetVariationParts");
                }
                if (obj[i] == null)
                {//well which one ?!
                    MyDebug.Error("Soldiers", "No parts for idx " + i + " " + sModel.ID);
                }
                foreach (SkinnedMeshRenderer skin in skins)
                {
                    //  Convert Skinned Mmeshes into MeshInstances and assign the other
                    //  data we need
                    //
                    SoldierModel.PartSpec pSpec = sModel.GetMatchedPartSpec(skin.name);
                    if (pSpec == null) continue;

                    CombineInstanceEx part = new CombineInstanceEx();

                    part.mesh = skin.sharedMesh;
                    part.transform = obj[i].transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                    part.partSpec = pSpec;
                    part.prefabIdx = i;

                    //  Now seperate according to the pspec
                    //
                    List<CombineInstanceEx> list = intermediates[(int)pSpec.Type];
                    if (list == null)
                    {
                        list = new List<CombineInstanceEx>();
                        intermediates[(int)pSpec.Type] = list;
                    }
                    list.Add(part);
                }
            }

            //  Move Intemdediate stuff into a list so we miss out slots lacking a part
            //
            List<List<CombineInstanceEx>> parts = new List<List<CombineInstanceEx>>();
            for (int i = 0; i < (int)SoldierModel.PartType.Num; i++)
            {
                if (intermediates[i] != null)
                {
                    parts.Add(intermediates[i]);
                }
            }

            return parts;
        }


        /// <summary>
        /// Merges one part per type into a single mesh with one submesh. A first pass gathers each
        /// part's arrays and totals so the combined arrays can be allocated once, and tangents are
        /// written only when every present part has them. The second pass moves vertices into
        /// prefab-root space, renumbers bone indices through each part's bone map, and offsets
        /// triangle indices by the vertices already copied. For example, if the first part has 100
        /// vertices, the second part's index 0 becomes 100.
        /// </summary>
        private static Mesh CombineSoldierMeshes(CombineInstanceEx[] parts, int[][] boneMaps)
        {
            int numVariations = parts.Length;
            //  Necessary to count parts and create combined arrays in advance
            int totalVertices = 0;
            int totalTriangleIndices = 0;
            Vector3[][] vertices = new Vector3[numVariations][];
            Vector3[][] normals = new Vector3[numVariations][];
            Vector4[][] tangents = new Vector4[numVariations][];
            Vector2[][] uvs = new Vector2[numVariations][];
            BoneWeight[][] boneWeights = new BoneWeight[numVariations][];
            //  Can't rely on there being tanagents
            bool hasTangents = true;
            int[][] indices = new int[numVariations][];
            for (int i = 0; i < numVariations; i++)
            {
                if (parts[i].mesh == null) continue;

                vertices[i] = parts[i].mesh.vertices;
                normals[i] = parts[i].mesh.normals;
                tangents[i] = parts[i].mesh.tangents;
                if (tangents[i] == null || tangents[i].Length == 0)
                {
                    hasTangents = false;
                }
                uvs[i] = parts[i].mesh.uv;
                boneWeights[i] = parts[i].mesh.boneWeights;
                indices[i] = parts[i].mesh.triangles;

                totalTriangleIndices += indices[i].Length;
                totalVertices += vertices[i].Length;
            }

            //  Combined arrays.
            Vector3[] combinedVertices = new Vector3[totalVertices];
            Vector3[] combinedNormals = new Vector3[totalVertices];
            Vector4[] combinedTangents = null;
            if (hasTangents)
            {
                combinedTangents = new Vector4[totalVertices];
            }
            Vector2[] combinedUV = new Vector2[totalVertices];
            Vector2[] shaderInfo = new Vector2[totalVertices];

            BoneWeight[] combinedBoneWeights = new BoneWeight[totalVertices];
            int[] combinedIndices = new int[totalTriangleIndices];

            int vertCombinedUpTo = 0;
            int trisCombinedUpTo = 0;
            for (int i = 0; i < numVariations; i++)
            {
                if (parts[i].mesh == null) continue;

                int vertexIdx = vertCombinedUpTo;

                // Every vertex of this part gets the same uv2 value, taken from its PartSpec for
                // the prefab it came from.
                Vector2 partInfo = parts[i].partSpec.GetShaderPartInfo(parts[i].prefabIdx);

                //  Assign these separately for efficiency reasons.
                //  I guess the vert extraction thing can be done off this but
                //  there will be cache issues (L1?)
                Vector3[] myVertices = vertices[i];
                Vector3[] myNormals = normals[i];
                Vector4[] myTangents = tangents[i];
                Vector2[] myUVs = uvs[i];
                BoneWeight[] myBoneWeights = boneWeights[i];

                Matrix4x4 localToBone = parts[i].transform;
                int[] boneMap = boneMaps[i];

                for (int j = 0; j < vertices[i].Length; j++)
                {
                    //  North to North etc.
                    //
                    Vector3 tempVert = myVertices[j];
                    tempVert = localToBone.MultiplyPoint3x4(tempVert);
                    combinedVertices[vertCombinedUpTo] = tempVert;

                    Vector3 tempNormal = myNormals[j];
                    // MultiplyVector drops the translation and the result is not renormalised, so
                    // any scale in the part transform also scales normals and tangents.
                    tempNormal = localToBone.MultiplyVector(tempNormal);
                    combinedNormals[vertCombinedUpTo] = tempNormal;
                    if (combinedTangents != null)
                    {
                        Vector4 tUp = myTangents[j];
                        Vector3 scewed = localToBone.MultiplyVector(tUp);

                        combinedTangents[vertCombinedUpTo] = scewed;
                        // The tangent's w sign is copied unchanged because the matrix multiply
                        // works on xyz only.
                        combinedTangents[vertCombinedUpTo].w = tUp.w;
                    }
                    combinedUV[vertCombinedUpTo] = myUVs[j];

                    BoneWeight bw = myBoneWeights[j];

                    // Bone indices are rewritten from the part's own bone order into the
                    // targetBoneNames order, so all parts share one bone numbering.
                    bw.boneIndex0 = boneMap[bw.boneIndex0];
                    bw.boneIndex1 = boneMap[bw.boneIndex1];
                    bw.boneIndex2 = boneMap[bw.boneIndex2];
                    bw.boneIndex3 = boneMap[bw.boneIndex3];

                    combinedBoneWeights[vertCombinedUpTo] = bw;

                    shaderInfo[vertCombinedUpTo] = partInfo;

                    vertCombinedUpTo++;
                }

                int[] tris = indices[i];
                for (int j = 0; j < tris.Length; j++)
                {
                    combinedIndices[trisCombinedUpTo++] = tris[j] + vertexIdx;
                }
            }

            Mesh generatedMesh = new Mesh();
            generatedMesh.vertices = combinedVertices;
            generatedMesh.normals = combinedNormals;
            if (combinedTangents != null)
            {
                generatedMesh.tangents = combinedTangents;
            }
            generatedMesh.uv = combinedUV;
            generatedMesh.uv2 = shaderInfo;
            generatedMesh.boneWeights = combinedBoneWeights;
            generatedMesh.triangles = combinedIndices;
            generatedMesh.RecalculateBounds();

            return generatedMesh;                
        }

        /// <summary>
        /// Maps each bone by name to its position in targetBoneNames; for example, bones Hips and
        /// Spine against targets Root, Spine and Hips give 2 and 1. An unmatched bone is logged and
        /// mapped to 0, so its weights go to the first target bone.
        /// </summary>
        private static int[] CreateBoneMap(Transform[] bones, string[] targetBoneNames)
        {
            int[] boneMap = new int[bones.Length];
            for (int i = 0; i < bones.Length; ++i)
            {
                string boneName = bones[i].name;
                int j = Array.IndexOf(targetBoneNames, boneName);

                if (j == -1)
                {
                    MyDebug.Error("No bone to map to for " + boneName);
                    boneMap[i] = 0;
                }
                else
                {
                    boneMap[i] = j;
                }
            }
            return boneMap;
        }

        private static void Print(string s)
        {
            UnityEngine.MonoBehaviour.print(s);
        }

        /// <summary>
        /// Just combine instance but with an extra data item
        /// </summary>
        private class CombineInstanceEx
        {
            /// <summary>
            /// This is a reference type, so the part lists hold shared entries. prefabIdx indexes
            /// partPrefabs and the per-prefab skinned and worldToLocal arrays built from it.
            /// </summary>
            public Mesh mesh;
            public Matrix4x4 transform;
            public SoldierModel.PartSpec partSpec;
            public int prefabIdx;
        }
    }
}
