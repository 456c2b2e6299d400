/*
 * Replaces a tree part's shared mesh with a copy prepared for billboarding when the component
 * starts. Start builds that copy through CreateBillboardMesh, which duplicates the vertex
 * positions and copies the UVs, normals and per-submesh triangles. It then passes the copy to the
 * vegetation helper along with the index of the renderer's last material.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.GraphicsHelpers;

/// <summary>
/// Listed on individual tree model components.
/// Replaces their mesh with a copy prepared for billboarding.
/// </summary>
internal class BillboardLeaves: MonoBehaviour
{

    /// <summary>
    /// Static, so it is shared by every instance; it holds the billboard meshes already created, so
    /// a filter that already holds one of them is left alone.
    /// </summary>
    private static List<Mesh> processed = new List<Mesh>();

    private void Start()
    {

        MeshFilter mf = gameObject.GetComponent<MeshFilter>();
        if (mf != null)
        {
            Mesh sm = mf.sharedMesh;
            if (!processed.Contains(sm))
            {
                MeshRenderer mr = gameObject.GetComponent<MeshRenderer>();
                // Index of the last material; with no materials this is -1.
                int mat = mr.sharedMaterials.Length - 1;
                Mesh bm = CreateBillboardMesh(sm, mat, gameObject.name);
                mf.sharedMesh = bm;
                processed.Add(bm);
            }
        }
    }

    public static Mesh CreateBillboardMesh(Mesh sm, int mat, string meshName)
    {
        Vector3[] oldVerts = sm.vertices;
        Vector3[] newVerts = new Vector3[oldVerts.Length];
        for (int i = 0; i < oldVerts.Length; i++)
            newVerts[i] = oldVerts[i];

        // This technique allows sharing of other vertex buffers
        Mesh nm = new Mesh();
        // The submesh count is set before SetTriangles so that every submesh index written below
        // already exists.
        nm.subMeshCount = sm.subMeshCount;
        nm.vertices = newVerts;
        nm.uv = sm.uv;
        nm.uv2 = sm.uv2;
        nm.normals = sm.normals;
        for (int i = 0; i < sm.subMeshCount; i++)
            nm.SetTriangles(sm.GetTriangles(i), i);

        VegetationHelper.PrepMeshForBillboarding(nm, mat, meshName);

        return nm;
    }
}
