/*
 * Places a map marker at the world-space center of a map square and rebuilds its mesh whenever its
 * distance from the camera moves it into a different level of detail. Awake adds a mesh filter and
 * renderer, makes a per-instance copy of the template material, and leaves the object inactive.
 * Subclasses supply geometry through the virtual getters, which ChangeLOD combines into a new
 * mesh. Update only re-evaluates detail once m_lod is non-negative, so a first ChangeLOD call has
 * to come from outside Update.
 */
using System;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Markers {
	public class PathMarker : MonoBehaviour {
		public static float cameraHeight { get; set; }

		protected virtual int objectCount { get { return 0; } }
		public virtual MarkerManager.MarkerStyle style { get { return m_style; } set { m_style = value; } }
		public virtual SPos mapPos {
			get { return m_mapPos; }
			set { 
				m_mapPos = value;
				// Moving the transform here keeps worldPos, and so the LOD distance, in step with
				// the square.
				this.gameObject.transform.position = SMap.SquareCenterToWorld(value);
			}
		}
		public Vector3 worldPos { get { return this.gameObject.transform.position; } }
		
		protected const int MAX_LOD = 5;
		protected Mesh m_mesh;
		protected MeshFilter m_meshFilter;
		/// <summary>
		/// A value of -1 means no mesh has been built yet, and Update skips LOD checks until
		/// ChangeLOD sets a real level.
		/// </summary>
		protected int m_lod = -1;
		protected SPos m_mapPos;
		[SerializeField]
		private Material m_materialTemplate;
		protected Material m_material;
		[SerializeField]
		private string m_objectNameTemplate = string.Empty;
		protected MarkerManager.MarkerStyle m_style;
		
		protected virtual void Awake() {
			this.gameObject.name = m_objectNameTemplate + " " + this.objectCount;
			m_meshFilter = this.gameObject.AddComponent<MeshFilter>();
			MeshRenderer meshRenderer = this.gameObject.AddComponent<MeshRenderer>();
			this.gameObject.SetActive(false);
			
			// Create our instance material from the template material
	        m_material = new Material(m_materialTemplate);
			m_style = MarkerManager.MarkerStyle.Num;
		}
		
		// Computes the LOD from the distance to the camera, where 0 is highest
	    protected int ComputeLOD() {
	        Camera camera = UIHelper.FindCamera();
	        float length = (worldPos - camera.gameObject.transform.position).magnitude;
	        TerrainGlobalSettings tgs = TerrainGlobalSettings.Instance;
	        // Returns the first index whose threshold is at least the distance; with thresholds
	        // {10, 50, 200}, a distance of 60 gives 2, and 500 is clamped to the last index, 2.
	        for(int ctr=0; ctr<tgs._MapPatchLODDistances.Length; ++ctr) {
	            if(length <= tgs._MapPatchLODDistances[ctr]) {
	                return ctr;
	            }
	        }
	        return (tgs._MapPatchLODDistances.Length-1);
	    }
		
		protected virtual Vector3[] GetVertices(int lod) { return null; }
		protected virtual Vector3[] GetNormals(int lod) { return null; }
		protected virtual Vector2[] GetUVs(int lod) { return null; }
		protected virtual int[] GetIndices(int lod) { return null; }
		protected virtual void ChangeLOD(int lod) {
			m_mesh = new Mesh();
			m_mesh.vertices = GetVertices(lod);
			m_mesh.normals = GetNormals(lod);
			m_mesh.uv = GetUVs(lod);
			m_mesh.triangles = GetIndices(lod);
			
			// The previous mesh is held so it can be destroyed after the swap rather than left
			// behind on each LOD change.
			Mesh oldMesh = m_meshFilter.sharedMesh;
			
			// Assign our prepared Mesh to our MeshFilter, overwriting the old Mesh
		    m_meshFilter.sharedMesh = m_mesh;
			
			// Assign our material to the MeshRenderer attached to this gameobject
		    MeshRenderer meshRenderer = this.gameObject.GetComponent<MeshRenderer>();
		    meshRenderer.sharedMaterial = m_material;
			
			if(oldMesh != null) {
				UnityEngine.Object.Destroy(oldMesh);
			}
			m_mesh.RecalculateBounds();
			m_mesh.MarkDynamic();
			
			m_lod = lod;
		}
		
		public virtual void Update() {
			if(Camera.main == null) {
				return;
			}
			if(!this.gameObject.activeSelf) {
				return;
			}
			if(m_lod >= 0) {
				int desiredLOD = ComputeLOD();
				if(desiredLOD != m_lod) {
					ChangeLOD(desiredLOD);
				}
			}
		}
	}
}
