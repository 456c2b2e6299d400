/*
 * Runs one battle element made of several actors as a single body. Per-actor configurations and
 * current animations are kept in arrays indexed like Element.Actors. They are pushed to a
 * VehicleAvatar whenever one exists and replayed onto a newly created one. Collision uses a grid
 * of proxies, 3 wide by 4 long, laid out from Position and Facing and kept in step with the
 * soldier grid as the element moves. Actors with the RiderShooter role get a nested crew
 * controller that shoots on its own during LogicUpdate and shares the parent's configuration and
 * animation arrays and its random seed. A single looped movement sound is recreated when the
 * locomotion speed changes and is removed on idle, scripted animations, attacks, death and avatar
 * release.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.UnitControl;
using Irrelevant.Assets.Scripts.Debugging;
using static Irrelevant.Assets.Scripts.Models.SoldierModel;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreTypes;
using static Irrelevant.Assets.Scripts.CoreTypes.UnitType;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Neutronium;
using AnimAction = Irrelevant.Assets.Scripts.Animation.AnimSet.AnimAction;
using SpriteAnim = Irrelevant.Assets.Scripts.Animation.AnimSet.SpriteAnim;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
	/// <summary>
	/// Index i in actorConfigs, CurrentAnims, CurrentAnimModes and crewControllers always refers to
	/// Element.Actors[i], so all four arrays are sized from Actors.Count in the constructor.
	/// </summary>
	class VehicleController: ElementController
	{
		/// <summary>
		/// Spacing between neighbouring collision proxies, both across and along the element; with
		/// 3 proxies wide the centres sit at -1.2, 0 and 1.2 across.
		/// </summary>
		const float proxySeparation = 1.2f;

		/// <summary>
		/// Starts at each actor model's DefaultConfig; crew controllers write their own actor's
		/// entry here directly rather than through the parent's setters.
		/// </summary>
		protected Configuration[] actorConfigs;

		//testing collision shapes
		ElementCollisionProxy[] collisionProxies;
		/// <summary>
		/// Both counts stay zero until CreateCollisionProxy runs, so the proxy loops in
		/// IsPositionClear and UpdateSoldierGrid do nothing before that.
		/// </summary>
		int numProxiesWide;
		int numProxiesLong;
		/// <summary>
		/// One packed proxyInfo value is shared by every proxy and is rebuilt only when the
		/// blocking flag changes.
		/// </summary>
		protected bool blocking;
		protected uint proxyInfo;

		/// <summary>
		/// Kept even when there is no avatar, so CreateAvatar can replay whatever each actor was
		/// last told to play.
		/// </summary>
		protected CoreAnimation[] CurrentAnims;
		protected AnimMode[] CurrentAnimModes;

		/// <summary>
		/// Non-null only at RiderShooter indices; hasCrewControllers lets LogicUpdate skip the scan
		/// when no actor has that role.
		/// </summary>
		protected CrewControllerBase[] crewControllers;
		protected bool hasCrewControllers;

		DynamicSoundSource movementSound;
		/// <summary>
		/// AnimAction.Num means no movement sound is playing; StopMovementSound resets it to this
		/// value.
		/// </summary>
		AnimAction soundSpeed = AnimAction.Num;

		public VehicleController(GameUnit gu, Element et, int index) : base(gu, et, index)
		{
			actorConfigs = new Configuration[et.Actors.Count];
			for (int i = 0; i < et.Actors.Count; ++i)
			{
				actorConfigs[i] = et.Actors[i].Model.DefaultConfig;
			}

			CurrentAnims = new CoreAnimation[et.Actors.Count];
			CurrentAnimModes = new AnimMode[et.Actors.Count];

			circularProxy = false;

			crewControllers = new CrewControllerBase[et.Actors.Count];
			for (int i = 0; i < et.Actors.Count; ++i)
			{
				// Only RiderShooter actors get a crew controller; every other actor is driven
				// directly by this controller's animation and config setters.
				if (et.Actors[i].Role == ActorRole.RiderShooter)
				{
					crewControllers[i] = new ArcherCrewController(this, i);
					hasCrewControllers = true;
				}
			}
		}

		internal override void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex)
		{
			// The sprite page is keyed by unit type, element index and the controlling player's
			// colour set; ReleaseAvatar and PromptRerequestSpritePage use the same three keys.
			int symbolSetIndex = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			int pageIndex = SoldierSpriteManager.RequestSpritePage(Unit.UnitType, Element.Index, symbolSetIndex, 1);

			Avatar = VehicleAvatar.Allocate(ssh, spriteIndex, pageIndex,
				Element, Index, this);
			
			Avatar.SetPosition(Pos3);
			Avatar.SetFacing(Facing);
			Avatar.SetSpriteAnimation(currentSpriteAnim);

			posController.SetGraphicalPosFromLogical();

			// The stored per-actor animations are replayed so a freshly allocated avatar matches
			// the logical state reached while it had no avatar.
			VehicleAvatar avatar = Avatar as VehicleAvatar;

			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				if (CurrentAnims[i] != null)
				{
					avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
				}
			}

			BeginDustIfActionRequiresIt();

			// Only the four locomotion speeds restart the looped movement sound; any other
			// MoveSpeed leaves the element silent.
			if (MoveSpeed == AnimAction.Walk || MoveSpeed == AnimAction.Jog || MoveSpeed == AnimAction.Run || MoveSpeed == AnimAction.Charge)
			{
				StartMovementSound(MoveSpeed);
			}
		}

		internal override void ReleaseAvatar()
		{
			//get the symbol colour set index
			int symbolSetIndex = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
			// The release uses the same keys as the page request in CreateAvatar, and the movement
			// sound is stopped because it is tied to having an avatar.
			VehicleAvatar.Release(Avatar, Unit.UnitType, Element.Index, symbolSetIndex);
			base.ReleaseAvatar();
            StopMovementSound();
		}

		internal override void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req)
		{
			int symbolSetIndex = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;

			// Requests for other unit types, elements or colour sets are ignored. A returned page
			// of 0 is treated as failure: it is logged and the avatar keeps its current page.
			if (req.Matches(Unit.UnitType, Element.Index, symbolSetIndex))
			{
				int pageIndex = SoldierSpriteManager.RequestSpritePage(req.unitType, req.elementIndex, req.symbolIndex, 1);

				if (pageIndex == 0)
				{
					MyDebug.Error("Page prompted for, but not allocated " + req);
                    MyDebug.Error("Units", "Page prompted for, but not allocated " + req);
					return;
				}

                Avatar.ChangeSpritePage(pageIndex);
			}
		}

		public override CoreAnimation GetBaseActorAnimation()
		{
			// Actor 0 stands for the whole element here; this is null until some animation has
			// been set.
			return CurrentAnims[0];
		}
		public override void SetCrewToIdle()
		{
			// Crew controllers are never created for non-RiderShooter actors, so the null check
			// skips those slots.
			foreach (CrewControllerBase crew in crewControllers)
			{
				if (crew != null)
				{
					crew.CancelIndependentAction();
				}
			}
		}

		public override bool LogicUpdate(float deltaTime, SoldierGridManager soldierGrid)
		{
			// The base update runs first, then each crew controller runs, unless the element is
			// dead.
			bool ret = base.LogicUpdate(deltaTime, soldierGrid);

			if (!Dead && hasCrewControllers)
			{
				for (int i = 0; i < crewControllers.Length; ++i)
				{
					if (crewControllers[i] != null)
					{
						crewControllers[i].Update(deltaTime, soldierGrid);
					}
				}
			}

			return ret;
		}

		internal override void BeginShooting(ActionPath ap)
		{
			// Only crew controllers shoot. Each one gets the same action path, and the element
			// itself is then set to Idle so the other actors drop back to their idle
			// configuration.
			if (!hasCrewControllers)
			{
				return;
			}

			for (int i = 0; i < crewControllers.Length; ++i)
			{
				if (crewControllers[i] != null)
				{
					crewControllers[i].BeginShooting(ap);
				}
			}
			SetActionAndConfig(ElementAction.Idle);
		}

		public override void UpdateSecondaryAction(SoldierGridManager soldierGrid)
		{
		}

		public override void CancelSecondaryAction()
		{
			SetCrewToIdle();
		}

		public override void StartSecondaryAction(SoldierGridManager soldierGrid)
		{
			// Only the Shoot secondary action is handled. Crews already Firing or Reloading are
			// left alone, and each remaining crew picks its own ammo for the secondary target.
			if (Unit.SecondaryAction == UnitAction.Shoot)
			{
				for (int i = 0; i < crewControllers.Length; ++i)
				{
					CrewControllerBase crewController = crewControllers[i];

					if (crewController != null && crewController.riderAction != ElementAction.Firing &&
						crewController.riderAction != ElementAction.Reloading)
					{
						ProjectileType pt = ProjectileManager.ChooseAmmo(Unit.CreatingPlayer, Element.Projectile,
							Unit.SecondaryTarget);
						ActionPath ap = ElementHelper.GetFiringSequenceForElement(Element, pt);
						crewController.BeginShooting(ap);
					}
				}
			}
		}


		internal override void CreateCollisionProxy(SoldierGridManager soldierGrid)
		{
			// A radius of 0.6 is half of proxySeparation, so neighbouring proxy circles just touch
			// along both axes.
			Radius = 0.6f;

			numProxiesLong = 4;
			numProxiesWide = 3;

			// Proxies are stored row by row (index = y * numProxiesWide + x); row y = 0 is the
			// front row, as GetProxyPosition shows, so indices 0 to numProxiesWide - 1 are the
			// front.
			collisionProxies = new ElementCollisionProxy[numProxiesLong * numProxiesWide];

			blocking = false;

			proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);

			for (int x = 0; x < numProxiesWide; ++x)
			{
				for (int y = 0; y < numProxiesLong; ++y)
				{
					int proxyIndex = y * numProxiesWide + x;

					ElementCollisionProxy proxy = new ElementCollisionProxy(this);

					proxy.proxyPosition = GetProxyPosition(x, y);

					collisionProxies[proxyIndex] = proxy;

					soldierGrid.AddProxy(proxy, proxy.proxyPosition, Radius, proxyInfo);
				}
			}
		}

		internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid)
		{
			// Returns quietly if proxies were never created; the array is not cleared afterwards.
			if (collisionProxies == null)
			{
				return;
			}

			for (int i = 0; i < collisionProxies.Length; ++i)
			{
				soldierGrid.RemoveProxy(collisionProxies[i], collisionProxies[i].proxyPosition, Radius);
			}
		}

		internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking)
		{
			// Only the packed proxyInfo changes here. Old and new positions passed to UpdateProxy
			// are the same, so proxies stay where they are and are just re-registered with the new
			// blocking flag.
			if (blocking != newBlocking)
			{
				blocking = newBlocking;

				proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);

				for (int i = 0; i < collisionProxies.Length; ++i)
				{
					soldierGrid.UpdateProxy(collisionProxies[i], collisionProxies[i].proxyPosition,
						collisionProxies[i].proxyPosition, Radius, proxyInfo);
				}
			}
		}


		internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing)
		{
			// Returns false at the first proxy whose candidate position hits an enemy or blocker,
			// so all 12 positions are tested only when the spot is clear.
			for (int x = 0; x < numProxiesWide; ++x)
			{
				for (int y = 0; y < numProxiesLong; ++y)
				{
					// The current Position is taken off the proxy position and the offset is turned
					// from the current Facing to testFacing before testPos is added.
					Vector2 proxyPos = GameUtils.RotateAboutOrigin2DDegrees(GetProxyPosition(x, y) - Position, Facing - testFacing);
					proxyPos += testPos;

					CollidableItem collidingSoldier = soldierGrid.GetCollidingEnemyOrBlocker(this, proxyPos, Radius, true);

					if (collidingSoldier != null)
					{
						return false;
					}
				}
			}

			return true;
		}

		internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos)
		{
			// The old location comes from each proxy's stored proxyPosition, so the grid always
			// moves a proxy from where it was last registered to where the current Position and
			// Facing put it.
			for (int x = 0; x < numProxiesWide; ++x)
			{
				for (int y = 0; y < numProxiesLong; ++y)
				{
					int proxyIndex = y * numProxiesWide + x;

					Vector2 oldProxyPosition = collisionProxies[proxyIndex].proxyPosition;
					Vector2 newProxyPosition = GetProxyPosition(x, y);

					collisionProxies[proxyIndex].proxyPosition = newProxyPosition;

					//note that the radius is the squad radius (chance to colide), not the radius used for charging
					soldierGrid.UpdateProxy(collisionProxies[proxyIndex], oldProxyPosition, newProxyPosition,
						Radius, proxyInfo);
				}
			}
		}

		//takes a proxy coords and returns the corresponding position in the game
		Vector2 GetProxyPosition(int x, int y)
		{
			//everything relative to the origin
			float localZ = proxySeparation * (numProxiesLong - 1 - y);
			// Worked example with 3 wide and 4 long: x = 0, y = 0 gives localX = -1.2 and localZ =
			// 3.6 (front-left); x = 2, y = 3 gives localX = 1.2 and localZ = 0 (back-right, level
			// with Position). The offset is then rotated by -Facing and moved to Position.
			float localX = proxySeparation * x - proxySeparation * (numProxiesWide - 1) / 2;

			Vector2 localPos = new Vector2(localX, localZ);

			//rotate and translate
			localPos = GameUtils.RotateAboutOrigin2DDegrees(localPos, -Facing);
			localPos += Position;

			return localPos;
		}

		//get via linear interpolation the actual front of the units
		//because we might have a weirdly wide unit, where there are 2 foremost points
		Vector2 GetCenterFrontPos()
		{
			// The first numProxiesWide entries are the front row. With an odd width the middle one
			// is the centre front (index 1 for width 3); with an even width the two middle proxies
			// are averaged.
			if ((numProxiesWide & 1) == 1)
			{
				return collisionProxies[numProxiesWide / 2].proxyPosition;
			}
			else
			{
				Vector2 front1 = collisionProxies[numProxiesWide / 2 - 1].proxyPosition;
				Vector2 front2 = collisionProxies[numProxiesWide / 2].proxyPosition;
                return (front1 + front2) * 0.5f;
			}
		}

		/// <summary>
		/// The probe is the centre-front proxy's position plus one unit toward pos2, checked with
		/// radius 0.5. An even width has no centre proxy, so it always returns null.
		/// </summary>
		protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf)
		{
			//get the unit vector in the direction we are going in
			Vector2 direction = pos2 - Position;
			direction.Normalize();

			//if there is an odd number of elements, then the centre will have an element
			if ((numProxiesWide & 1) == 1)
			{
				ElementCollisionProxy centreProxy = collisionProxies[numProxiesWide / 2];

				Vector2 pFront = centreProxy.proxyPosition + direction;

				//look up a bit - this avoids initial clumping
				var collidingSoldier = soldierGrid.GetCollidingEnemyOrBlocker(centreProxy, pFront, 0.5f, true);

				return collidingSoldier;
			}

			return null;
		}

		protected override bool HitEnemyWhileMoving(ElementController hitElement)
		{
			// Only moving, non-static SoldierController targets take part in the charge-impact
			// roll. Naval targets return true straight away. Falling-back targets, an off-map
			// square and terrain this weapon class cannot charge on all return false. Other hit
			// elements go directly to the attack-target step.
			if (hitElement is SoldierController && !hitElement.Unit.UnitType.IsStaticInBattle)
			{
				if (hitElement.Unit.UnitType.IsNaval)
				{
					return true;
				}

				//charge through fleeing soldiers
				if (hitElement.Action == ElementAction.FallingBack)
				{
					return false;
				}

				SPos terrainSquare = SMap.WorldToSquare(Position.x, Position.y);

				if (!SMap.Current.OnMap(terrainSquare))
				{
					return false;
				}

				TerrainType ourTerrain = SMap.Current.GetTerrain(terrainSquare);
				//ensure that cavalry can charge on this terrain
				CombatRules.TerrainCombatEffectsClass terrainCombatClass = Element.WeaponClass.TerrainCombatClass;

				if (!terrainCombatClass.CanCharge(ourTerrain))
				{
					return false;
				}

				//velocity testing - see if we actually hit with an impact
				if (Action == ElementAction.Moving && currentSpriteAnim == SpriteAnim.Run)
				{
					//pick out the front of the unit - the person that will hit first
					Vector2 hitLoc = GetCenterFrontPos();

					//roughly speaking - charge success chance is attack skill / defence skill
					float killChance = CombatRules.CalcBasicKillChance(Element, hitElement.Element);

					killChance *= CombatRules.CavalryChargeImpactModifier;

                    DirBits attackDirection = ElementHelper.GetAttackDirectionRelativeToDefender(this, hitElement);
					killChance *= KillChanceSituatuinAdjustments(hitElement, attackDirection);
					killChance *= CombatRules.KillChanceAdjustmentsForUnits(Unit, hitElement.Unit);
					killChance *= CombatRules.KillChanceModifierForElementTypes(Element, Unit.OwningPlayer,
						hitElement.Element, hitElement.Unit.OwningPlayer);

					// The product becomes a percentage and is compared with rand from
					// FastRandom.Range(100). For example, a final killChance of 0.3 becomes 30:
					// rand below 30 kills, and rand from 30 up to 30 + knockBackChance knocks
					// back.
					killChance *= 100f;

					// The knock-back chance is scaled from the percentage kill chance and then
					// capped at MaxCavalryImpactKnockBackChance.
					float knockBackChance = CombatRules.CavalryImpactKnockBackChance * killChance;

					if (knockBackChance > CombatRules.MaxCavalryImpactKnockBackChance)
					{
						knockBackChance = CombatRules.MaxCavalryImpactKnockBackChance;
					}

					int rand = FastRandom.Range(100, ref randomSeed);

					if (rand < killChance)
					{
						// After a kill or a knock-back the method returns false without setting an
						// attack target.
						hitElement.BeginDyingImmediately((Vector3)hitLoc, true);
						Unit.NotifyMadeKill(hitElement, true);
                        ElementHelper.PlayDeathSound(hitElement, 0.2f);
						return false;
					}
					else if (rand < killChance + knockBackChance)
					{
						hitElement.BeginFallBack(true);
						return false;
					}
				}
			}

			// The target is changed only when it differs, so repeated hits on the current target
			// do not reset it.
			if (attackTarget != hitElement)
			{
				SetNewAttackTarget(hitElement, true);
			}

			return true;
		}

		protected override void SetIdleAnimation(bool startingIdle)
		{
			// dist is a squared distance, so the threshold of 10 is about 3.16 world units from
			// the camera; beyond that only the first frame of the idle pose is shown.
			Vector3 cameraPos = CameraController.CameraTransform.position;
			float dist = (cameraPos - Pos3).sqrMagnitude;

			AnimMode animMode;
			if (dist > 10f)
			{
				animMode = AnimMode.FirstFrame;
			}
			else
			{
				animMode = AnimMode.Once;
			}

			//find the longest sequence they can do
			float time = 0f;

			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				float move = FastRandom.NextFloat(ref randomSeed);
				CoreAnimation idleAnims = Element.Actors[i].GetAnimSet(actorConfigs[i]).IdlePose;

				// On startingIdle, or with 80% chance when the actor is not already on its idle
				// pose, the idle pose is played repeatedly. An actor already on the pose always
				// switches to a random Idle variant instead.
				if (startingIdle || (move < 0.8f
					&& CurrentAnims[i] != idleAnims))
				{
					CurrentAnims[i] = idleAnims;
					CurrentAnimModes[i] = animMode;

					//guess some number between 1 and 8 for the number of times
					uint repetitions = 1 + FastRandom.Next(ref randomSeed) % 8;

					float animTime = repetitions * idleAnims.Duration;

					if (animTime > time)
						time = animTime;

					if (Avatar != null)
					{
						VehicleAvatar avatar = Avatar as VehicleAvatar;
						
						avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
					}
				}
				else
				{
					CoreAnimation animation = ChooseRandomAnim(Element.Actors[i], AnimAction.Idle, actorConfigs[i]);

					CurrentAnims[i] = animation;
					CurrentAnimModes[i] = AnimMode.Once;

					if (animation.Duration > time)
						time = animation.Duration;

					if (Avatar != null)
					{
						VehicleAvatar avatar = Avatar as VehicleAvatar;
						
						avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
						ElementHelper.PlaySoundForAnim(Avatar, CurrentAnims[i]);
					}
				}
			}

			// The wait lasts as long as the longest per-actor idle chosen above, so no actor is
			// cut short.
			posController.BeginWait(time, Position, Facing);

			if (Avatar != null)
			{
				SetSpriteAnimation(SpriteAnim.AtEase);

				StopMovementSound();
			}
		}

		internal override void BeginLocomotion(AnimAction speed)
		{
			// Each actor gets its own best looping movement animation for the speed; the sound is
			// restarted only when the speed differs from the one currently sounding.
			base.BeginLocomotion(speed);

			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				CoreAnimation movementAnim = GetBestMovementAnim(Element.Actors[i], speed, actorConfigs[i]);
				CurrentAnims[i] = movementAnim;
				CurrentAnimModes[i] = AnimMode.Loop;
			}

			if (Avatar != null)
			{
				VehicleAvatar avatar = Avatar as VehicleAvatar;
				for (int i = 0; i < Element.Actors.Count; i++)
				{
					avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
				}
			}

			if (speed != soundSpeed)
			{
				StartMovementSound(speed);
			}
		}

		/// <summary>
		/// The time output is always 0; only the animation and its mode come from stored state.
		/// </summary>
		public CoreAnimation GetCurrentAnimation(int actorIndex, out AnimMode mode, out float time)
		{
			mode = CurrentAnimModes[actorIndex];
			time = 0;//not needed as of now
			
			return CurrentAnims[actorIndex];
		}

		//chooses a random anim, suitable for the action, playable by all actors then sets it and returns
		protected override void SetAnimation(AnimAction action, AnimMode mode)
		{
			CoreAnimation longestAnim = null;

			// One random number is shared by all actors, so each actor takes index random % its
			// own count. For example, random 7 picks index 1 from 3 choices and index 1 from 2
			// choices.
			uint random = FastRandom.Next(ref randomSeed);

			//make them all play a sequence
			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				AnimSet animSet = Element.Actors[i].GetAnimSet(actorConfigs[i]);

				if (animSet.AnimationChoices[(int)action] != null)
				{
					long changeAnim = random % animSet.AnimationChoices[(int)action].Count;

					CoreAnimation animation = animSet.AnimationChoices[(int)action][(int)changeAnim];
					CurrentAnims[i] = animation;
					CurrentAnimModes[i] = mode;

					if (longestAnim == null || animation.Duration > longestAnim.Duration)
					{
						longestAnim = animation;
					}
				}
				else
				{
					// Actors with no choices for the action hold their idle pose's first frame and
					// do not count toward the longest animation. If no actor has choices,
					// posController is not started.
					CoreAnimation idleAnim = animSet.IdlePose;
					CurrentAnims[i] = idleAnim;
					CurrentAnimModes[i] = AnimMode.FirstFrame;
				}
			}

			if (Avatar != null)
			{
				VehicleAvatar avatar = Avatar as VehicleAvatar;
				for (int i = 0; i < Element.Actors.Count; ++i)
				{
					avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
				}
			}

			SetSpriteAnimation(action);

			if (longestAnim != null)
			{
				posController.BeginAnimation(longestAnim, Position, Facing);
			}

			StopMovementSound();
		}

		//chooses a random anim, suitable for the action, playable by all actors then sets it and returns
		protected override CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack)
		{
			// highAttack is always false. The target offset is rotated by Facing, so x >= 0 means
			// the target is on the right and is answered by FightingCrew[1], otherwise by
			// FightingCrew[0].
			highAttack = false;
			CoreAnimation longestAnim = null;

			Vector2 difference = target.Position - Position;
			difference = GameUtils.RotateAboutPoint2DDegrees(difference, Vector2.zero, Facing);

			bool attackRight = difference.x >= 0;

			int etcSize = Element.FightingCrew.Length;

			if (attackRight)
			{
				if (etcSize > 1)
				{
					Actor crew = Element.FightingCrew[1];
					int crewIndexInElement = crew.Index;

					longestAnim = GetRandomAttackAction(crewIndexInElement);
				}
			}
			else
			{
				if (etcSize > 0)
				{
					Actor crew = Element.FightingCrew[0];
					int crewIndexInElement = crew.Index;

					longestAnim = GetRandomAttackAction(crewIndexInElement);
				}
			}

			// If the needed crew member is missing or has no attack choice, actor 0's default idle
			// pose is used, so a non-null animation is always returned.
			if (longestAnim == null)
			{
				longestAnim = Element.Actors[0].GetDefaultAnimSet().IdlePose;
			}

			posController.BeginAnimation(longestAnim, Position, Facing);
			StopMovementSound();
			return longestAnim;
		}


		/// <summary>
		/// Always returns null for every action.
		/// </summary>
		public override CoreAnimation GetBlockAnim(AnimAction ac)
		{
			return null;
		}

		//chooses a random anim, suitable for the action, playable by all actors then sets it and returns
		protected override void SetDieAnimation(Vector2 killedFrom)
		{
			// The killer's offset is rotated into the element's frame. Draught-role actors fall
			// left when the killer is on the +x side and right otherwise; every other actor falls
			// back. The sprite animation follows the Draught choice.
			Vector2 substracted = killedFrom - Position;
			substracted = GameUtils.RotateAboutPoint2DDegrees(substracted, Vector2.zero, Facing);

			AnimAction actionBack = AnimAction.DieBack;
			AnimAction actionRight = AnimAction.DieBack;

			if (substracted.x > 0)
			{
				actionRight = AnimAction.DieLeft;
			}
			else
			{
				actionRight = AnimAction.DieRight;
			}

			CoreAnimation longestAnim = null;

			uint random = FastRandom.Next(ref randomSeed);

			//make them all play a sequence
			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				AnimSet animSet = Element.Actors[i].GetAnimSet(actorConfigs[i]);
				AnimAction choosedAction =
					Element.Actors[i].Role == ActorRole.Draught ? actionRight : actionBack;

				CoreAnimation dieAnim = animSet.Animations[(int)choosedAction];

				// Every actor's anim set must have the chosen die animation; the assert reports
				// the model and action when it does not.
				MyDebug.Assert(dieAnim != null, "Attempting to set null anim for die action. Model " + Element.Actors[i].Model.ID + " " + choosedAction);

				CurrentAnims[i] = dieAnim;
				CurrentAnimModes[i] = AnimMode.Once;

				if (longestAnim == null || dieAnim.Duration > longestAnim.Duration)
				{
					longestAnim = dieAnim;
				}
			}

			if (Avatar != null)
			{
				VehicleAvatar avatar = Avatar as VehicleAvatar;
				for (int i = 0; i < Element.Actors.Count; ++i)
				{
					avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
				}
			}
			SetSpriteAnimation(actionRight);

			if (longestAnim != null)
			{
				posController.BeginAnimation(longestAnim, Position, Facing);
			}
			StopMovementSound();
		}

		protected override void SetActionAndConfig(ElementAction newAc)
		{
			//default back to default unless new action has configuration
			if (_action == newAc)
			{
				return;
			}

			_action = newAc;

			// Configuration.Num means no element-wide config, and each non-crew actor then falls
			// back to its model's DefaultConfig.
			Configuration newConfig = Configuration.Num;

			Configuration specialConfig = ElementHelper.SpecialConfigForAction(newAc);

			if (specialConfig != Configuration.Num)
			{
				newConfig = specialConfig;
			}
			else
			{
				// Without a special config, only Idle on a unit that guards on idle forces Melee.
				if (ElementHelper.UseDefaultActionForConfig(newAc) && newAc == ElementAction.Idle)
				{
					if (Unit.GuardOnIdle())
					{
						newConfig = Configuration.Melee;
					}
				}
			}

			VehicleAvatar avatar = Avatar as VehicleAvatar;

			for (int i = 0; i < actorConfigs.Length; ++i)
			{
				if (crewControllers[i] == null)
				{
					Configuration actorConfig = newConfig;

					if (actorConfig == Configuration.Num)
					{
						actorConfig = Element.Actors[i].Model.DefaultConfig;
					}

					if (actorConfigs[i] != actorConfig)
					{
						actorConfigs[i] = actorConfig;
						if (avatar != null)
						{
							avatar.SetConfig(i, actorConfig);
						}
					}
				}
				else
				{

					CrewControllerBase crew = crewControllers[i];

					// A crew busy with an action the new one does not override keeps its action
					// and config.
					if (!crew.NewActionOverridesCurrent(newAc))
					{
						continue;
					}

					bool changed = crew.SetRiderActionAndConfig(newAc);
					if (changed && avatar != null)
					{
						// The crew controller has already written the new config into
						// actorConfigs[i], so the avatar is given that entry.
						avatar.SetConfig(i, actorConfigs[i]);
					}
				}
			}
		}

		protected override void SetElementConfig(Configuration newConfig)
		{
			VehicleAvatar avatar = null;
			if (Avatar != null)
			{
				avatar = Avatar as VehicleAvatar;
			}

			for (int i = 0; i < actorConfigs.Length; ++i)
			{
				// Unlike SetActionAndConfig, this forces the config on every actor, crew actors
				// included, bypassing their controllers.
				if (actorConfigs[i] != newConfig)
				{
					actorConfigs[i] = newConfig;
					if (Avatar != null)
					{
						avatar.SetConfig(i, newConfig);
					}
				}
			}
		}

		protected override void SetDefaultElementConfig()
		{
			VehicleAvatar avatar = null;
			if (Avatar != null)
			{
				avatar = Avatar as VehicleAvatar;
			}

			for (int i = 0; i < actorConfigs.Length; ++i)
			{
				// Each actor returns to its own model's default, which can differ between actors.
				Configuration defaultConfig = Element.Actors[i].Model.DefaultConfig;
				if (actorConfigs[i] != defaultConfig)
				{
					actorConfigs[i] = defaultConfig;
					if (Avatar != null)
					{
						avatar.SetConfig(i, defaultConfig);
					}
				}
			}
		}

		//only used in a couple of places where we need to access a single configuration
		protected override Configuration GetBaseActorConfig()
		{
			// Actor 0's config stands for the whole element wherever only one config is asked for.
			return actorConfigs[0];
		}

		protected override bool KnockBackAllowed()
		{
			// This element is never knocked back or stepped back.
			return false;
		}

		protected override bool StepBackAllowed()
		{
			return false;
		}

		protected override void ReactToNonFatalAttack(ElementController striker,
			bool highAttack, DirBits direction, CoreAnimation hitAnim)
		{
			//vehicles do not react to non-fatal attacks
		}

		//chooses a random anim, suitable for the action, playable by all actors then sets it and returns
		CoreAnimation GetRandomAttackAction(int attackingCrewIndex)
		{
			CoreAnimation pose = null;
			Actor crewActor = Element.Actors[attackingCrewIndex];

			// Candidates come from the actor's Melee anim set. If it can do neither AttackRight
			// nor ChopRight, the method returns null and changes nothing.
			List<AnimAction> choices = new List<AnimAction>(2);

			AnimSet set = crewActor.GetAnimSet(Configuration.Melee);

			if (set.CanDo(AnimAction.AttackRight))
			{
				choices.Add(AnimAction.AttackRight);
			}
			if (set.CanDo(AnimAction.ChopRight))
			{
				choices.Add(AnimAction.ChopRight);
			}

			if (choices.Count > 0)
			{
				int randomIndex = FastRandom.Range(choices.Count, ref randomSeed);
				AnimAction action = choices[randomIndex];

				// decide which variation to use
				uint variation = FastRandom.Next(ref randomSeed);


				// fetch the correct animation to use
				pose = GetActionAnimOrIdle(Element.Actors[attackingCrewIndex],
				                           action, variation, Configuration.Melee);

				VehicleAvatar avatar = Avatar as VehicleAvatar;

				// A crew actor switches through its controller into the Fight action; any other
				// actor gets Melee written directly into its config.
				if (crewControllers[attackingCrewIndex] != null)
				{
					crewControllers[attackingCrewIndex].SetActionAndConfig(ElementAction.Fight);
				}
				else
				{
					actorConfigs[attackingCrewIndex] = Configuration.Melee;
					if (avatar != null)
					{
						avatar.SetConfig(attackingCrewIndex, Configuration.Melee);
					}
				}

				CurrentAnims[attackingCrewIndex] = pose;
				CurrentAnimModes[attackingCrewIndex] = AnimMode.Once;

				if (avatar != null)
				{
					avatar.PlayAnimation(attackingCrewIndex, pose, AnimMode.Once);
				}
			}

			return pose;
		}

		public override void UpdateSound()
		{
			// The movement sound is moved to the element's position each sound update.
			base.UpdateSound();

			if (movementSound != null)
			{
				movementSound.Pos = Pos3;
			}
		}

		void StopMovementSound()
		{
			if (movementSound != null)
			{
				// Resetting soundSpeed to Num makes the next StartMovementSound create a new sound
				// even for the previous speed.
				SoundHelper.RemoveDynamicSoundElement(this);
				DynamicSoundSource.Remove(movementSound);
				movementSound = null;
				soundSpeed = AnimAction.Num;
			}
		}

		void StartMovementSound(AnimAction speed)
		{
			// Asking again for the speed already sounding does nothing.
			if (movementSound != null)
			{
				if (speed == soundSpeed)
				{
					return;
				}
			}

			string soundName = SoundHelper.GetVehicleSoundName(Element, speed);

			// If no sound name exists for this speed, any current sound keeps playing and
			// soundSpeed is left as it was.
			if (soundName != null)
			{
				bool newSound = true;
				if (movementSound != null)
				{
					newSound = false;
					DynamicSoundSource.Remove(movementSound);
				}
				movementSound = DynamicSoundSource.Create(soundName, Pos3, true);
				soundSpeed = speed;

				// The element is registered with SoundHelper only when no sound was playing
				// before. Replacing a sound keeps the existing registration, which
				// StopMovementSound removes.
				if (newSound)
				{
					SoundHelper.AddDynamicSoundElement(this);
				}
			}
		}

		protected override void SetActionTestAnimation(AnimAction ac, uint variation)
		{
			for (int i = 0; i < Element.Actors.Count; ++i)
			{
				CoreAnimation animation = GetActionAnimOrIdle(Element.Actors[i], ac, variation, actorConfigs[i]);
				CurrentAnims[i] = animation;
				CurrentAnimModes[i] = AnimMode.Once;
			}

			if (Avatar != null)
			{
				VehicleAvatar avatar = Avatar as VehicleAvatar;
				for (int i = 0; i < Element.Actors.Count; ++i)
				{
					avatar.PlayAnimation(i, CurrentAnims[i], CurrentAnimModes[i]);
				}
			}

			// posController follows actor 0's animation, not the longest one as in SetAnimation.
			posController.BeginAnimation(CurrentAnims[0], Position, Facing);
		}

		/// <summary>
		/// Drives one RiderShooter actor. It reads and writes the parent's actorConfigs,
		/// CurrentAnims and CurrentAnimModes at actorIndex and draws from the parent's randomSeed,
		/// so its draws interleave with the parent's.
		/// </summary>
		class ArcherCrewController : CrewControllerBase
		{
			VehicleController vhController;
			Projectile crewProjectile;

			public ArcherCrewController(VehicleController vc, int crewIdx) : base(vc)
			{
				vhController = vc;
				actorIndex = crewIdx;
			}

			public override Projectile Projectile
			{
				get { return crewProjectile; }
				set { crewProjectile = value; }
			}

			public override float GetRandomFloat()
			{
				return FastRandom.NextFloat(ref vhController.randomSeed);
			}

			public override void SetActionAndConfig(ElementAction newAc)
			{
				// The avatar is updated only when the config actually changed, using the value
				// SetRiderActionAndConfig stored in the parent's array.
				bool changed = SetRiderActionAndConfig(newAc);

				if (changed && vhController.Avatar != null)
				{
					if (vhController.Avatar != null && changed)
					{
						VehicleAvatar avatar = vhController.Avatar as VehicleAvatar;
						avatar.SetConfig(actorIndex, vhController.actorConfigs[actorIndex]);
					}
				}
			}

			public override bool SetRiderActionAndConfig(ElementAction newAc)
			{
				bool configChanged = false;
				Configuration specialConfig = ElementHelper.SpecialConfigForAction(newAc);

				//no matter what - if we're not shooting - release the projectile
				if (crewProjectile != null && newAc != ElementAction.Firing && newAc != ElementAction.Reloading)
				{
					ProjectileManager.Free(crewProjectile);
					crewProjectile = null;
				}

				if (specialConfig != Configuration.Num)
				{
					if (vhController.actorConfigs[actorIndex] != specialConfig)
					{
						vhController.actorConfigs[actorIndex] = specialConfig;
						configChanged = true;
					}
				}
				else
				{
					// Actions with neither a special config nor default-config use leave this
					// actor's config unchanged, but riderAction is still updated.
					if (ElementHelper.UseDefaultActionForConfig(newAc))
					{
						Configuration config;

						if (newAc == ElementAction.Idle && vhController.Unit.GuardOnIdle())
						{
							config = Configuration.Melee;
						}
						else
						{
							// The fallback is the default config of Element.Soldier's model, not
							// the model of this crew actor.
							config = elController.Element.Soldier.Model.DefaultConfig;
						}

						if (vhController.actorConfigs[actorIndex] != config)
						{
							vhController.actorConfigs[actorIndex] = config;
							configChanged = true;
						}
					}
				}

				// riderAction and the OnNewActionOrConfig notification run whether or not the
				// config changed; the return value reports only a config change.
				riderAction = newAc;

				OnNewActionOrConfig(riderAction);

				return configChanged;
			}



			protected override void SetCrewAnim(AnimAction action, AnimMode mode)
			{
				// The draw advances the shared seed, but the variation passed is actorIndex, so a
				// given actor gets the same variant each time for a given action and config.
				uint random = FastRandom.Next(ref vhController.randomSeed);
				vhController.CurrentAnims[actorIndex] = GetActionAnimOrIdle(vhController.Element.Actors[actorIndex],
					action, (uint)actorIndex, vhController.actorConfigs[actorIndex]);
				vhController.CurrentAnimModes[actorIndex] = mode;

				if (elController.Avatar != null)
				{
					VehicleAvatar avatar = elController.Avatar as VehicleAvatar;
					avatar.PlayAnimation(actorIndex, vhController.CurrentAnims[actorIndex], mode);
				}
				// The crew's own animation controller is started at the element's position and
				// facing, alongside the element's posController.
				crewAnimationController.BeginAnimation(vhController.CurrentAnims[actorIndex],
					vhController.Position, vhController.Facing);
			}

			protected override void SetProceduralAnimControllerOnAvatar(ProceduralAnimationControllerBase animator)
			{
				// The procedural animator is attached only to this crew actor's slot on the
				// avatar.
				VehicleAvatar avatar = elController.Avatar as VehicleAvatar;
				avatar.SetProceduralAnimController(actorIndex, animator);
			}

			protected override AnimAction GetFiringAnim(Vector3 targetPos)
			{
				// The firing and reload animations are fixed and do not depend on the target
				// position.
				return AnimAction.Fire;
			}

			protected override AnimAction GetReloadAnim(Vector3 targetPos)
			{
				return AnimAction.Reload;
			}

			protected override void UpdateProcAnimConstraints()
			{
				if (FaceTargetAnimator == null)
					return;

				// These limits are reapplied on each call once a face-target animator exists; the
				// resting facing of -45 lies inside the -135 to 60 range.
				FaceTargetAnimator.AnimFacing = -45;
				FaceTargetAnimator.MaxFacing = 60;
				FaceTargetAnimator.MinFacing = -135;
			}
		}
	}
}
