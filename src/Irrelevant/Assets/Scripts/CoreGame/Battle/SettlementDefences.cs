/*
 * Builds the battle-time defences of one settlement: wall and gate collision objects, breaches,
 * two bounding rectangles on the x/z plane, and wall pieces that fire on the side that does not
 * own the settlement. The constructor runs a fixed order: wall proxies are turned into collision
 * objects (growing the bounding areas as it goes), recorded damage then turns matching walls into
 * breaches, and unwalled settlements get breaches at their gates. In quick battles the same
 * geometry goes to Battle.QuickBattle instead. Garrison missile units are spread over the firing
 * pieces, which also sets the reload modifier that Update applies to every piece each tick.
 */
using System;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle {
	public class SettlementDefences {
		public BattleInstance Battle;
		public Settlement Settlement;
		/// <summary>
		/// Intact wall and gate objects; destroyed ones are removed, so membership here means still
		/// standing.
		/// </summary>
		public List<BuildingCollisionObject> settlementWalls = new List<BuildingCollisionObject>();
		/// <summary>
		/// Gates also sit in settlementWalls; this list only picks them out for OpenGate.
		/// </summary>
		public List<BuildingCollisionObject> settlementGates = new List<BuildingCollisionObject>();
		/// <summary>
		/// Destroyed walls and gates, opened gates, and the Index -1 objects made for unwalled
		/// settlements; a gate opened and later destroyed is only added once.
		/// </summary>
		public List<BuildingCollisionObject> breaches = new List<BuildingCollisionObject>();
		List<BuildingCollisionObject> simpleSettlementObjects = new List<BuildingCollisionObject>();
		List<FiringWallPiece> firingWallPieces = new List<FiringWallPiece>();
		/// <summary>
		/// Starts as a huge square and shrinks away from each wall piece, so it ends as an area
		/// inside the walls; its y axis is world z.
		/// </summary>
		public Rect InnerBoundingArea;
		/// <summary>
		/// Starts as a zero-size rect at the settlement centre and grows to cover every wall
		/// piece's footprint.
		/// </summary>
		public Rect OuterBoundingArea;

		/// <summary>
		/// The order matters: AddExistingDamage looks up walls that AddSettlementWallsAndBuildings
		/// must already have created, and garrison assignment needs the firing pieces, which quick
		/// battles never create.
		/// </summary>
		public SettlementDefences(BattleInstance battleInstance, Settlement @set) {
			Battle = battleInstance;
			Settlement = @set;
			AddSettlementWallsAndBuildings(@set);
			AddExistingDamage();
			AddBreachesForUnwalledSettlements();

			if (!Battle.IsQuickBattle)
				GarrisonUnitsChanged();
		}

		/// <summary>
		/// Stays 0 until AssignGarrisonUnitsToWalls runs with at least one firing piece, and after
		/// that is only ever raised.
		/// </summary>
		float reloadTimeModifier = 0f;

		public void Update(float deltaTime) {
			// For example a modifier of 0.5 gives each piece half of EmptyTowerReloadTime.
			float reloadTime = CombatRules.EmptyTowerReloadTime * reloadTimeModifier;

			foreach (FiringWallPiece fwp in firingWallPieces) {
				fwp.Update(deltaTime, reloadTime);
			}
		}

		/// <summary>
		/// Only intact walls are handled, so a second call for the same object does nothing because
		/// the first call removed it from settlementWalls.
		/// </summary>
		public void BuildingOrWallDestroyed(BuildingCollisionObject bco) {
			if (settlementWalls.IndexOf(bco) != -1) {
				SetWallPartDestroyedInternal(bco);
				Battle.Settlement.SetWallPartDestroyed(bco.Index, bco.IsWall);
			}
		}

		/// <summary>
		/// Only units marked Hidden whose type has missiles are handed on, and an empty list still
		/// runs assignment so pieces whose unit has gone get cleared.
		/// </summary>
		public void GarrisonUnitsChanged() {
			List<GameUnit> garrisonUnits = new List<GameUnit>();
			UnitStack garrisonStack = Settlement.GarrisonStack;
			if (garrisonStack != null) {
				foreach (GameUnit gu in garrisonStack.Units) {
					if (gu.Hidden && gu.UnitType.HasMissiles)
						garrisonUnits.Add(gu);
				}
			}

			AssignGarrisonUnitsToWalls(garrisonUnits);
		}

		/// <summary>
		/// Gives each firing piece at most one garrison unit, keeping existing assignments, and
		/// derives the reload modifier from the shooters per piece.
		/// </summary>
		public void AssignGarrisonUnitsToWalls(List<GameUnit> garrisonUnits) {
			if (firingWallPieces.Count == 0)
				return;

			int totalShooterCount = 0;
			int[] bonusCount = new int[garrisonUnits.Count];

			// work out ammo, shooters per tower, and bonus if lots of shooters
			for (int i = 0; i < garrisonUnits.Count; i++) {
				GameUnit gu = garrisonUnits[i];
				UnitType ut = gu.UnitType;
				if (!ut.HasMissiles)
					continue;

				int liveCount = 0;
				for (int el = 0; el < ut.Elements.Count; el++) {
					if (ut.Elements[el].Projectile != null) {
						liveCount += gu.LiveElementCounts[el];
					}
				}

				// Integer division with a floor of one, so a unit with any missile elements counts
				// as at least one shooter; e.g. 25 live shooters with MinShootersPerTower of 10
				// gives 2.
				int shooterCount = liveCount / CombatRules.MinShootersPerTower;
				if (shooterCount == 0) shooterCount = 1;
				totalShooterCount += shooterCount;
				// bonusCount[i] is how many pieces unit i may hold; it can go negative below if
				// the unit already holds more than that.
				bonusCount[i] = shooterCount;
			}

			// update the wall pieces that already have a garrison unit based
			// on how many shooters are left in the unit
			foreach (FiringWallPiece fp in firingWallPieces) {
				if (fp.GarrisonUnit != null) {
					// A unit missing from the list has left or lost its missile troops, so its
					// piece is freed and ammo reverts to the default.
					int index = garrisonUnits.IndexOf(fp.GarrisonUnit);
					if (index < 0) {
						// gone from settlement
						fp.SetGarrisonUnit(null);
					} else {
						--bonusCount[index]; // one has already been assigned
					}
				}
			}

			// count the number of wall pieces that don't have a garrison unit
			int freeWallCount = 0;
			foreach (FiringWallPiece fp in firingWallPieces) {
				if (fp.GarrisonUnit == null)
					++freeWallCount;
			}

			// assign units to them
			int minShootersPerGun = 1;
			// Starts true only so the loop runs once; each pass sets it again only if something
			// was assigned, which stops the loop when no unit qualifies any more.
			bool done = true;
			while (done && freeWallCount > 0) {
				done = false;
				// Round robin with a rising threshold instead of decrementing bonusCount: e.g.
				// unit A with 3, unit B with 1 and 4 free pieces gives A and B in pass one, A in
				// pass two, A in pass three.
				for (int i = 0; i < garrisonUnits.Count; i++) {
					if (bonusCount[i] >= minShootersPerGun) {
						FiringWallPiece fp = firingWallPieces.Find(x => x.GarrisonUnit == null);
						if (fp != null) {
							fp.SetGarrisonUnit(garrisonUnits[i]);
							done = true;
							--freeWallCount;
							if (freeWallCount == 0)
								break;
						}
					}
				}
				++minShootersPerGun;
			}

			// Counts shooters of every unit passed in, not just those that got a piece; e.g. 3
			// shooters over 2 pieces gives 1.5, so a modifier of 1 / 2.5 = 0.4.
			float shootersPerTower = (float)totalShooterCount / (float)firingWallPieces.Count;
			if (shootersPerTower > 2f)
				shootersPerTower = 2f;

			// find reload bonus
			//  no shooters = 1
			// 1 shooter  = 0.666..
			// 2 shooters = 0.5
			// etc
			float reloadTimeModifier = 1f / (1f + shootersPerTower);
			// Keeps the largest modifier ever computed, so reload time can grow across calls but
			// never shrink.
			if (reloadTimeModifier > this.reloadTimeModifier)
				this.reloadTimeModifier = reloadTimeModifier;
		}

		/// <summary>
		/// True within 10 units of the breach when the unit is nearer the settlement centre than
		/// the breach is (so on the inner side), or within 3 units from any side.
		/// </summary>
		public bool UnitHasEnteredBreach(GameUnit gu, BuildingCollisionObject breach) {
			float distFromBreach = (breach.Pos3 - gu.WorldPos).magnitude;
			float distToSettlement = (Settlement.WorldPos - gu.WorldPos).magnitude;
			float settlementToBreach = (Settlement.WorldPos - breach.Pos3).magnitude;
			if (distFromBreach < 10f && distToSettlement < settlementToBreach)
				return true;
			if (distFromBreach < 3f)
				return true;
			return false;
		}

		public void OpenGate(Vector2 gatePos) {
			// Picks the gate whose position is nearest gatePos on the x/z plane; the gate stays in
			// settlementWalls and only gains a breach entry.
			BuildingCollisionObject gate = AIUtils.FindBestMin(settlementGates, x => (x.Pos3.ToPos2() - gatePos).sqrMagnitude);
			if (gate != null && !breaches.Contains(gate)) {
				gate.RemovePassableArea();
				breaches.Add(gate);
			}
		}

		void AddSettlementWallsAndBuildings(Settlement set) {
			SettlementDescription sd = set.SettlementDescription;

			// walls
			Vector3 pos = Settlement.WorldPos;
			// Proxy placeholder positions are added to this, so zeroing y keeps the settlement's
			// height out of the wall positions.
			pos.y = 0;
			OuterBoundingArea = new Rect(pos.x, pos.z, 0f, 0f);
			InnerBoundingArea = new Rect(pos.x - 1000000f, pos.z - 1000000f, 2000000f, 2000000f);

			int index = 0;
			// index counts only proxies that have a replacement for the current wall, tech and
			// tower levels, and is used as the seed for variant choice.
			List<ProxyRef> wallRefs = sd.GetWallProxies(0);
			if (wallRefs != null) {
				foreach (ProxyRef pr in wallRefs) {
					WallProxy wp = pr.Description as WallProxy;
					WallProxy.ReplacementInfo wallReplacement = wp.GetLevelReplacement(set.WallLevel, set.WallTechLevel, set.TowerUpgradeLevel);
					if (wallReplacement == null)
						continue;

					// replacement walls
					Transform tf = pr.Placeholder.transform;
					AddWall(tf.position + pos, tf.rotation, wallReplacement, wallReplacement.Prefab, index++);
				}
			}
			int settlementSize = Settlement.SettlementDescription.Level;
			// Settlement level 0 gives 70, level 1 gives 120, any other level 180.
			float settlementFootprint = (settlementSize == 0) ? 70 : (settlementSize == 1) ? 120 : 180;
			float innerWallFootprint = settlementFootprint - 10;
				// Fallback when no wall mesh widened the outer area or the inner area collapsed;
				// e.g. level 1 gives a 120 square outer and a 110 square inner, both centred on
				// the settlement.
				if (OuterBoundingArea.width == 0 || OuterBoundingArea.height == 0) {
					OuterBoundingArea = new Rect(Settlement.WorldPos.x - settlementFootprint / 2f, Settlement.WorldPos.z - settlementFootprint / 2f, settlementFootprint, settlementFootprint);					
				}
				if (InnerBoundingArea.width == 0 || InnerBoundingArea.height == 0) {
					InnerBoundingArea = new Rect(Settlement.WorldPos.x - innerWallFootprint / 2f, Settlement.WorldPos.z - innerWallFootprint / 2f, innerWallFootprint, innerWallFootprint);					
				}
			MyDebug.Info("Battle", "Inner Bounding Area " + InnerBoundingArea);
			MyDebug.Info("Battle", "Outer Bounding Area " + OuterBoundingArea);
		}

		/// <summary>
		/// Scans the prefab's direct children: the first unrecognised child becomes the collision
		/// mesh, general proxies recurse with a chosen variant, and position proxies give the
		/// passable area and firing positions.
		/// </summary>
		void AddWall(Vector3 parentPos, Quaternion parentRot, WallProxy.ReplacementInfo wallData, GameObject prefab, int index) {
			FastRandom rand = null;
			Settlement set = Settlement;

			// find collision mesh
			string prefabName = prefab.name;
			bool hasLods = (prefab.GetComponent<LODGroup>() != null);
			GameObject weaponCollObj = null;
			GameObject passableAreaCollObj = null;
			List<GameObject> firingPositions = new List<GameObject>();

			// first find all the interesting child objects
			foreach (Transform child in prefab.transform) {
				GameObject childObject = child.gameObject;

				// A child with the prefab's own name is skipped rather than being taken as the
				// collision mesh.
				if (childObject.name == prefabName)
					continue;

				ProxyDescription partDesc = ProxyDescription.GetProxyDescription(childObject.name);
				if (partDesc == null) {
					// an objects which aren't recognised as proxies are used as the collision mesh
					if (weaponCollObj == null)
						weaponCollObj = childObject;
					continue;
				}

				if (partDesc is GeneralProxy) {
					// non utility proxies can be recursive; eg they might contain another general prefab
					// They can also contain variants of the building
					Vector3 newPos = parentRot * childObject.transform.localPosition + parentPos;
					Quaternion newRot = childObject.transform.rotation;

					GeneralProxy gp = partDesc as GeneralProxy;
					if (rand == null)
						rand = new FastRandom(index + 97 * set.UniqueID); // don't mind the 97, just picked at random
					GameObject randPrefab = gp.GetRandomReplacement(rand, set.Founder.Faction.Architecture);
					// parentPos is in world space here and the recursive call adds offsets to it
					// directly.
					AddWall(newPos, newRot, wallData, randPrefab, index);
					continue;
				}


				if (partDesc is PositionProxy) {
					PositionProxy posProxy = partDesc as PositionProxy;
					switch (posProxy.Type) {
						case PositionProxy.PositionType.PassableArea:
							passableAreaCollObj = childObject;
							break;
						case PositionProxy.PositionType.FiringPosition:
							firingPositions.Add(childObject);
							break;
					}
					continue;
				}
			}

			CapabilityList caps = set.VisualCapabilities;

			if (!Battle.IsQuickBattle) {
				BuildingCollisionObject bco = null;
				if (weaponCollObj != null) {
					Vector3 newPos = parentRot * weaponCollObj.transform.localPosition + parentPos;
					Quaternion newRot = parentRot * weaponCollObj.transform.localRotation;

					// The child's local offset stays in y and the terrain height at its x/z is
					// added on top.
					newPos.y += HeightMapManager.GetHeightAtPoint(newPos);
					bco = AddWallObject(caps, weaponCollObj, wallData, newPos, newRot);
				} else if (!hasLods && prefab.GetComponent<MeshRenderer>() != null) {
					bco = AddWallObject(caps, prefab, wallData, parentPos, parentRot);
				}
				
				// This simple fix means BCO doesn't break even if wall piece has no destroyed version (destroyed prefab is null) but works if the destroyed prefab does exist.
				if (passableAreaCollObj == null && wallData.DestroyedPrefab != null) {
					foreach (Transform child in wallData.DestroyedPrefab.transform) {
						ProxyDescription partDesc = ProxyDescription.GetProxyDescription(child.gameObject.name);
						if (partDesc != null && partDesc is PositionProxy) {
							PositionProxy posProxy = partDesc as PositionProxy;
							if (posProxy.Type == PositionProxy.PositionType.PassableArea) {
								passableAreaCollObj = child.gameObject;
								break;
							}
						}
					}
				}

				// The passable area is only stored on the object here; it is meant for after the
				// piece is destroyed.
				if (bco != null && passableAreaCollObj != null) {
					MeshFilter meshfilter = passableAreaCollObj.GetComponent<MeshFilter>();
					if (meshfilter != null) {
						Vector3 newPos = parentRot * passableAreaCollObj.transform.localPosition + parentPos;
						Quaternion newRot = parentRot * passableAreaCollObj.transform.localRotation;
						bco.SetPassableAreaIfDestroyed(meshfilter.sharedMesh.bounds, newPos, newRot, passableAreaCollObj.transform.localScale);
					}
				}

				// Only pieces with both a collision object and at least one firing position can
				// shoot, so only they get a FiringWallPiece.
				if (bco != null && firingPositions.Count > 0) {
					FiringWallPiece fp = new FiringWallPiece(bco, Battle);
					firingWallPieces.Add(fp);
					foreach (GameObject fpProxy in firingPositions) {
						Vector3 newPos = parentRot * fpProxy.transform.localPosition + parentPos;
						Quaternion newRot = parentRot * fpProxy.transform.localRotation;
						newPos.y += HeightMapManager.GetHeightAtPoint(newPos);
						fp.AddFiringPosition(new WallFiringPosition(bco, fpProxy, newPos, newRot));
					}
				}
			} else {
				if (weaponCollObj != null) {
					Vector3 newPos = parentRot * weaponCollObj.transform.localPosition + parentPos;
					newPos.y += HeightMapManager.GetHeightAtPoint(newPos);
					Battle.QuickBattle.AddWall(wallData, newPos, caps);
				} else if (!hasLods && prefab.GetComponent<MeshRenderer>() != null) {
					Battle.QuickBattle.AddWall(wallData, parentPos, caps);
				}
			}
		}

		/// <summary>
		/// Keeps its own index sequence and does not touch the bounding areas or settlementWalls.
		/// </summary>
		BuildingCollisionObject AddSimpleObject(CapabilityList caps, GameObject prefab, Vector3 tfPos, Quaternion tfRot) {
			MeshFilter mf = prefab.GetComponent<MeshFilter>();
			if (mf != null) {
				Bounds bounds = mf.sharedMesh.bounds;
				BuildingCollisionObject bco = new BuildingCollisionObject(Battle, simpleSettlementObjects.Count, tfPos, tfRot, bounds);
				bco.SetCaps(caps);
				simpleSettlementObjects.Add(bco);

				bco.AddToSoldierGrid(Battle.SoldierGrid);

				return bco;
			}
			return null;
		}

		/// <summary>
		/// Returns null when the object has no MeshFilter, so the piece then adds nothing to the
		/// bounding areas or wall lists.
		/// </summary>
		BuildingCollisionObject AddWallObject(CapabilityList caps, GameObject collisionObject, WallProxy.ReplacementInfo wallInfo, Vector3 tfPos, Quaternion tfRot) {
			MeshFilter mf = collisionObject.GetComponent<MeshFilter>();
			if (mf == null)
				return null;

			Bounds bounds = mf.sharedMesh.bounds;
			AdjustBoundingAreas(bounds, tfPos, tfRot);

			// Index is the list count at creation, and since every wall is added before any is
			// removed, indices run 0, 1, 2 in creation order; AddExistingDamage matches saved
			// damage against these.
			BuildingCollisionObject bco = new BuildingCollisionObject(Battle, settlementWalls.Count, tfPos, tfRot, bounds, wallInfo);
			bco.SetCaps(caps);
			settlementWalls.Add(bco);

			if (wallInfo.WallType == WallProxy.WallPieceType.Gate)
				settlementGates.Add(bco);

			bco.AddToSoldierGrid(Battle.SoldierGrid);
			return bco;
		}

		/// <summary>
		/// Each recorded section index marks the wall with that Index destroyed and removes its
		/// passable area; indices with no matching wall are skipped.
		/// </summary>
		void AddExistingDamage() {
			if (Settlement.DamagedWallSections.Count == 0)
				return;

			List<ProxyRef> wallRefs = Settlement.SettlementDescription.GetWallProxies(0);
			foreach (int i in Settlement.DamagedWallSections) {
				int wi = i;

				if (!Battle.IsQuickBattle) {
					BuildingCollisionObject bco = settlementWalls.Find(x => x.Index == wi);
					if (bco != null) {
						SetWallPartDestroyedInternal(bco);
						bco.RemovePassableArea();
					}
				} else {
					Battle.QuickBattle.ConvertWallToBreach(wi);
				}
			}
		}

		void AddBreachesForUnwalledSettlements() {
			if (Settlement.WallLevel != 0)
				return;
			foreach (SettlementDescription.Gate gate in Settlement.SettlementDescription.Gates) {
				// Breach sits 3 units outward from the gate's first position, with y set to the
				// terrain height rather than added to it.
				Vector3 breachPos = gate.WorldPos[0] + Settlement.WorldPos;
				breachPos += gate.OutwardNormal[0] * 3f;
				breachPos.y = HeightMapManager.GetHeightAtPoint(breachPos);

				if (!Battle.IsQuickBattle) {
					Bounds bounds = new Bounds(Vector3.zero, new Vector3(5f, 1f, 5f));
					float gateFacing = GameUtils.Vec2ToFacing(gate.OutwardNormal[0].ToPos2());
					float wallFacing = GameUtils.AdjustFacing(gateFacing, -90f);
					// Seems we need to negate wallFacing here to make the wall parts match the BCO...?
					wallFacing = -wallFacing;
					Quaternion bcoRotation = Quaternion.AngleAxis(GameUtils.FacingToAngle(wallFacing), Vector3.up);
					// Index -1 keeps it out of the wall index lookups, and unlike walls it is not
					// added to the soldier grid.
					BuildingCollisionObject bco = new BuildingCollisionObject(Battle, -1, breachPos,
						bcoRotation, bounds);
					breaches.Add(bco);
				} else {
					Battle.QuickBattle.AddBreach(breachPos.ToPos2(), 10);
				}
			}
		}

		/// <summary>
		/// Drops the firing piece on this object too, so it stops shooting from the next Update.
		/// </summary>
		void SetWallPartDestroyedInternal(BuildingCollisionObject bco) {
			settlementWalls.Remove(bco);

			if (bco.IsWall || bco.IsGate) {
				if (!breaches.Contains(bco))
					breaches.Add(bco);
			}

			firingWallPieces.RemoveAll(x => x.WallPiece == bco);
		}

		/// <summary>
		/// Turns the rotated mesh bounds into an axis-aligned x/z box, grows the outer area to
		/// include it, and pushes one inner-area edge clear of it.
		/// </summary>
		void AdjustBoundingAreas(Bounds bounds, Vector3 pos, Quaternion rot) {
			Vector3 tl = new Vector3(bounds.center.x - bounds.extents.x, 0f, bounds.center.z - bounds.extents.z);
			Vector3 bl = new Vector3(bounds.center.x - bounds.extents.x, 0f, bounds.center.z + bounds.extents.z);
			Vector3 tr = new Vector3(bounds.center.x + bounds.extents.x, 0f, bounds.center.z - bounds.extents.z);
			Vector3 br = new Vector3(bounds.center.x + bounds.extents.x, 0f, bounds.center.z + bounds.extents.z);

			// transform the verticies in to gameworld pos
			tl = rot * tl + pos;
			bl = rot * bl + pos;
			tr = rot * tr + pos;
			br = rot * br + pos;

			// get the (axis aligned) bounding box
			float minX = Mathf.Min(tl.x, Mathf.Min(bl.x, Mathf.Min(tr.x, br.x)));
			float minZ = Mathf.Min(tl.z, Mathf.Min(bl.z, Mathf.Min(tr.z, br.z)));
			float maxX = Mathf.Max(tl.x, Mathf.Max(bl.x, Mathf.Max(tr.x, br.x)));
			float maxZ = Mathf.Max(tl.z, Mathf.Max(bl.z, Mathf.Max(tr.z, br.z)));

			Vector3 bbTL = new Vector3(minX, 0f, minZ);
			Vector3 bbBR = new Vector3(maxX, 0f, maxZ);

			MyDebug.Info("Battle", "X: " + bbTL.x + " - " + bbBR.x + "  Z: " + bbTL.z + " - " + bbBR.z);

			// update the outer bounding area
			float minXout = OuterBoundingArea.xMin;
			float maxXout = OuterBoundingArea.xMax;
			float minZout = OuterBoundingArea.yMin;
			float maxZout = OuterBoundingArea.yMax;
			if (bbTL.x < minXout) minXout = bbTL.x;
			if (bbBR.x > maxXout) maxXout = bbBR.x;
			if (bbTL.z < minZout) minZout = bbTL.z;
			if (bbBR.z > maxZout) maxZout = bbBR.z;
			OuterBoundingArea = new Rect(minXout, minZout, maxXout - minXout, maxZout - minZout);

			// update the inner bounding area
			// there are 4 cases, we either need to preserve the left, right, top or bottom edge.
			// This comes down to which closest to the respective edge of our wall piece
			Rect wallPieceBB = new Rect(bbTL.x, bbTL.z, bbBR.x - bbTL.x, bbBR.z - bbTL.z);
			if (InnerBoundingArea.Overlaps(wallPieceBB)) {
				// wall piece intersects with inner bounding area; need to adjust area otherwise
				// we will end up passing through a wall
				float distToLeft = float.MaxValue;
				float distToRight = float.MaxValue;
				float distToTop = float.MaxValue;
				float distToBottom = float.MaxValue;
				// e.g. inner x 0 to 100 and piece x 90 to 95: distToRight is 10 and distToLeft is
				// 95, so unless a z distance is smaller, xMax moves to 90.
				if (bbTL.x < InnerBoundingArea.xMax)
					distToRight = InnerBoundingArea.xMax - bbTL.x;
				if (bbBR.x > InnerBoundingArea.xMin)
					distToLeft = bbBR.x - InnerBoundingArea.xMin;
				if (bbTL.z < InnerBoundingArea.yMax)
					distToBottom = InnerBoundingArea.yMax - bbTL.z;
				if (bbBR.z > InnerBoundingArea.yMin)
					distToTop = bbBR.z - InnerBoundingArea.yMin;
				// The nesting picks the smallest of the four distances; on a tie the later-tested
				// option wins, and the bottom distance moves yMax while the top distance moves
				// yMin.
				if (distToLeft < distToRight) {
					if (distToLeft < distToTop) {
						if (distToLeft < distToBottom) {
							InnerBoundingArea.xMin = bbBR.x;
						} else {
							//distToBottom shortest
							InnerBoundingArea.yMax = bbTL.z;
						}
					} else {
						//distToTop shortest
						if (distToBottom < distToTop) {
							InnerBoundingArea.yMax = bbTL.z;
						} else {
							InnerBoundingArea.yMin = bbBR.z;
						}
					}
				} else {
					// distToRight is shortest
					if (distToRight < distToTop) {
						if (distToRight < distToBottom) {
							InnerBoundingArea.xMax = bbTL.x;
						} else {
							// distTobottom shortest
							InnerBoundingArea.yMax = bbTL.z;
						}
					} else {
						// distToTop is shorteest
						if (distToBottom < distToTop) {
							InnerBoundingArea.yMax = bbTL.z;
						} else {
							InnerBoundingArea.yMin = bbBR.z;
						}
					}
				}
			}
			MyDebug.Info("Battle", "Outer BB" + OuterBoundingArea);
			MyDebug.Info("Battle", "Inner BB" + InnerBoundingArea);
		}

		/// <summary>
		/// One firing wall piece: its firing positions share one ammo type, and its range check
		/// uses the largest range among them.
		/// </summary>
		class FiringWallPiece {
			public BuildingCollisionObject WallPiece;
			public List<WallFiringPosition> firingPositions = new List<WallFiringPosition>();
			public float maxRange;
			public ProjectileType ammoType;
			BattleInstance battleInstance;
			public GameUnit GarrisonUnit;

			public FiringWallPiece(BuildingCollisionObject wp, BattleInstance bi) {
				WallPiece = wp;
				battleInstance = bi;
				ammoType = ProjectileType.DefaultWallAmmo;
			}

			/// <summary>
			/// New positions take the piece's current ammo, so one added after a garrison unit is
			/// set still matches.
			/// </summary>
			public void AddFiringPosition(WallFiringPosition fp) {
				firingPositions.Add(fp);
				if (fp.MaxRange > maxRange)
					maxRange = fp.MaxRange;
				fp.Ammo = ammoType;
			}

			/// <summary>
			/// Positions are ticked before the ready check, and the target scan is skipped when
			/// none is ready.
			/// </summary>
			public void Update(float deltaTime, float reloadTime) {
				foreach (WallFiringPosition fp in firingPositions) {
					fp.Update(deltaTime);
				}

				if (!firingPositions.Exists(x => x.ReadyToFire))
					return;
				List<GameUnit> unitsInRange = GetUnitsInRange();
				// Null means no enemy in range; the list is never empty.
				if (unitsInRange == null)
					return;

				foreach (WallFiringPosition fp in firingPositions) {
					if (fp.ReadyToFire) {
						fp.AttemptToShoot(unitsInRange, battleInstance, reloadTime);
					}
				}
			}

			/// <summary>
			/// Ammo comes from the first element with a projectile, chosen for the unit's owning
			/// player, then is pushed to every firing position.
			/// </summary>
			public void SetGarrisonUnit(GameUnit gu) {
				GarrisonUnit = gu;
				if (gu == null) {
					ammoType = ProjectileType.DefaultWallAmmo;
				} else {
					UnitType.Element element = GarrisonUnit.UnitType.Elements.Find(x => x.Projectile != null);
					if (element == null) {
						ammoType = ProjectileType.DefaultWallAmmo;
					} else {
						ammoType = ProjectileManager.ChooseBestAmmoAgainstTroops(gu.OwningPlayer, element.Projectile);
					}
				}

				foreach (WallFiringPosition firingPosition in firingPositions) {
					firingPosition.Ammo = ammoType;
				}
			}

			/// <summary>
			/// Compares horizontal distance from the wall piece with maxRange plus a 15 unit
			/// margin, using squared values to avoid square roots.
			/// </summary>
			List<GameUnit>
			GetUnitsInRange() {
				List<GameUnit> unitsInRange = null;
				float checkRange = maxRange + 15f;
				float checkRangeSq = checkRange * checkRange;
				// Targets are the side that does not own the settlement.
				var targets = battleInstance.AttackerOwnsSettlement ? battleInstance.Defenders : battleInstance.Attackers;

				foreach (BattleUnit bu in targets.BattleUnits()) {
					GameUnit gu = bu.Unit;
					Vector3 diff = gu.WorldPos - WallPiece.Pos3;
					diff.y = 0f;
					if (diff.sqrMagnitude > checkRangeSq)
						continue;

					if (unitsInRange == null)
						unitsInRange = new List<GameUnit>();
					unitsInRange.Add(gu);
				}
				return unitsInRange;
			}
		}
	}
}
