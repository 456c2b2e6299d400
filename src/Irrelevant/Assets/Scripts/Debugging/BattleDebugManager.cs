/*
 * Shows debug shapes in the scene for battle logic, built from three marker prefabs that the
 * static constructor loads from Resources. Each Add call wraps the objects it instantiates in a
 * Marker and appends it to the shared activeMarkers list, and the RemoveAllMarkers overloads
 * destroy those objects and drop the entries. Only AddMarker and the two RemoveAllMarkers
 * overloads are Conditional, so calls to them are dropped unless DEBUG_MARKERS is defined where
 * they are called. The collision and direction markers are always created. All markers share the
 * two static red and gray materials.
 */
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Debugging
{
	static class BattleDebugManager
	{
		static Object cubeMarker;
		static Object cylinderMarker;
		static Object directionMarker;

		/// <summary>
		/// Both materials are assigned through sharedMaterial, so every marker uses these two
		/// instances and a color change here recolors all markers at once.
		/// </summary>
		static Material redMaterial;
		static Material grayMaterial;

		/// <summary>
		/// Groups the objects created by one Add call so they can be removed together. Owner stays
		/// null for the collision and direction markers.
		/// </summary>
		class Marker
		{
			public BattlePlayerController Owner = null;
			public List<GameObject> Objects = new List<GameObject>();

			public void FreeObjects()
			{
				foreach (var mo in Objects)
				{
					// Deactivating first hides the object right away, because Destroy only takes
					// effect at the end of the frame.
					mo.SetActive(false);
					GameObject.Destroy(mo);
				}
			}
		}

		static List<Marker> activeMarkers = new List<Marker>();

		static BattleDebugManager()
		{
			GameObject cm = Resources.Load("Misc/Debug Markers/Cube Marker") as GameObject;
			cubeMarker = cm;
			GameObject cym = Resources.Load("Misc/Debug Markers/Cylinder Marker") as GameObject;
			cylinderMarker = cym;
			GameObject dm = Resources.Load("Misc/Debug Markers/Direction Marker") as GameObject;
			directionMarker = dm;

			// create materials
			redMaterial = cm.GetComponent<MeshRenderer>().material;
			redMaterial.color = Color.red;
			grayMaterial = new Material(redMaterial);
			grayMaterial.color = Color.gray;
		}

		[Conditional("DEBUG_MARKERS")]
		static public void RemoveAllMarkers()
		{
			foreach (var m in activeMarkers)
			{
				m.FreeObjects();
			}
			activeMarkers.Clear();
		}

		[Conditional("DEBUG_MARKERS")]
		static public void RemoveAllMarkers(BattlePlayerController pc)
		{
			foreach (var m in activeMarkers)
			{
				if (m.Owner == pc)
					m.FreeObjects();
			}
			// remove those we just freed
			activeMarkers.RemoveAll(x => x.Owner == pc);

		}

		// add the markers for the given play options.
		// We add up to 5 boxes; one for the unit in question, red if the option
		// may proceed, gray if not, and one for each side it may be attacked from.
		// A side is gray while it is still unassigned, red once it has been assigned.
		[Conditional("DEBUG_MARKERS")]
		static public void AddMarker(BattlePlayerController pc, Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions.PlayOptionAttackUnit po)
		{
			Marker m = new Marker();
			m.Owner = pc;
			activeMarkers.Add(m);

			// raise height a little so we can see it against the terrain
			Vector3 p = po.TargetUnit.Unit.WorldPos;
			p.y += 5;

			// The main cube is stretched only upward, to 1 x 5 x 1, so it stands out above the
			// unit.
			Vector3 tscale = new Vector3(1f, 5f, 1f);
			// create main marker >
			GameObject msgo = GameObject.Instantiate(cubeMarker, p, Quaternion.identity) as GameObject;
			msgo.transform.localScale = tscale;
			m.Objects.Add(msgo);

			// turn the main marker to the unit's facing
			float facing = po.TargetUnit.Unit.Facing;
			Quaternion rot = Quaternion.AngleAxis(facing, Vector3.up);
			msgo.transform.rotation = rot;
			Material mainMat = po.MayProceed() ? redMaterial : grayMaterial;
			msgo.GetComponent<MeshRenderer>().sharedMaterial = mainMat;

			// Each side bar is a 0.5 x 0.5 x 4 cube, long along its own Z axis. Assigning the
			// parent keeps the bar's world scale, so the main cube's 5x Y stretch does not stretch
			// it.
			Vector3 vscale = new Vector3(0.5f, 0.5f, 4f);
			if ((po.AvailableSides & DirBits.Front) == DirBits.Front)
			{
				GameObject subgo = GameObject.Instantiate(cubeMarker, p, rot) as GameObject;
				subgo.transform.localScale = vscale;
				subgo.transform.parent = msgo.transform;
				// Local offsets are in the rotated main cube's space, so the front bar sits 2
				// units ahead of the unit's facing. Z is unscaled on the parent, so the 2 holds in
				// world units.
				subgo.transform.localPosition = new Vector3(0, 0, 2f);
				Material mat = (po.UnassignedSides & DirBits.Front) == DirBits.Front ? grayMaterial : redMaterial;
				subgo.GetComponent<MeshRenderer>().sharedMaterial = mat;
				m.Objects.Add(subgo);
			}
			if ((po.AvailableSides & DirBits.Right) == DirBits.Right)
			{
				GameObject subgo = GameObject.Instantiate(cubeMarker, p, rot) as GameObject;
				subgo.transform.localScale = vscale;
				subgo.transform.parent = msgo.transform;
				subgo.transform.localPosition = new Vector3(2f, 0, 0);
				// Turning the bar 90 degrees lays its long axis across the unit's right side. The
				// left bar uses -90 degrees. The front and rear bars need no turn because they
				// already run along Z.
				subgo.transform.localRotation = Quaternion.AngleAxis(90f, Vector3.up);
				Material mat = (po.UnassignedSides & DirBits.Right) == DirBits.Right ? grayMaterial : redMaterial;
				subgo.GetComponent<MeshRenderer>().sharedMaterial = mat;
				m.Objects.Add(subgo);
			}
			if ((po.AvailableSides & DirBits.Left) == DirBits.Left)
			{
				GameObject subgo = GameObject.Instantiate(cubeMarker, p, rot) as GameObject;
				subgo.transform.localScale = vscale;
				subgo.transform.parent = msgo.transform;
				subgo.transform.localPosition = new Vector3(-2f, 0, 0);
				subgo.transform.localRotation = Quaternion.AngleAxis(-90f, Vector3.up);
				Material mat = (po.UnassignedSides & DirBits.Left) == DirBits.Left ? grayMaterial : redMaterial;
				subgo.GetComponent<MeshRenderer>().sharedMaterial = mat;
				m.Objects.Add(subgo);
			}
			if ((po.AvailableSides & DirBits.Rear) == DirBits.Rear)
			{
				GameObject subgo = GameObject.Instantiate(cubeMarker, p, rot) as GameObject;
				subgo.transform.localScale = vscale;
				subgo.transform.parent = msgo.transform;
				subgo.transform.localPosition = new Vector3(0, 0, -2f);
				Material mat = (po.UnassignedSides & DirBits.Rear) == DirBits.Rear ? grayMaterial : redMaterial;
				subgo.GetComponent<MeshRenderer>().sharedMaterial = mat;
				m.Objects.Add(subgo);
			}
		}

		static public void AddBuildingCollisionMarker(Vector2 pos, float radius)
		{
			Marker m = new Marker();
			activeMarkers.Add(m);

			// The height is sampled from the height map at the 2D point, where x maps to world X
			// and y maps to world Z.
			Vector3 p = new Vector3(pos.x, 0, pos.y);
			p.y = HeightMapManager.GetLimitedHeightAtPoint(pos.x, pos.y);
			// X and Z are set to twice the radius, so radius 3 gives 6 x 0.1 x 6. The breach
			// marker is the same but 0.2 tall, so it shows above an overlapping building marker.
			Vector3 scale = new Vector3(radius * 2, 0.1f, radius * 2);

			// create main marker >
			GameObject msgo = GameObject.Instantiate(cylinderMarker, p, Quaternion.identity) as GameObject;
			msgo.transform.localScale = scale;
			m.Objects.Add(msgo);

			Material mat = grayMaterial;
			MeshRenderer mr = msgo.GetComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
		}

		static public void AddBreachCollisionMarker(Vector2 pos, float radius)
		{
			Marker m = new Marker();
			activeMarkers.Add(m);

			Vector3 p = new Vector3(pos.x, 0, pos.y);
			p.y = HeightMapManager.GetLimitedHeightAtPoint(pos.x, pos.y);
			Vector3 scale = new Vector3(radius * 2, 0.2f, radius * 2);

			// create main marker >
			GameObject msgo = GameObject.Instantiate(cylinderMarker, p, Quaternion.identity) as GameObject;
			msgo.transform.localScale = scale;
			m.Objects.Add(msgo);

			Material mat = redMaterial;
			MeshRenderer mr = msgo.GetComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
		}

		static public void AddDirectionMarker(Vector2 pos, float height, float facing)
		{
			Marker m = new Marker();
			m.Owner = null;
			activeMarkers.Add(m);

			Vector3 p = new Vector3(pos.x, 0f, pos.y);
			// The caller supplies the height here, where the collision markers sample the terrain
			// instead.
			p.y = height;

			GameObject msgo = GameObject.Instantiate(directionMarker, p, Quaternion.identity) as GameObject;
			msgo.transform.localScale = new Vector3(0.1f, 1f, 0.25f);
			m.Objects.Add(msgo);

			// The yaw is the facing plus 180 degrees, so facing 30 gives 210.
			Vector3 euler = new Vector3(0, 180f + facing, 0);
			msgo.transform.localEulerAngles = euler;

			Material mat = grayMaterial;
			MeshRenderer mr = msgo.GetComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
		}
	}
}
