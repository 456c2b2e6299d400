// Stands in for Unity's UnityEngine.Renderer: holds the materials and flags, draws nothing. `material`
// copies the shared material the first time it is read, so that changes reach this renderer only.
namespace UnityEngine
{
	public partial class Renderer : Component
	{
		UnityEngine.Material[] materials = new UnityEngine.Material[0];
		UnityEngine.Material instance;

		public bool enabled { get; set; } = true;
		public bool castShadows { get; set; } = true;
		public bool receiveShadows { get; set; } = true;

		/// <summary>Visible when enabled and active: nothing is culled, since nothing is drawn.</summary>
		public bool isVisible => enabled && gameObject.activeInHierarchy;

		public UnityEngine.Material sharedMaterial
		{
			get => materials.Length > 0 ? materials[0] : null;
			set { UnityEngine.Material[] m = sharedMaterials; if (m.Length == 0) m = new UnityEngine.Material[1]; m[0] = value; materials = m; }
		}

		public UnityEngine.Material[] sharedMaterials { get => (UnityEngine.Material[])materials.Clone(); set => materials = (UnityEngine.Material[])value.Clone(); }

		public UnityEngine.Material material
		{
			get
			{
				UnityEngine.Material m = sharedMaterial;
				if (m != null && !ReferenceEquals(m, instance)) sharedMaterial = instance = new UnityEngine.Material(m) { name = m.name + " (Instance)" };
				return sharedMaterial;
			}
			set => sharedMaterial = value;
		}

		/// <summary>The mesh whose bounds give the renderer's bounds.</summary>
		internal virtual UnityEngine.Mesh boundsMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }

		/// <summary>The world box around the mesh's bounds.</summary>
		public UnityEngine.Bounds bounds
		{
			get
			{
				UnityEngine.Mesh mesh = boundsMesh;
				UnityEngine.Bounds local = mesh != null ? mesh.bounds : new UnityEngine.Bounds(Vector3.zero, Vector3.zero);
				Matrix4x4 w = transform.localToWorldMatrix;
				Vector3 c = local.center, e = local.extents;
				UnityEngine.Bounds b = new UnityEngine.Bounds(w.MultiplyPoint3x4(c), Vector3.zero);
				for (int i = 0; i < 8; i++)
					b.Encapsulate(w.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
				return b;
			}
		}
	}
}
