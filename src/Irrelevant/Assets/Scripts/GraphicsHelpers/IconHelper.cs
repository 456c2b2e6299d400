/*
 * Builds a GameObject holding a new unit quad Mesh drawn with the given material, with shadow
 * casting and receiving both off, for use as an icon prefab. The horizontal quad lies flat in the
 * XZ plane, centred on the origin. The vertical quad stands in the XY plane, centred on x, with y
 * running from 0 to 1. Each call creates its own Mesh.
 */
using UnityEngine;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
	static class IconHelper
	{
		static public GameObject CreateHorizontalIconPrefab(string name, Material mat)
		{
			GameObject obj = new GameObject(name);

			MeshFilter mf = obj.AddComponent<MeshFilter>();
			MeshRenderer mr = obj.AddComponent<MeshRenderer>();

			// Set up vertices;
			Mesh mesh = new Mesh();
			// Corners run top-left, top-right, bottom-right, bottom-left as seen from above, with
			// +z as up.
			mesh.vertices = new[]
			{
				new Vector3(-.5f, 0, .5f),
				new Vector3(.5f, 0, .5f),
				new Vector3(.5f, 0, -.5f),
				new Vector3(-.5f, 0, -.5f),
			};
			// UVs follow the same corner order, so texture v = 1 lies on the +z edge.
			mesh.uv = new[]
			{
				new Vector2(0f, 1f),
				new Vector2(1, 1f),
				new Vector2(1, 0),
				new Vector2(0, 0),
			};

			// Both triangles wind clockwise seen from +y, so in Unity the quad is visible from
			// above.
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			mf.sharedMesh = mesh;
			mr.sharedMaterial = mat;
			mr.castShadows = false;
			mr.receiveShadows = false;

			return obj;
		}

		static public GameObject CreateVerticalIconPrefab(string name, Material mat)
		{
			GameObject obj = new GameObject(name);

			MeshFilter mf = obj.AddComponent<MeshFilter>();
			MeshRenderer mr = obj.AddComponent<MeshRenderer>();

			// Set up vertices;
			Mesh mesh = new Mesh();
			// The bottom edge sits at y = 0, so the icon stands on its pivot point and rises 1
			// unit.
			mesh.vertices = new[]
			{
				new Vector3(-.5f, 1, 0),
				new Vector3(.5f, 1, 0),
				new Vector3(.5f, 0, 0),
				new Vector3(-.5f, 0, 0),
			};
			mesh.uv = new[]
			{
				new Vector2(0f, 1f),
				new Vector2(1, 1f),
				new Vector2(1, 0),
				new Vector2(0, 0),
			};
			// Clockwise seen from -z, so the quad faces an observer on the -z side.
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			mf.sharedMesh = mesh;
			mr.sharedMaterial = mat;
			mr.castShadows = false;
			mr.receiveShadows = false;

			return obj;
		}
	}
}
