/*
 * Drives one soldier element's animation, avatar and collision proxy during a battle. Each
 * animation method picks a clip from the element's anim set for the current config and stores it
 * in currentAnim. It plays the clip on the avatar only if one exists, and also hands it to
 * posController so timing keeps running without a visible avatar. The avatar's sprite page is
 * keyed by unit type, element index and the controlling player's color set. In the soldier grid
 * the element's proxy carries a packed info value, which is rebuilt whenever the blocking flag
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.Sound;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.CoreGame.ElementControl
{
  ///<summary>
  /// Animation control side of UnitElement, in the battle context
  ///</summary>
  internal class SoldierController : ElementController
  {
    // battle grid systems
    protected bool blocking;
    /// <summary>
    /// Packed proxy data built from alliance, blocking flag and radius; cached so grid moves can
    /// reuse it without rebuilding.
    /// </summary>
    protected uint proxyInfo;

    protected CoreAnimation currentAnim;
    /// <summary>
    /// Model configuration that every anim-set lookup here uses; changed only through
    /// SetElementConfig.
    /// </summary>
    protected SoldierModel.Configuration config;

    public SoldierController(GameUnit gu, UnitType.Element et, int index) : base(gu, et, index)
    {
      // Starts from the model's default configuration, the same value SetDefaultElementConfig
      // restores.
      config = et.Soldier.Model.DefaultConfig;
      circularProxy = true;
    }

    internal override void CreateAvatar(SoldierSpriteManager.StackSpriteHolder ssh, int spriteIndex)
    {
      int symbolSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      // The page request uses three keys, and ReleaseAvatar and PromptRerequestSpritePage use the
      // same three.
      int spritePage = SoldierSpriteManager.RequestSpritePage(Unit.UnitType, Element.Index, symbolSet, 1);
      Avatar = SoldierAvatar.Allocate(ssh, spriteIndex, spritePage, config, Element, Index);

      Avatar.SetPosition(Pos3);
      Avatar.SetFacing(Facing);
      Avatar.SetSpriteAnimation(currentSpriteAnim);

      // Brings the graphical position in line with the logical one before any animation is played.
      posController.SetGraphicalPosFromLogical();

      // need to update to anim here; unit created in middle of existing animation
      if (currentAnim != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        // A clip already in progress is always resumed looping, whatever mode it was first started
        // with.
        sa.PlayAnimation(currentAnim, AnimMode.Loop);
      }
      BeginDustIfActionRequiresIt();
    }

    internal override void ReleaseAvatar()
    {
      int symbolSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      // Releases with the same unit type, element index and color set index that CreateAvatar
      // requested the page with.
      SoldierAvatar.Release(Avatar, Unit.UnitType, Element.Index, symbolSet);
      base.ReleaseAvatar();
    }

    internal override void PromptRerequestSpritePage(SoldierSpriteManager.FrameContents req)
    {
      int symbolSet = Unit.ControllingPlayer.SymbolSet.ColorSetIndex;
      // Only a request whose unit type, element index and symbol set match this element is
      // retried; all others are ignored.
      if(req.Matches(Unit.UnitType, Element.Index, symbolSet))
      {
        // only one we care about, try again
        int spritePage = SoldierSpriteManager.RequestSpritePage(req.unitType, req.elementIndex, req.symbolIndex, 1);
        // A zero page means the retry got no page; it is logged to both the default and "Units"
        // channels, and the avatar keeps its current page.
        if (spritePage == 0)
        {
          MyDebug.Error("Page prompted for, but not allocated " + req);
          MyDebug.Error("Units", "Page prompted for, but not allocated " + req);
        }
        else
          Avatar.ChangeSpritePage(spritePage);
      }
    }

    public override CoreAnimation GetBaseActorAnimation()
    {
      return currentAnim;
    }

    // collision system flags
    internal override void CreateCollisionProxy(SoldierGridManager soldierGrid)
    {
      // A new proxy always starts non-blocking; UpdateCollisionProxy flips it later.
      blocking = false;
      proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);
      soldierGrid.AddProxy(this, Position, Radius, proxyInfo);
    }
    internal override void RemoveCollisionProxy(SoldierGridManager soldierGrid)
    {
      soldierGrid.RemoveProxy(this, Position, Radius);            // pos used to locate grid
    }
    internal override void UpdateCollisionProxy(SoldierGridManager soldierGrid, bool newBlocking)
    {
      // Rebuilds the proxy info only on a real change; the same position is passed as old and new,
      // so the proxy stays in place.
      if (blocking != newBlocking)
      {
        blocking = newBlocking;
        proxyInfo = ProxyHolder.CreateConstantElementProxyInfo(Unit.BattleAlliance, blocking, Radius);
        soldierGrid.UpdateProxy(this, Position, Position, Radius, proxyInfo);
      }
    }
    internal override bool IsPositionClear(SoldierGridManager soldierGrid, Vector2 testPos, float testFacing)
    {
      // The test is a circle of this element's radius at testPos; testFacing plays no part.
      CollidableItem hit = soldierGrid.GetCollidingEnemyOrBlocker(this, testPos, Radius, true);
      return (hit == null);
    }

    // plus grid maintenance
    internal override void UpdateSoldierGrid(SoldierGridManager soldierGrid, Vector2 oldPos)
    {
      // oldPos finds the proxy's current grid slot, and the cached proxyInfo is reused at the new
      // Position.
      soldierGrid.UpdateProxy(this, oldPos, Position, Radius, proxyInfo);
    }


    // animation controllers
    protected override void SetIdleAnimation(bool startingIdle)
    {
      MyDebug.Assert(!StillMovingLogically, "Soldiers", "Idle started while still moving logically");

      CoreAnimation baseIdle = Element.Soldier.GetAnimSet(config).IdlePose;

      float rand = Neutronium.FastRandom.NextFloat(ref randomSeed);

      // A starting idle always takes the base pose. Otherwise, if the base pose is not already
      // playing, an 80% roll returns to it. Example: rand 0.5 while a random idle clip plays gives
      // the base pose. If the base pose is already current, a random clip is chosen whatever the
      // roll.
      if ((startingIdle) || ((rand < 0.8f) && (currentAnim != baseIdle)))
      {
        // Start the pose (if interrupting, this seems more normal)
        currentAnim = baseIdle;

        // Wait 1-8 x anim time
        uint multiplier = 1 + Neutronium.FastRandom.Next(ref randomSeed) % 8;    // 1,2,3,4,5,6,7,8
        float wait = ((float)multiplier) * baseIdle.Duration;
        
        // The wait, not the clip, sets how long this idle lasts, so the pose can loop several
        // times.
        posController.BeginWait(wait, Position, Facing);

        if (Avatar != null)
        {
          Vector3 camPos = CameraController.CameraTransform.position;
          float sqTotalCamDistance = (camPos - Pos3).sqrMagnitude;

          // Too far away becomes non-looping to save us some CPU
          AnimMode mode = (sqTotalCamDistance > 10f) ? AnimMode.Once : AnimMode.Loop;
          SoldierAvatar sa = Avatar as SoldierAvatar;
          SetSpriteAnimation(AnimSet.SpriteAnim.AtEase);
          sa.PlayAnimation(currentAnim, mode);
        }
      }
      else  // Else play a random animation...
      {
        // A random idle clip plays once with its sound, and posController times it by that clip's
        // length.
        currentAnim = ChooseRandomAnim(Element.Soldier, AnimSet.AnimAction.Idle, config);

        if (Avatar != null)
        {
          SoldierAvatar sa = Avatar as SoldierAvatar;
          Avatar.SetSpriteAnimation(AnimSet.SpriteAnim.AtEase);
          sa.PlayAnimation(currentAnim, AnimMode.Once);

          ElementHelper.PlaySoundForAnim(Avatar, currentAnim);
        }

        // Now inform anim system what we want to play
        posController.BeginAnimation(currentAnim, Position, Facing);
      }
    }

    internal override void BeginLocomotion(AnimSet.AnimAction speed)
    {
      // Base locomotion runs first, then the clip is chosen by the requested speed and played
      // looping.
      base.BeginLocomotion(speed);

      currentAnim = GetBestMovementAnim(Element.Soldier, speed, config);

      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        sa.PlayAnimation(currentAnim, AnimMode.Loop);
      }
    }

    protected override void SetAnimation(AnimSet.AnimAction action, AnimMode mode)
    {
      // One random value is drawn per call and passed to pick a variation of the action's clip.
      uint random = Neutronium.FastRandom.Next(ref randomSeed);

      currentAnim = GetActionAnimOrIdle(Element.Soldier, action, random, config);

      SetSpriteAnimation(action);

      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        sa.PlayAnimation(currentAnim, mode);
      }

      posController.BeginAnimation(currentAnim, Position, Facing);
    }

    protected override CoreAnimation SetAttackAnimation(ElementController target, out bool highAttack)
    {
      highAttack = false;

      // Bitmask of the sides (center, left, right) from which this element may strike the target,
      // given its position and facing.
      AttackDirs allowed = GetAllowedAttackDirs(target, Position, Facing);
      AnimSet animSet = Element.Soldier.GetAnimSet(config);

      // Look for applicable attacks only
      List<AnimSet.AnimAction> possibles = new List<AnimSet.AnimAction>(6);
      if ((allowed & AttackDirs.Center) != 0)
      {
        if (animSet.CanDo(AnimSet.AnimAction.AttackCenter)) { possibles.Add(AnimSet.AnimAction.AttackCenter); }
        if (animSet.CanDo(AnimSet.AnimAction.ChopCenter)) { possibles.Add(AnimSet.AnimAction.ChopCenter); }
      }
      if ((allowed & AttackDirs.Left) != 0)
      {
        if (animSet.CanDo(AnimSet.AnimAction.AttackLeft)) { possibles.Add(AnimSet.AnimAction.AttackLeft); }
        if (animSet.CanDo(AnimSet.AnimAction.ChopLeft)) { possibles.Add(AnimSet.AnimAction.ChopLeft); }
      }
      if ((allowed & AttackDirs.Right) != 0)
      {
        if (animSet.CanDo(AnimSet.AnimAction.AttackRight)) { possibles.Add(AnimSet.AnimAction.AttackRight); }
        if (animSet.CanDo(AnimSet.AnimAction.ChopRight)) { possibles.Add(AnimSet.AnimAction.ChopRight); }
      }

      // With no allowed direction or no supported attack, nothing is played, currentAnim is
      // unchanged and highAttack stays false.
      if (possibles.Count == 0)
        return null;

      // Random selection of animations
      int selection = Neutronium.FastRandom.Range(possibles.Count, ref randomSeed);
      AnimSet.AnimAction chosenAction = possibles[selection];
      uint random = Neutronium.FastRandom.Next(ref randomSeed);

      // Auto-fallback to idle pose if given action isn't supported
      currentAnim = GetActionAnimOrIdle(Element.Soldier, chosenAction, random, config);

      SetSpriteAnimation(chosenAction);

      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        sa.PlayAnimation(currentAnim, AnimMode.Once);
      }

      posController.BeginAnimation(currentAnim, Position, Facing);

      // Only the chop variants count as high attacks; plain attacks report false.
      highAttack = ((chosenAction == AnimSet.AnimAction.ChopCenter) ||
                    (chosenAction == AnimSet.AnimAction.ChopLeft) || 
                    (chosenAction == AnimSet.AnimAction.ChopRight));
      return currentAnim;
    }

    public override CoreAnimation GetBlockAnim(AnimSet.AnimAction ac)
    {
      // Block clips always come from the Melee configuration, whatever config is current.
      return GetActionAnimOrIdle(Element.Soldier, ac, SoldierModel.Configuration.Melee);
    }

    protected override void SetDieAnimation(Vector2 killedFrom)
    {
      Vector2 offset = killedFrom - Position;
      // Rotating by Facing puts the killer's offset in the soldier's own frame, so positive y is
      // treated as in front and positive x as right.
      offset = GameUtils.RotateAboutPoint2DDegrees(offset, Vector2.zero, Facing);

      AnimSet.AnimAction deathAnim = AnimSet.AnimAction.DieBack;
      // The dominant axis picks the direction; ties go to the x test. Example: offset (0.2, -1)
      // gives DieForward; offset (1, 0.5) gives DieRight.
      if(Mathf.Abs(offset.y) > Mathf.Abs(offset.x))
      {
        if(offset.y > 0)
          deathAnim = AnimSet.AnimAction.DieBack;
        else
          deathAnim = AnimSet.AnimAction.DieForward;
      }
      else if(offset.x > 0)
        deathAnim = AnimSet.AnimAction.DieRight;
      else
        deathAnim = AnimSet.AnimAction.DieLeft;

      AnimSet animSet = Element.Soldier.GetAnimSet(config);
      // Indexes the anim set by the action's enum value; a null slot means this set has no clip
      // for that direction.
      CoreAnimation desiredAnim = animSet.Animations[(int)deathAnim];

      // Fallback order is DieBack, then DieForward, then a side chosen by offset.x, and finally
      // GetActionAnimOrIdle's own fallback.
      if(desiredAnim == null)
      {
        // Not all anims support all directions
        if(animSet.CanDo(AnimSet.AnimAction.DieBack))
          deathAnim = AnimSet.AnimAction.DieBack;
        else if(animSet.CanDo(AnimSet.AnimAction.DieForward))
          deathAnim = AnimSet.AnimAction.DieForward;
        else
          deathAnim = (offset.x > 0) ? AnimSet.AnimAction.DieRight : AnimSet.AnimAction.DieLeft;

        desiredAnim = GetActionAnimOrIdle(Element.Soldier, deathAnim, config);
      }

      currentAnim = desiredAnim;
      // The sprite animation follows the final action, which may be the fallback rather than the
      // direction first computed.
      SetSpriteAnimation(deathAnim);

      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        sa.PlayAnimation(currentAnim, AnimMode.Once);
      }

      posController.BeginAnimation(currentAnim, Position, Facing);
    }

    protected override void SetElementConfig(SoldierModel.Configuration newConfig)
    {
      // Same config: returns early so the avatar is not reconfigured needlessly.
      if (config == newConfig)
        return;

      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        // The avatar is switched before the field so both end on the new configuration.
        sa.SetConfig(newConfig);
      }
      config = newConfig;
    }
    protected override void SetDefaultElementConfig()
    {
      SetElementConfig(Element.Soldier.Model.DefaultConfig);
    }
    protected override SoldierModel.Configuration GetBaseActorConfig()
    {
      return config;
    }

    protected override CollidableItem GetFirstItemAheadOfMove(SoldierGridManager soldierGrid, Vector2 pos2, float nf)
    {
      // Normalizing makes the probe point one unit past pos2; if pos2 equals Position, Unity
      // leaves a zero vector and the probe is at pos2.
      Vector2 forward = pos2 - Position;      // generic heading as only terrain movement matters
      forward.Normalize();
      Vector2 testPos = pos2 + forward;

      // A fixed 0.5 radius is used here rather than the element's own radius.
      CollidableItem blocker = soldierGrid.GetCollidingEnemyOrBlocker(this, testPos, 0.5f, true);
      return blocker;
    }

    protected override bool HitEnemyWhileMoving(ElementController hitElement)
    {
      // Naval units are left to other handling, and no retarget happens; every path returns true.
      if (hitElement.Unit.UnitType.IsNaval)
        return true;        // let Terrain Part deal with it

      // Chase over to attack that one
      if (attackTarget != hitElement)
        SetNewAttackTarget(hitElement, true);

      return true;
    }

    protected override bool KnockBackAllowed()
    {
      return true;
    }

    protected override bool StepBackAllowed()
    {
      return true;
    }

    protected override void ReactToNonFatalAttack(ElementController striker, bool highAttack, DirBits direction, CoreAnimation hitAnim)
    {
      // Hits from front or left are blocked and the sound is timed to the block. Right and rear
      // hits are taken, and may draw the soldier to the striker.
      if ((direction == DirBits.Front) || (direction == DirBits.Left))
      {
        float time = StartDelayedBlock(highAttack, hitAnim);
        PlayHitSound(striker, true, time);

        // Note: NOT changing target to someone attacking while we're moveing
      }
      else
      {
        float delay = hitAnim.GetTriggerTime(2);  // Assume 2 = mid-point of hit animation
        // A non-positive trigger time becomes 0.001 so the sound is always given a positive delay.
        if (delay <= 0) { delay = 0.001f; }
        PlayHitSound(striker, false, delay);

        // React to attack - if doing nothing else, go after guy who attacked from behind (highly likely)
        if (attackTarget == null)
          SetNewAttackTarget(striker, false);
      }
    }
    protected override void SetActionTestAnimation(AnimSet.AnimAction ac, uint variation)
    {
      // The caller's variation is used directly instead of a random draw, so a specific clip
      // variant can be selected; it always uses the Ready sprite and plays once.
      currentAnim = GetActionAnimOrIdle(Element.Soldier, ac, variation, config);
      
      if (Avatar != null)
      {
        SoldierAvatar sa = Avatar as SoldierAvatar;
        SetSpriteAnimation(AnimSet.SpriteAnim.Ready);
        sa.PlayAnimation(currentAnim, AnimMode.Once);
      }

      posController.BeginAnimation(currentAnim, Position, Facing);
    }
  }
}
