using System;

using UnityEngine;

using Neutronium;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.Misc;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.Avatars
{
	/// <summary>
	/// Handles a unit's avatar/s- sprite/flat/model.
	/// </summary>
	public class UnitAvatar
	{
		public StackAvatar StackAvatar
		{
			get; private set;
		}

		public static UnitAvatar Allocate(GameUnit gu, StackAvatar sa)
		{
			return new UnitAvatar
			{
				GameUnit = gu,
				StackAvatar = sa,
			};
		}

		public static void Release(UnitAvatar ua)
		{
			ua.ReleaseObjects();
		}

		public void CreateMainBanner()
		{
			mainBanner = Banners.AllocateUnitOrMiniBanner(GameUnit.ControllingPlayer, GameUnit.UnitType.MainBannerName);
			mainBanner.SetActive(!UIManager.BannersHidden);

			PositionMainBanner();

			// Re-apply any flash state set before the banner existed, since a new pooled banner
			// starts out not flashing.
			if(FlashingType != 0)
				SetFlashingFlags(FlashingType);
		}

		public void CreateMiniBanners(int numMiniBanners)
		{
			if(string.IsNullOrEmpty(GameUnit.UnitType.MiniBannerName))
				return;

			// For boats, the fade height is at sea level
			miniBannerFadeHeight = GameUnit.UnitType.IsNaval ? 0 : 24;

			// Calling this twice without ReleaseMiniBanners in between would leak the earlier
			// banners back to nobody.
			MyDebug.Assert(miniBanners == null, "Units", "Creating mini banners when they already exist");

			// With zero banners the array is empty and the shared-material lookup below indexes
			// element 0, so callers need at least one.
			miniBanners = new GameObject[numMiniBanners];
			for(int i = 0; i < numMiniBanners; ++i)
			{
				var b = Banners.AllocateUnitOrMiniBanner(GameUnit.ControllingPlayer, GameUnit.UnitType.MiniBannerName);
				b.transform.localScale = new Vector3(1, 1, 1);
				miniBanners[i] = b;
				miniBanners[i].SetActive(!UIManager.BannersHidden);
			}
			PositionMiniBanners();

			if(FlashingType != 0)
				SetFlashingFlags(FlashingType);

			// find shared materials
			if(null == miniBannerCommonMaterial)
			{
				// Materials are read only once per avatar; slot 0 is the pole and slot 1 the flag,
				// the same order SetMiniBannerMaterials writes.
				var b = miniBanners[0];
				var mbMats = b.GetComponent<MeshRenderer>().sharedMaterials;
				miniBannerCommonPoleMaterial = mbMats[0];
				miniBannerCommonMaterial = mbMats[1];
			}

			// Reinitialize since the banners are all created with alpha of one
			miniBannerFadeAmount = 1;
			// Fade direction 0 means idle, 1 fading in, -1 fading out.
			miniBannerFadeDir = 0;
		}

		public void UpdateView(Transform cameraTrans, float deltaRealTime)
		{
			// Measure distance to camera
			float dist = (cameraTrans.position - GameUnit.WorldPos).magnitude;

			// Main banner	
			if((null != mainBanner) && mainBanner.IsActive())
			{
				var t = mainBanner.transform;

				// Increase size of banner when camera is higher (but no more than a certain amount)
				float hgt = cameraTrans.transform.position.y - t.position.y;
				// Scale grows with camera height above the banner: 120 units gives 2, 300 gives 5,
				// and anything past 300 stays at 5.
				hgt /= 60;
				hgt = Utils.Clamp(hgt, 2, 5);
				t.localScale = new Vector3(hgt, hgt, hgt);

				// If too far away, turn main banner off
				if(dist > mainBannerViewDist * 1.05f)
				{
					mainBanner.Deactivate();
					// The selection marker sits on the main banner, so it goes away with it.
					Select(false);
				}
			}
			// Main banner NOT in effect
			else if(dist < mainBannerViewDist * 0.95f)
			{
				// If not created yet, create it
				if(null == mainBanner)
					CreateMainBanner();

				// Otherwise, just activate it
				else if(!UIManager.BannersHidden)
					mainBanner.Activate();

				// Show selection marker?
				if(StackDisplay.IsSelected(GameUnit))
					Select(true);
			}

			// Update Minibanner fades
			if(null != miniBanners)
				UpdateMiniBannerFade(deltaRealTime, cameraTrans.transform.position.y);
		}

		public void ReleaseMiniBanners()
		{
			// Be sure to return the banner to a nonfaded state
			// that the pooling system expects
			if(miniBannerFadeAmount != 1)
				SetMiniBannerMaterials(miniBannerCommonMaterial, miniBannerCommonPoleMaterial);

			if(null != miniBanners)
				for(int i = 0; i < miniBanners.Length; ++i)
					Banners.ReleaseUnitOrMiniBanner(miniBanners[i]);

			// Remove materials no longer needed:
			if(null != miniBannerFadableMaterial)
			{
				// The fadable materials are per-avatar copies made with new Material, so they are
				// destroyed here rather than pooled.
				UnityEngine.Object.Destroy(miniBannerFadableMaterial);
				miniBannerFadableMaterial = null;

				UnityEngine.Object.Destroy(miniBannerFadablePoleMaterial);
				miniBannerFadablePoleMaterial = null;
			}

			miniBanners = null;
		}

		public void UpdateBannerPositions()
		{
			if(null != mainBanner)
				PositionMainBanner();

			if(null != miniBanners)
				PositionMiniBanners();

			if(null != selectionMarker)
				PositionSelectionMarker();
		}

		public void ShowFlags(bool toggle)
		{
			if(null != mainBanner)
				mainBanner.SetActive(toggle);
			
			if(null != miniBanners)
			{
				for(int i = 0; i < miniBanners.Length; ++i)
					miniBanners[i].SetActive(toggle);
			}
		}

		public void Select(bool toggle)
		{
			if(toggle)
			{
				if(null == selectionMarker)
				{
					selectionMarker = Banners.AllocateSelectionMarker();
					PositionSelectionMarker();
				}
			}
			else
			{
				if(null != selectionMarker)
				{
					Banners.ReleaseSelectionMarker(selectionMarker);
					selectionMarker = null;
				}
			}
		}

		public void SetFlashingFlags(int flashType)
		{
			Player p = GameUnit.Stack.Player;
			if(null != mainBanner)
				Banners.SetUnitBannerToFlashing(mainBanner, p, flashType);

			if(null != miniBanners)
				for(int i = 0; i < miniBanners.Length; ++i)
					Banners.SetUnitBannerToFlashing(miniBanners[i], p, flashType);

			FlashingType = flashType;
		}

		/// <summary>
		/// Main banner, mini banners and selection marker all go back to their pools; the avatar's
		/// fields are left null.
		/// </summary>
		private void ReleaseObjects()
		{
			if(null != mainBanner)
				Banners.ReleaseUnitOrMiniBanner(mainBanner);
			mainBanner = null;

			ReleaseMiniBanners();

			Select(false);
		}

		/// <summary>
		/// Position the mainBanner, according to the soldier's position and orientation.
		/// </summary>
		private void PositionMainBanner()
		{
			// Position the banner at the center of the unit, or at the ship's attachment bone
			Vector3 pos;
			// A ship's first element supplies the bone; a sprite ship has no skeleton, so it falls
			// back to a fixed offset above the unit.
			if(GameUnit.UnitType.IsNaval && (GameUnit.Elements != null))
			{
				var solAvatar = GameUnit.Elements[0].Avatar as SoldierAvatar;
				if((solAvatar != null) && !solAvatar.IsSprite)
				{
					pos = solAvatar.GetBonePosition(GameUnit.UnitType.MainBannerAttachmentBoneIdx);
				}
				else
				{
					pos = GameUnit.WorldPos;
					pos.y += 3;
				}
			}
			else
			{
				pos = GameUnit.WorldPos;
				pos.y += 2f;
			}

			mainBanner.transform.position = pos;

			// Position it facing the owner, crossways (so it remains viewable when backs to the wall)
			// and facing upwards - this is done by putting the Banner colliders in stacks as child objects
			mainBanner.transform.rotation = Banners.OrientBanner(GameUnit.Facing - 90);
		}

		private void PositionSelectionMarker()
		{
			// The marker is placed above the main banner, so without one there is nothing to place
			// it against.
			if((null != selectionMarker) && (null != mainBanner))
			{
				var p = mainBanner.transform.position;
				p.y += 2f;

				var b = selectionMarker.GetComponent<Billboard>();
				b.basePosition = p;
			}
		}

		private void PositionMiniBanners()
		{
			// if we're a boat, try to attach to a boat mast bone
			if(GameUnit.UnitType.IsNaval && (GameUnit.Elements != null))
			{
				var solAvatar = GameUnit.Elements[0].Avatar as SoldierAvatar;
				if((solAvatar != null) && !solAvatar.IsSprite)
				{
					PositionNavalMiniBanners();
					return;
				}
			}

			// Position them facing the owner, crossways (so they remain viewable when backs to the wall)
			// and facing upwards - this is done by putting the Banner colliders in stacks as child objects.
			var bRot = Banners.OrientBanner(GameUnit.Facing - 90);

			// Make a left/right axis
			var turnRot = Quaternion.Euler(0, GameUnit.Facing, 0);
			// Banners sit 2 units apart along the unit's sideways axis.
			var axis = turnRot * new Vector3(2f, 0f, 0f);

			for(int i = 0; i < miniBanners.Length; ++i)
			{
				// Get banner off axial position
				var p = (1 + i / 2) * axis;

				// Negate even banners
				if(Utils.IsEven(i))
					p = -p;

				// Translate to world center
				var banPos = GameUnit.WorldPos + p;

				// Adjust height to terrain			
				var height = HeightMapManager.GetHeightAtPoint(banPos.x, banPos.z);
				// Each banner sits on the terrain at its own spot rather than at the unit's
				// height.
				banPos.y = height;

				// Position banner
				miniBanners[i].transform.position = banPos;

				// Orientation
				miniBanners[i].transform.rotation = bRot;
			}
		}

		/// <summary>
		/// Only called when the first element is a model; SmallBannerAttachmentBoneIndices needs at
		/// least as many entries as there are mini banners.
		/// </summary>
		private void PositionNavalMiniBanners()
		{
			var uType = GameUnit.UnitType;
			var solAvatar = GameUnit.Elements[0].Avatar as SoldierAvatar;

			// Position them facing the owner, crossways (so they remain viewable when backs to the wall)
			// and facing upwards - this is done by putting the Banner colliders in stacks as child objects.
			var bRot = Banners.OrientBanner(GameUnit.Facing - 90);

			for(int i = 0; i < miniBanners.Length; ++i)
			{
				// Get banner attach point.
				var boneIDx = uType.SmallBannerAttachmentBoneIndices[i];
				var banPos = solAvatar.GetBonePosition(boneIDx);

				// Position banner.
				miniBanners[i].transform.position = banPos;

				// Orientation.
				miniBanners[i].transform.rotation = bRot;
			}
		}

		/// <summary>
		/// The fade runs on real time, at miniBannerFadeRate per second, so a full fade takes one
		/// second.
		/// </summary>
		private void UpdateMiniBannerFade(float time, float cameraHeight)
		{
			// No banner faded is occuring, see if we need to fade out/in
			if(0 == miniBannerFadeDir)
			{
				// Camera above fade height, show minibanners (10% of hysteresis so they don't fade in until they exceed miniBannerFadeHt * 1.1)
				if((cameraHeight > miniBannerFadeHeight * 1.1f) && (0 == miniBannerFadeAmount))
				{
					miniBannerFadeDir = 1;
					// Banners are turned on before fading in so they can be seen while the alpha
					// rises.
					ToggleMiniBanners(true);
				}
				// Camera below fade height, hide minibanners
				else if((cameraHeight < miniBannerFadeHeight) && (1 == miniBannerFadeAmount))
				{
					miniBannerFadeDir = -1;
				}

				// Did we start an update
				if(0 != miniBannerFadeDir)
				{
					// This unit may not have been visible before, so create the materials now
					if(null == miniBannerFadableMaterial)
						CreateFadableMiniBannerMaterials();

					// Swap to faded materials
					SetMiniBannerMaterials(miniBannerFadableMaterial, miniBannerFadablePoleMaterial);
				}
			}
			else
			{
				// Increment/decrement fade
				miniBannerFadeAmount += miniBannerFadeRate * time * miniBannerFadeDir;

				// Stop fade at endpoints
				if(miniBannerFadeAmount <= 0)
				{
					miniBannerFadeDir = 0;
					miniBannerFadeAmount = 0;
					// After fading out the banners stay on the fadable materials at alpha 0, but
					// they are disabled so nothing is drawn.
					ToggleMiniBanners(false);

					// No need to switch shader, we keep it in the state it's at
				}
				else if(miniBannerFadeAmount >= 1)
				{
					miniBannerFadeAmount = 1;
					miniBannerFadeDir = 0;
					// At full alpha the shared common materials go back on, so a fully shown
					// banner does not keep using its private copy.
					SetMiniBannerMaterials(miniBannerCommonMaterial, miniBannerCommonPoleMaterial);
				}

				// Fade the alpha
				miniBannerFadableMaterial.SetFloat("_Alpha", miniBannerFadeAmount);
				miniBannerFadablePoleMaterial.SetFloat("_Alpha", miniBannerFadeAmount);
			}
		}

		private void ToggleMiniBanners(bool state)
		{
			if(null != miniBanners)
			{
				for(int i = 0; i < miniBanners.Length; ++i)
					miniBanners[i].SetActive(state);
			}
		}

		private void SetMiniBannerMaterials(Material bannerMat, Material poleMat)
		{
			if(null != miniBanners)
			{
				for(int i = 0; i < miniBanners.Length; ++i)
				{
					var mb = miniBanners[i];
					// Get mesh
				    var mr = mb.GetComponent<MeshRenderer>();
				    // sharedMaterials returns a copy of the array, so the edited array must be
				    // assigned back to take effect.
				    var dat = mr.sharedMaterials;

					// Set materials
					dat[0] = poleMat;
					dat[1] = bannerMat;
					
					// Push back to object
					mr.sharedMaterials = dat;
				}
			}
		}

		private void CreateFadableMiniBannerMaterials()
		{
			// Copies keep the properties of the shared materials but use shaders that read _Alpha,
			// so the fade does not touch other units' banners.
			miniBannerFadableMaterial = new Material(miniBannerCommonMaterial);
			miniBannerFadableMaterial.shader = Banners.FadableBannerShader;

			miniBannerFadablePoleMaterial = new Material(miniBannerCommonPoleMaterial);
			miniBannerFadablePoleMaterial.shader = Banners.FadeablePoleShader;
		}
		
		private UnitAvatar()
		{
		}

		public static void Reset()
		{
		}

		private const float miniBannerFadeRate = 1f;
		private const float mainBannerViewDist = 350f;

		/// <summary>
		/// Starts at 1 because pooled banners come out fully opaque.
		/// </summary>
		private float miniBannerFadeAmount = 1f;
		private float miniBannerFadeDir = 0f;
		/// <summary>
		/// 24 for land units; boats override it to 0 in CreateMiniBanners.
		/// </summary>
		private float miniBannerFadeHeight = 24;

		private Material miniBannerCommonMaterial;
		private Material miniBannerCommonPoleMaterial;
		private Material miniBannerFadableMaterial;
		private Material miniBannerFadablePoleMaterial;

		public GameUnit GameUnit { get; private set; }
		public GameObject mainBanner;
		private GameObject[] miniBanners;
		private GameObject selectionMarker;
		
		public int FlashingType;
    }
}
