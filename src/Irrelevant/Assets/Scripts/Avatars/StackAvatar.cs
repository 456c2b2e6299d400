/*
 * Manages the pooled map visuals for unit stacks: one banner and one distance icon per stack. Each
 * frame it also decides whether the stack's per-unit avatars and soldier sprites should exist,
 * based on camera distance and frustum tests. Allocate reuses an avatar from the naval or army
 * free list, or builds a new one; Release returns it and tears down sprites before unit avatars.
 * UpdateAllViews computes the camera frustum once and passes it to UpdateView on every active
 * avatar. UpdateView creates or releases unit avatars, then sprites, which need those avatars,
 * then places and fades the banner and icon. Stack and unit change events call back in to resync.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Avatars {
	public class StackAvatar {
		/// <summary>
		/// Sprites are created under 700 and released beyond 770 while in the frustum, or beyond
		/// 350 outside it.
		/// </summary>
		const float CreateSpritesDistance = 700f;
		/// <summary>
		/// The 0.95 and 1.05 factors make a hysteresis band: unit avatars and near banners switch
		/// on under 665 and switch back beyond 735.
		/// </summary>
		const float CreateUnitsDistance = 700f;

		const float farTextureTransDist = 700;
		const float iconTransDist = 700;
		/// <summary>
		/// Fade progress per second of real time, so a full fade between 0 and 1 takes about 1.33
		/// seconds.
		/// </summary>
		const float fadeRate = .75f;

		/// <summary>
		/// Holds every allocated avatar that UpdateAllViews and the collider lookups walk.
		/// </summary>
		static List<StackAvatar> activeList = new List<StackAvatar>(100);
		/// <summary>
		/// Naval and army avatars are pooled apart because the banner is built with IsNaval and
		/// isNaval is fixed at construction, so an avatar is only reused for the same kind of
		/// stack.
		/// </summary>
		static List<StackAvatar> freeArmyList = new List<StackAvatar>(100);
		static List<StackAvatar> freeFleetList = new List<StackAvatar>(100);

		public UnitStack UnitStack { get; private set; }

		SoldierSpriteManager.StackSpriteHolder spriteHolder;
		GameObject banner;
		GameObject icon;
		Material iconMaterial;
		float groundHeightAtBannerPos;
		Vector3 bannerBaseWorldPos;
		int bannerFadeDir;						// -1 fading out, 1 fading in, 0 stay the same
		/// <summary>
		/// Same -1/0/1 convention as bannerFadeDir, applied to iconAlpha.
		/// </summary>
		int iconFadeDir;
		/// <summary>
		/// Cached by CheckAnyVisibleUnits; per-unit avatars are only created when at least one unit
		/// is not hidden.
		/// </summary>
		bool anyVisibleUnits;
		/// <summary>
		/// farTextureAmount 1 means the banner shows its far texture and the pole is invisible; 0
		/// is the near look.
		/// </summary>
		float farTextureAmount = 1, iconAlpha = 1;
		/// <summary>
		/// Set each visible frame from camera height, clamped to 3..55; also sizes the banner's
		/// padded visibility box and is reported with the settlement tab position.
		/// </summary>
		public float bannerScale = 1;
		/// <summary>
		/// False for garrisoned stacks, which show no distance icon.
		/// </summary>
		bool useIcon;
		/// <summary>
		/// True only while ReleaseSprites is running.
		/// </summary>
		public bool ReleasingSprites { get; private set; }
		public bool UnitAvatarsCreated { get; private set; }
		bool isNaval;

		/// <summary>
		/// Only recomputed while the stack is in a garrison.
		/// </summary>
		public Vector3 settlementTabPosition;

		/// <summary>
		/// Shared by all avatars and loaded lazily by the first CreateIcon.
		/// </summary>
		static GameObject iconPrefab;
		static Texture2D[] iconTextures;

		/// <summary>
		/// Banner and icon must exist before InitForNewStack, which configures both.
		/// </summary>
		private StackAvatar(UnitStack us) {
			UnitStack = us;
			isNaval = us.IsNaval;
			CreateBanner();
			CreateIcon();
			InitForNewStack(us);
		}

		/// <summary>
		/// Takes the last entry of the matching pool, so reused avatars keep their banner and icon
		/// objects and are only reconfigured for the new stack.
		/// </summary>
		public static StackAvatar Allocate(UnitStack us) {
			StackAvatar av;
			List<StackAvatar> pool = us.IsNaval ? freeFleetList : freeArmyList;
			if (pool.Count > 0) {
				av = pool[pool.Count - 1];
				pool.Remove(av);
				activeList.Add(av);
				av.InitForNewStack(us);
			} else {
				av = new StackAvatar(us);
				activeList.Add(av);
			}
			return av;
		}

		/// <summary>
		/// Sprites are released before unit avatars because ReleaseSprites reaches mini banners
		/// through each unit's Avatar. The UnitStack reference stays set until the avatar is
		/// reused.
		/// </summary>
		public static void Release(StackAvatar av) {
			MyDebug.Assert(activeList.Contains(av), "Units", "Releasing StackAvatar that is not on active list");
			activeList.Remove(av);
			if (av.isNaval) {
				freeFleetList.Add(av);
			} else {
				freeArmyList.Add(av);
			}
			av.banner.SetActive(false);
			av.icon.SetActive(false);
			if (av.spriteHolder != null) {
				av.ReleaseSprites();
			}
			if (av.UnitAvatarsCreated) {
				foreach (GameUnit gu in av.UnitStack.Units) {
					if (gu.Avatar != null) {
						gu.ReleaseAvatar();
					}
				}
			}
			av.UnitAvatarsCreated = false;
		}

		public static void UpdateAllViews(float deltaRealTime) {
			Camera cam = Camera.main;
			// Planes are computed once per frame from the main camera and shared by every avatar's
			// tests.
			Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(cam);
			foreach (StackAvatar av in activeList) {
				av.UpdateView(deltaRealTime, frustum);
			}
		}

		public void GetTabPositioningInfo(out Vector3 pos, out float scale) {
			// Only kept current for garrisoned stacks.
			pos = settlementTabPosition;
			scale = bannerScale;
		}

		public void BannerPosUpdated() {
			PositionBanner();
		}

		/// <summary>
		/// Updates the stored base and ground height without moving the banner; the banner follows
		/// on its next UpdateBannerAndIcon.
		/// </summary>
		public void SetWorldPosition(Vector3 newPos) {
			groundHeightAtBannerPos = newPos.y;
			bannerBaseWorldPos = newPos;
			if (useIcon) {
				PositionIcon();
			}
		}

		/// <summary>
		/// Resyncs placement, icon, strength and banner decorations after the stack's contents
		/// change, and adds avatars for newly visible units if unit avatars are already in use.
		/// </summary>
		internal void OnStackChanged() {
			PositionBanner();
			if (useIcon) {
				PositionIcon();
			}
			SetIconTexture();
			CheckAnyVisibleUnits();
			SetBannerStrength();
			Banners.ConfigureStackForLeader(banner, Leader.StackLeader(UnitStack), UnitStack.InGarrison);
			Banners.ConfigureStackForBattle(banner, UnitStack.CurrentBattle != null);
			if (UnitAvatarsCreated) {
				foreach (GameUnit gu in UnitStack.Units) {
					if (!gu.Hidden && gu.Avatar == null) {
						gu.CreateAvatar(this);
					}
				}
				if (spriteHolder != null) {
					ReleaseSprites();					// Got to redo the allocation of soliders in the mini banners
				}
			}
		}

		internal void UnitVisibilityChanged(GameUnit gu) {
			// Only adds an avatar when the stack is already in unit-avatar mode; otherwise
			// UpdateView creates them later.
			if (UnitAvatarsCreated && gu.Avatar == null && !gu.Hidden) {
				gu.CreateAvatar(this);
			}
			SetIconTexture();
			CheckAnyVisibleUnits();
			SetBannerStrength();
			if (spriteHolder != null) {
				ReleaseSprites();					// Got to redo the allocation of soliders in the mini banners
			}
		}

		internal void SetBannerStrength() {
			// The value passed to the banner is GetProportionFull divided by the stack's maximum
			// unit count.
			float strength = StackHelper.GetProportionFull(UnitStack);
			float max = UnitStack.GetMaxUnitsAllowed();
			float str = strength / max;
			Banners.SetBannerStrength(banner, str);
		}

		internal void Show(bool toggle) {
			banner.SetActive(toggle);
		}

		/// <summary>
		/// Returns the stack of the first active banner whose collider matches, or null if none
		/// does.
		/// </summary>
		internal static UnitStack GetStackWithCollider(Collider c) {
			foreach (StackAvatar av in activeList) {
				if (av.banner.activeInHierarchy) {				// Sometimes deactivated objects are still on active list
					if (av.banner.collider == c) {
						return av.UnitStack;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Only stacks whose unit avatars exist are searched, matching the collider on each unit's
		/// main banner.
		/// </summary>
		internal static GameUnit GetUnitWithCollider(Collider c) {
			foreach (StackAvatar av in activeList) {
					if (av.banner.activeInHierarchy) {
						if (av.UnitAvatarsCreated) {
							foreach (GameUnit gu in av.UnitStack.Units) {
								if (gu.Avatar != null && gu.Avatar.mainBanner != null && gu.Avatar.mainBanner.collider == c) {
									return gu;
								}
							}
						}
					}
			}
			return null;
		}

		public Vector3 GetBannerWorldPos() {
			if (banner != null) {
				return banner.transform.position;
			}
			return Vector3.zero;
		}

		public void ShowSelected(bool toggle) {
			// Expects the banner to have a child with this name.
			GameObject glow = ObjectHelper.GetChildByName(banner, "OE_Banner_Glow", false);
			glow.SetActive(toggle);
		}

		void UpdateView(float deltaRealTime, Plane[] frustum) {
			if (!UIManager.MapDisplayEnabled) {
				return;
			}
			Camera cam = Camera.main;
			Transform cameraTransform = cam.transform;
			// Distance to the nearest edge of the stack bounds: a camera 800 from the center with
			// an extents magnitude of 50 gives 750.
			float distFromCam = (cameraTransform.position - UnitStack.UnitBounds.center).magnitude;
			distFromCam -= UnitStack.UnitBounds.extents.magnitude;			// get nearest edge of collider

			bool inFrust = GeometryUtility.TestPlanesAABB(frustum, UnitStack.UnitBounds);
			bool setupUnitAvatars = inFrust;
			// A stack outside the frustum still qualifies if it is under battle control, fleeing
			// or already has avatars, as long as any single unit's box is in view.
			if (!setupUnitAvatars) {
				if (this.UnitStack.UnderBattleController || UnitStack.Order == UnitStack.StackOrder.Flee || UnitAvatarsCreated) {
					setupUnitAvatars = TestAnyUnitsInFrustum(frustum);
				}
			}

			// Creation of individual unit avatars. Does not affect sprites, which handled separately.
			if (UnitAvatarsCreated == false && anyVisibleUnits) {
				if (UnitStack.CurrentBattle == null || UnitStack.CurrentBattle.IsQuickBattle == false) {		// No individual soldiers in quick battles
					// Under 665 and in view; the release threshold of 735 keeps avatars from
					// flickering at the boundary.
					if (distFromCam < CreateUnitsDistance * 0.95f && setupUnitAvatars) {
						UnitAvatarsCreated = true;
						foreach (GameUnit gu in UnitStack.Units) {
							if (!gu.Hidden && gu.Avatar == null) {
								gu.CreateAvatar(this);
							}
						}
					}
				}
			} else if (distFromCam > CreateUnitsDistance * 1.05f) {
					// Reached when avatars already exist or no unit is visible; sprites go first
					// because their release works through the unit avatars.
					if (spriteHolder != null) {
						ReleaseSprites();
					}
					foreach (GameUnit gu in UnitStack.Units) {
						if (gu.Avatar != null) {
							gu.ReleaseAvatar();
						}
					}
					UnitAvatarsCreated = false;
			}

			// Creation of soldier sprites (but not other elements of the unit-avatar). Must be done after unit avatars are created.
			if (spriteHolder == null && UnitAvatarsCreated) {
				// Only units that already have avatars get sprites, so this waits for the block
				// above.
				if (distFromCam < CreateSpritesDistance && setupUnitAvatars) {
					CreateSprites();
				}
			} else if (spriteHolder != null) {											// Must release even if outside frustum, else can get held sprites lingering behind on screen
				if (inFrust) {
					// In view, sprites are kept until 770 so they do not pop near the creation
					// distance.
					if (distFromCam > CreateSpritesDistance + 70) {
						ReleaseSprites();
					}
				} else {
					// Out of view, sprites are dropped much sooner, beyond 350.
					if (distFromCam > CreateSpritesDistance - 350) {
						ReleaseSprites();
					}
				}
			}

			// The banners are larger than the units, hence adding some padding to the bounds tested:
			float size = bannerScale * 15;
			// A cube with side bannerScale times 15; at scale 10 it is 150 units wide around the
			// stack center.
			Bounds extendedBounds = new Bounds(UnitStack.UnitBounds.center, new Vector3(size, size, size));
			bool bannerVisible = GeometryUtility.TestPlanesAABB(frustum, extendedBounds);
			if (bannerVisible) {
				UpdateBannerAndIcon(deltaRealTime);
			}

			// Unit avatars update every frame, even when the banner box is off screen.
			foreach (GameUnit gu in UnitStack.Units) {
				if (gu.Avatar != null) {
					gu.Avatar.UpdateView(cameraTransform, deltaRealTime);
				}
			}
		}

		/// <summary>
		/// Each visible unit gets a box as wide and deep as its formation width plus depth, and 4
		/// tall.
		/// </summary>
		bool TestAnyUnitsInFrustum(Plane[] frustum) {
			foreach (GameUnit gu in UnitStack.Units) {
				if (gu.Hidden == false) {
					float size = gu.FormationWidth + gu.FormationDepth;
					Bounds b = new Bounds(gu.WorldPos, new Vector3(size, 4f, size));
					if (GeometryUtility.TestPlanesAABB(frustum, b)) {
						return true;
					}
				}
			}
			return false;
		}

		void CreateSprites() {
			spriteHolder = SoldierSpriteManager.AllocateStackSpriteHolder(UnitStack);
			int elemIndex = 0;
			// Each unit with an avatar gets a block of element slots sized by its full-strength
			// count, even when depleted: two units of 16 elements start at 0 and 16.
			foreach (GameUnit gu in UnitStack.Units) {
				if (gu.Avatar != null) {
					gu.CreateSoldierAvatars(spriteHolder, elemIndex);
					elemIndex += gu.NumElementsFullStrength;
				}
			}
		}

		/// <summary>
		/// Releases every unit's mini banners and any soldier avatars, then returns the holder,
		/// leaving spriteHolder null.
		/// </summary>
		void ReleaseSprites() {
			MyDebug.Assert(spriteHolder != null, "Units", "Releasing sprites without sprite holder");
			ReleasingSprites = true;
			foreach (GameUnit gu in UnitStack.Units) {
				if (gu.Avatar != null) {
					gu.Avatar.ReleaseMiniBanners();
					if (gu.HasSoldierAvatars) {
						gu.ReleaseSoldierAvatars();
					}
				}
			}
			SoldierSpriteManager.Release(spriteHolder);
			spriteHolder = null;
			ReleasingSprites = false;
		}

		void CreateBanner() {
			banner = Banners.CreateStackBanner(UnitStack.Player, UnitStack.InGarrison, UnitStack.IsNaval);
			PositionBanner();
		}

		void PositionBanner() {
			// A garrisoned stack uses the settlement's garrison position; if the settlement has no
			// avatar, the banner and stored positions are left as they were.
			if (UnitStack.InGarrison) {
				SettlementAvatar sa = UnitStack.Settlement.Avatar;
				if (sa != null) {
					bannerBaseWorldPos = sa.GarrisonBannerPos;
					groundHeightAtBannerPos = bannerBaseWorldPos.y;
					banner.transform.position = sa.GarrisonBannerPos;
				}
			} else {
				Vector3 pos = UnitStack.WorldPos;
				// Field banners sit 3 above the limited terrain height at the stack position.
				groundHeightAtBannerPos = HeightMapManager.GetLimitedHeightAtPoint(pos.x, pos.z);
				bannerBaseWorldPos = new Vector3(pos.x, groundHeightAtBannerPos, pos.z);
				float height = groundHeightAtBannerPos + 3;
				pos.y = height;
				banner.transform.position = pos;
			}
		}

		void UpdateBannerAndIcon(float deltaRealTime) {
			Transform camAvatarTransform = Camera.main.transform;
			Transform t = banner.transform;
			float camHeightAboveGround = camAvatarTransform.position.y - groundHeightAtBannerPos;

			// Scales with camera height above the banner's ground: 700 gives 20, and the clamp
			// keeps it within 3..55.
			bannerScale = camHeightAboveGround / 35;
			bannerScale = Neutronium.Utils.Clamp(bannerScale, 3, 55);
			banner.transform.localScale = new Vector3(bannerScale, bannerScale, bannerScale);

			// Adding 180 to the camera yaw turns the banner back toward the camera.
			float tallyPolesYaw = camAvatarTransform.eulerAngles.y + 180;

			Vector3 bannerCamDiff = t.position - camAvatarTransform.position;
			// Projects the banner offset onto the camera's forward axis, and its height drop
			// limits pitch: a drop of 100 gives a 40 degree cap, and a camera below the banner
			// gives 0.
			Vector3 forwardAlongCamera = camAvatarTransform.forward * Vector3.Dot(bannerCamDiff, camAvatarTransform.forward);
			float camPitch = camAvatarTransform.eulerAngles.x;
			float maxPitch = Mathf.Max(-forwardAlongCamera.y * .5f - 10, 0);			// Using max instead of clamp so we don't start at -10 if camera is above banner
			Neutronium.Utils.ClampMax(ref camPitch, maxPitch);

			Quaternion bannerOrient = Banners.OrientBanner(camPitch, tallyPolesYaw);
			t.rotation = bannerOrient;

			Quaternion pitchRot = Quaternion.AngleAxis(camPitch, new Vector3(1, 0, 0));
			Quaternion yawRot = Quaternion.AngleAxis(camAvatarTransform.eulerAngles.y, new Vector3(0, 1, 0));
			Vector3 bannerGroundUpwards = yawRot*pitchRot * new Vector3(0, 1, 0);		// Converts a vector pointing from origin to up, into an angled up-vector for the banner.

			float iconScale = 1;
			// Icon scale is camera height over 14, clamped to 1.5..120; at a height of 700 it is
			// 50.
			if (ObjectHelper.IsActive(icon)) {
				Transform iconTransform = icon.transform;
				Quaternion iconOrientation = Quaternion.identity;
				iconTransform.rotation = yawRot * iconOrientation;
				iconScale = camHeightAboveGround / 14;
				iconScale = Neutronium.Utils.Clamp(iconScale, 1.5f, 120f);
				iconTransform.localScale = new Vector3(iconScale, iconScale, iconScale);
			}

			float bannerHeightAdjustment;
			// A garrisoned stack whose settlement has no avatar returns here, skipping placement,
			// tab position and fades this frame.
			if (UnitStack.InGarrison) {
				if (UnitStack.Settlement.Avatar == null) {
					return;
				}
				bannerHeightAdjustment = UnitStack.Settlement.Avatar.GetBannerHeightAdjustment();
			} else {
				bannerHeightAdjustment = 12 + bannerScale;
			}
			// For a field banner at scale 20 this gives 32 minus 58, or -26, along the tilted up
			// vector.
			float poleOffsetPos = bannerHeightAdjustment - 2.9f * bannerScale;

			Vector3 bannerAvatarPos = bannerBaseWorldPos;
			bannerAvatarPos += poleOffsetPos * bannerGroundUpwards;

			// Field banners are raised by half their scale; garrison banners are not.
			float garrisonBannerHeight = bannerScale / 2;
			if (UnitStack.InGarrison) {
				garrisonBannerHeight = 0;
			}
			bannerAvatarPos.y += garrisonBannerHeight;

			t.position = bannerAvatarPos;

			if (UnitStack.InGarrison) {
				// The tab sits 3.15 times the scale above the height adjustment, along the same
				// tilted up vector.
				float bannerHeight = bannerHeightAdjustment + 2.75f * bannerScale + .4f * bannerScale;
				settlementTabPosition = bannerBaseWorldPos + bannerHeight * bannerGroundUpwards;
				settlementTabPosition.y += garrisonBannerHeight;
			}

			float distFromCam = (camAvatarTransform.position - UnitStack.UnitBounds.center).magnitude;
			distFromCam -= UnitStack.UnitBounds.extents.magnitude;			// get nearest edge of collider
			UpdateBannerFade(deltaRealTime, distFromCam);
			if (useIcon) {
				UpdateIconFade(deltaRealTime, distFromCam);
			}
		}

		/// <summary>
		/// When idle at 1, a camera nearer than 665 starts a fade to 0; when idle at 0, a camera
		/// beyond 735 starts a fade back. Material mode 1 is used while fading, 2 when resting at 1
		/// and 0 when resting at 0.
		/// </summary>
		void UpdateBannerFade(float deltaRealTime, float distFromCam) {
			if (bannerFadeDir == 0) {
				if (farTextureAmount == 1) {
					if (distFromCam < CreateUnitsDistance * 0.95f) {
						bannerFadeDir = -1;
						Banners.UpdateStackBannerMaterialsForDistance(banner, 1, UnitStack.Player);
						SetBannerPoleAlpha(0);
					}
				} else if (distFromCam > CreateUnitsDistance * 1.05f) {
					bannerFadeDir = 1;
					Banners.UpdateStackBannerMaterialsForDistance(banner, 1, UnitStack.Player);
					SetBannerPoleAlpha(1);
				}
			} else {
				// At 0.1 seconds per frame with dir -1, the amount drops by 0.075.
				farTextureAmount += deltaRealTime * fadeRate * bannerFadeDir;
				if (farTextureAmount >= 1) {
					farTextureAmount = 1;
					bannerFadeDir = 0;
					Banners.UpdateStackBannerMaterialsForDistance(banner, 2, UnitStack.Player);
				} else if (farTextureAmount <= 0) {
					farTextureAmount = 0;
					bannerFadeDir = 0;
					Banners.UpdateStackBannerMaterialsForDistance(banner, 0, UnitStack.Player);
				}
				banner.GetComponent<MeshRenderer>().sharedMaterials[1].SetFloat("_FarTextureAmount", farTextureAmount);
				// The pole fades in opposite to the far texture.
				SetBannerPoleAlpha(1 - farTextureAmount);
			}
		}

		void SetBannerPoleAlpha(float alpha) {
			Material m = banner.GetComponent<MeshRenderer>().sharedMaterials[0];		// the "pole" material is the 1st material
			m.SetFloat("_Alpha", alpha);
		}

		/// <summary>
		/// Mirrors the banner fade on iconAlpha; the icon is deactivated on reaching 0 and
		/// reactivated when a fade back in starts.
		/// </summary>
		void UpdateIconFade(float deltaRealTime, float distFromCam) {
			if (iconFadeDir == 0) {
				if (iconAlpha == 1) {
					if (distFromCam < CreateUnitsDistance * 0.95f) {
						iconFadeDir = -1;
					}
				} else if (distFromCam > CreateUnitsDistance * 1.05f) {
					iconFadeDir = 1;
					ObjectHelper.Activate(icon);
				}
			} else {
				iconAlpha += deltaRealTime * fadeRate * iconFadeDir;
				if (iconAlpha >= 1) {
					iconAlpha = 1;
					iconFadeDir = 0;
				} else if (iconAlpha <= 0) {
					iconAlpha = 0;
					iconFadeDir = 0;
					ObjectHelper.Deactivate(icon);
				}
				iconMaterial.SetFloat("_Alpha", iconAlpha);
			}
		}

		/// <summary>
		/// Rebinds a new or reused avatar to a stack and resets fade state, decorations and
		/// position.
		/// </summary>
		void InitForNewStack(UnitStack us) {
			UnitStack = us;
			Banners.SetDataForNewStack(banner, UnitStack.Player, UnitStack.InGarrison, UnitStack.Player.Capital == UnitStack.Settlement);
			// farTextureAmount is reset to 1 before it is pushed to the material, so a reused avatar
			// does not keep the value left from its previous stack.
			Banners.UpdateStackBannerMaterialsForDistance(banner, 2, UnitStack.Player);
			SetBannerStrength();
			Banners.ConfigureStackForLeader(banner, Leader.StackLeader(UnitStack), UnitStack.InGarrison);
			Banners.ConfigureStackForBattle(banner, UnitStack.CurrentBattle != null);
			ObjectHelper.Activate(banner);
			farTextureAmount = 1;
			banner.GetComponent<MeshRenderer>().sharedMaterials[1].SetFloat("_FarTextureAmount", farTextureAmount);
			bannerFadeDir = 0;
			PositionBanner();
			// Garrisoned stacks leave the icon in the inactive state set by CreateIcon or Release.
			useIcon = !us.InGarrison;
			CheckAnyVisibleUnits();
			if (useIcon) {
				ObjectHelper.Activate(icon);
				iconFadeDir = 0;
				iconAlpha = 1;
				PositionIcon();
				iconMaterial.SetFloat("_Alpha", iconAlpha);
				iconMaterial.SetColor("_Color", UnitStack.Player.SymbolSet.PrimaryColor);
				SetIconTexture();
			}
			// Runs once with zero time so the banner is placed and scaled right away instead of
			// waiting for the next frame.
			if (UIManager.MapDisplayEnabled) {
				UpdateBannerAndIcon(0);
			}
		}

		void CreateIcon() {
			if (iconPrefab == null) {
				InitIconPrefabsAndTextures();
			}
			icon = UnityEngine.Object.Instantiate(iconPrefab) as GameObject;
			// Reading .material gives this icon its own material instance, so alpha and color
			// changes stay per icon.
			iconMaterial = icon.GetComponent<MeshRenderer>().material;
			iconMaterial.SetFloat("_Alpha", 1);
			iconMaterial.SetColor("_Color", UnitStack.Player.SymbolSet.PrimaryColor);
			// 3020 places the icon after the start of the transparent render queue at 3000.
			iconMaterial.renderQueue = 3020;
			PositionIcon();
			SetIconTexture();
			icon.SetActive(false);
		}

		void PositionIcon() {
			Vector3 pos = bannerBaseWorldPos;
			// The icon floats 15 above the banner's base position.
			pos.y += 15f;
			icon.transform.position = pos;
		}

		void SetIconTexture() {
			// An empty stack keeps its current texture; above 8 units the count is logged and
			// clamped to 8.
			if (UnitStack.NumUnits == 0) {
				return;
			}
			int numUnits = UnitStack.NumUnits;
			if (numUnits > 8) {
				MyDebug.Error("Units", "Stack has too many units " + UnitStack.ToString());
				numUnits = 8;
			}
			iconMaterial.SetTexture("_MainTex", iconTextures[numUnits]);
		}

		static void InitIconPrefabsAndTextures() {
			if (iconPrefab == null) {
				Material mat = Resources.Load("UI/Materials/TexturePlaneMat") as Material; 
				iconPrefab = IconHelper.CreateHorizontalIconPrefab("Stack Icon Prefab", mat);
			}
			if (iconTextures == null) {
				// Nine slots indexed by unit count, with 0 sharing the one-unit texture.
				iconTextures = new Texture2D[9];
				iconTextures[1] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_01") as Texture2D;
				iconTextures[2] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_02") as Texture2D;
				iconTextures[3] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_03") as Texture2D;
				iconTextures[4] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_04") as Texture2D;
				iconTextures[5] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_05") as Texture2D;
				iconTextures[6] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_06") as Texture2D;
				iconTextures[7] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_07") as Texture2D;
				iconTextures[8] = Resources.Load("UI/Textures/Unit_DistanceIcons/OE_UnitDistIcon_08") as Texture2D;
				iconTextures[0] = iconTextures[1];
			}
		}

		void CheckAnyVisibleUnits() {
			// True when at least one unit is not hidden; an empty stack gives false.
			bool anyVisibleUnits = false;
			foreach (GameUnit gu in UnitStack.Units) {
				anyVisibleUnits |= !gu.Hidden;
			}
			this.anyVisibleUnits = anyVisibleUnits;
		}
	}
}
