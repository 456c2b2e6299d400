/*
 * Produces ambient placements for map squares and brings them to life as animated, sound-playing
 * avatars grouped by owner. GetItemsForSquare seeds a random generator from the square's
 * coordinates and hands off to the square's ambient set or its terrain's creature set. CreateItems
 * turns those placements into sprite avatars, each with a Controller that plays an action's
 * animations, and stores them as one set under an owner ID taken from GetNextID. Update runs every
 * controller whose next update time has passed and reschedules it in an ordered list. Init must
 * run first, since it creates the shared random generator that the controllers use.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using static Irrelevant.Assets.Scripts.Animation.AnimSet;
using static Irrelevant.Assets.Scripts.Animation.Skeleton;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Neutronium;
using Action = System.Action;

namespace Irrelevant.Assets.Scripts.Environment.AmbientCreatures
{
    /// <summary>
    /// Static state shared by all ambient sets: one scheduling list of controllers, the allocated
    /// sets, and the owner-ID counter.
    /// </summary>
    static class AmbientManager
    {
        /// <summary>
        /// One owner's allocation; the arrays are parallel per avatar so release can pass the unit
        /// type matching each avatar.
        /// </summary>
        private class AllocatedSet
        {
            public AvatarBase[] avatars;
            public UnitType[] avaterUnitTypes;
            public Controller[] controllers;
            public int avatarSetKey;
            public int ownerID;
            public SoldierSpriteManager.StackSpriteHolder spriteHolder;
        }

        private const Models.SoldierModel.Configuration config = Models.SoldierModel.Configuration.Melee;
        /// <summary>
        /// Used both when requesting sprite pages and when releasing avatars, so the two calls
        /// match.
        /// </summary>
        private const int colorIndex = 9;

        public enum AmbientAction
        {
            Idle,
            Dig,
            ChopTree,
            ChopWood,
            Farm,
            Plant
        }
        
        /// <summary>
        /// Drives one avatar: each UpdateAction starts an animation and sets nextUpdateTime to when
        /// it ends.
        /// </summary>
        private class Controller : IOrderKey
        {
            public AvatarBase avatar;
            public AmbientAction action;
            public float nextUpdateTime;
            /// <summary>
            /// Scheduling key in hundredths of a second, truncated: a nextUpdateTime of 12.345
            /// gives 1234.
            /// </summary>
            public int OrderKey { get { return (int)(nextUpdateTime * 100f); } }
            
            /// <summary>
            /// Idle picks between poses and one-off animations; every other action loops an
            /// animation picked for its AnimAction.
            /// </summary>
            public void UpdateAction(float currentTime, FastRandom random)
            {
                switch (action)
                {
                    case AmbientAction.Idle:
                        UpdateIdle(currentTime, random);
                        break;
                    case AmbientAction.Dig:
                        UpdateContinuousAnimation(currentTime, AnimAction.Dig, random);
                        break;
                    case AmbientAction.ChopTree:
                        UpdateContinuousAnimation(currentTime, AnimAction.ChopTree, random);
                        break;
                    case AmbientAction.ChopWood:
                        UpdateContinuousAnimation(currentTime, AnimAction.ChopWood, random);
                        break;
                    case AmbientAction.Plant:
                        UpdateContinuousAnimation(currentTime, AnimAction.PlantSeed, random);
                        break;
                    case AmbientAction.Farm:
                        UpdateContinuousAnimation(currentTime, AnimAction.Farm, random);
                        break;
                }

            }

            /// <summary>
            /// Loops the idle pose 80% of the time; otherwise plays one animation once from choice
            /// slot 0, or from Animations[0] when that slot has no list; if nothing is found,
            /// nextUpdateTime keeps its old value and the controller is due again on the next
            /// update.
            /// </summary>
            private void UpdateIdle(float currentTime, FastRandom random)
            {
                SoldierAvatar avatarSprite = avatar as SoldierAvatar;
                avatarSprite.SetSpriteAnimation(SpriteAnim.AtEase);

                float chance = random.NextFloat();
                if (chance < 0.8f)
                {
                    CoreAnimation idlePose = avatarSprite.Element.Soldier.GetDefaultAnimSet().IdlePose;
                    nextUpdateTime = currentTime + idlePose.Duration;
                    avatarSprite.PlayAnimation(idlePose, AnimMode.Loop);
                }
                else
                {
                    CoreAnimation chosenAnim = null;
                    UnitType.Actor soldierType = avatarSprite.Element.Soldier;
                    List<CoreAnimation> animChoice = soldierType.GetDefaultAnimSet().AnimationChoices[0];
                    if (animChoice != null)
                    {
                        chosenAnim = animChoice[random.Range(animChoice.Count)];
                    }
                    else
                    {
                        chosenAnim = soldierType.GetDefaultAnimSet().Animations[0];
                    }

                    if (chosenAnim != null)
                    {
                        avatarSprite.PlayAnimation(chosenAnim, AnimMode.Once);
                        nextUpdateTime = currentTime + chosenAnim.Duration;
                        PlaySoundForAnim(chosenAnim);
                    }
                }
            }

            /// <summary>
            /// Picks randomly among the animation choices for the action, or falls back to the
            /// single animation at the same index, and loops it for one duration before choosing
            /// again.
            /// </summary>
            private void UpdateContinuousAnimation(float currentTime, AnimAction anim, FastRandom random)
            {

                SoldierAvatar avatarSprite = avatar as SoldierAvatar;
                CoreAnimation chosenAnim = null;
                UnitType.Actor soldierType = avatarSprite.Element.Soldier;
                List<CoreAnimation> animChoice = soldierType.GetDefaultAnimSet().AnimationChoices[(int)anim];
                if (animChoice != null)
                {
                    chosenAnim = animChoice[random.Range(animChoice.Count)];
                }
                else
                {
                    chosenAnim = soldierType.GetDefaultAnimSet().Animations[(int)anim];
                }

                nextUpdateTime = currentTime + chosenAnim.Duration;
                avatarSprite.PlayAnimation(chosenAnim, AnimMode.Loop);
                PlaySoundForAnim(chosenAnim);

            }

            /// <summary>
            /// Sounds play only for avatars not in sprite form; when the animation has trigger
            /// times, the sound is delayed to trigger time 1, otherwise it plays at once.
            /// </summary>
            private void PlaySoundForAnim(CoreAnimation chosenAnim)
            {
                SoldierAvatar avatarSprite = avatar as SoldierAvatar;
                if (avatarSprite.IsSprite) return;
                
                if (chosenAnim.SoundSet != null)
                {
                    if (chosenAnim.NumTriggerTimes > 0)
                    {
                        SoundSet.PlayDelayed(chosenAnim.SoundSet, avatarSprite.Pos, chosenAnim.GetTriggerTime(1), 1f);
                    }
                    else
                    {
                        SoundSet.Play(chosenAnim.SoundSet, avatarSprite.Pos);
                    }
                }
            }

        }

        /// <summary>
        /// Shared by all controllers; seeded with a fixed value in Init, so the sequence of actions
        /// repeats from run to run.
        /// </summary>
        private static FastRandom random;
        private static int nextOwnerID = 1;
        private static List<AllocatedSet> itemSets = new List<AllocatedSet>();
        /// <summary>
        /// Kept ordered by OrderKey; UpdateActions depends on that order to find due controllers at
        /// the front.
        /// </summary>
        private static OrderedList<Controller> controllers = new OrderedList<Controller>();

        public static void Init()
        {
            random = new FastRandom(12345);
        }
        
        /// <summary>
        /// Timing comes from the game's elapsed clock.
        /// </summary>
        public static void Update(float deltaTime)
        {
            float currentTime = GameWorldController.EllapsedGameTime;
            UpdateActions(currentTime);
        }
        /// <summary>
        /// An empty list allocates nothing and registers no set; otherwise one sprite holder sized
        /// to the list backs all the avatars.
        /// </summary>
        public static void CreateItems(List<AmbientPlacement> newItems, int ownerID)
        {
            if (newItems.Count == 0) return;
            float currentTime = GameWorldController.EllapsedGameTime;
            
            SoldierSpriteManager.StackSpriteHolder ss = SoldierSpriteManager.AllocateAmbientSpriteHolder(newItems.Count);
            int i = 0;
            int j = 0;
            AvatarBase[] avatars = new AvatarBase [newItems.Count];
            UnitType[] avatarTypes = new UnitType[newItems.Count];
            Controller[] controllerArr = new Controller[newItems.Count];
            foreach (AmbientPlacement placement in newItems)
            {
                UnitType ut = placement.Item.UnitType;
                
                int spritePage = SoldierSpriteManager.RequestSpritePage(ut, 0, colorIndex, 1);
                // i is the slot in the sprite holder and j the index in the arrays; both advance
                // once per placement, so they stay equal.
                SoldierAvatar spr = SoldierAvatar.Allocate(ss, i++, spritePage, config, ut.Elements[0], j);
                spr.SetPosition(placement.Pos); 
                spr.SetFacing(placement.Facing);
                spr.SetSpriteAnimation(SpriteAnim.AtEase);
                avatarTypes[j] = ut;
                avatars[j++] = spr;
                Controller controller = new Controller();
                controller.avatar = spr;
                controller.action = placement.Item.ItemAction;
                // j was already advanced above, so j - 1 is this placement's index.
                controllerArr[j - 1] = controller;
                // The first action runs before the controller is added, so its key already holds
                // its first due time when it enters the ordered list.
                controller.UpdateAction(currentTime, random);
                controllers.Add(controller);
            }

            int avatarSetKey = SoldierModelManager.AddAvatarSet(avatars);
            AllocatedSet allocatedSet = new AllocatedSet();
            allocatedSet.ownerID = ownerID;
            allocatedSet.spriteHolder = ss;
            allocatedSet.avatars =  avatars;
            allocatedSet.avaterUnitTypes = avatarTypes;
            allocatedSet.controllers = controllerArr;
            allocatedSet.avatarSetKey = avatarSetKey;
            itemSets.Add(allocatedSet);
        }

        /// <summary>
        /// Releases only the first set with this owner ID; an unknown ID does nothing.
        /// </summary>
        internal static void OwnerDestroyed(int ownerID)
        {
            AllocatedSet set = itemSets.Find(x=>x.ownerID == ownerID);
            if (set == null) return;
            ClearSetItems(set);
            itemSets.Remove(set);
            MyDebug.Info("Environment", "Num ambient sets = " + itemSets.Count);
        }

        public static void ClearAll()
        {
            foreach (AllocatedSet set in itemSets)
            {
                ClearSetItems(set);
            }
            itemSets.Clear();
            controllers.Clear();
        }

        /// <summary>
        /// IDs start at 1 and increase by one per call.
        /// </summary>
        public static int GetNextID()
        {
            return nextOwnerID++;
        }

        internal static void PromptRerequestSpritePage(SoldierSpriteManager.StackSpriteHolder s, SoldierSpriteManager.FrameContents req)
        {
        }
        
        /// <summary>
        /// Occupied squares get an empty list; a square with neither an ambient set nor a terrain
        /// creature set gets null.
        /// </summary>
        public static List<AmbientPlacement> GetItemsForSquare(SPos hex, EnvironmentSet.HexType hexType)
        {
            if (GameWorldController.HexIsOccupied(hex)) return new List<AmbientPlacement>();
            List<AmbientPlacement> ambients = null;
            // The seed depends only on the coordinates, so a square yields the same placements
            // each time: X 5, Y 2 gives 5 + 2048 + 123 = 2176.
            FastRandom random = new FastRandom(hex.X + (hex.Y << 10) + 123);

            EnvironmentItemMask envItemMask = null;
            // The mask is fetched only when the map flags this square.
            if (EnvironmentItemMask.Map[hex])
            {
                envItemMask = EnvironmentItemMask.Map.Get(hex);
            }
            
            AmbientSet ambient = MapResourceInstance.GetAmbientSetForHex(hex);

            if (ambient != null)
            {
                ambients = ambient.GetItemsForSquare(hex, hexType, random, envItemMask);
            }
            else
            {
                TerrainType terrain = SMap.Current.GetTerrain(hex);
                if (terrain.AmbientCreatureSet != null)
                {
                    ambients = terrain.AmbientCreatureSet.GetItemsForSquare(hex, hexType, random, envItemMask);
                }
            }

            return ambients;
        }
        
        /// <summary>
        /// One chosen spot: world position, the item to show there, and its facing in degrees.
        /// </summary>
        internal class AmbientPlacement
        {
            public Vector3 Pos;
            public AmbientItem Item;
            public float Facing;
        }

        /// <summary>
        /// Releases each avatar with the same page parameters used when it was requested, takes the
        /// controllers off the schedule so they no longer run, then frees the sprite holder and the
        /// model set.
        /// </summary>
        private static void ClearSetItems(AllocatedSet set)
        {
            for (int i = 0; i < set.avatars.Length; ++i)
            {
                SoldierAvatar soldierSprite = set.avatars[i] as SoldierAvatar;
                SoldierAvatar.Release(soldierSprite, set.avaterUnitTypes[i], 0, colorIndex);
            }

            foreach (Controller controller in set.controllers)
            {
                controllers.Remove(controller);
            }
            
            SoldierSpriteManager.Release(set.spriteHolder);
            SoldierModelManager.RemoveAvatarSet(set.avatarSetKey); 
        }

        /// <summary>
        /// Updates started or ended actions
        /// </summary>
        private static void UpdateActions(float currentTime)
        {
            // Counts the due controllers at the front, stopping at the first one that is not yet
            // due.
            int i = 0;
            for (; i < controllers.Count && controllers[i].nextUpdateTime <= currentTime; ++i) { }

            if (i == 0) return;
            
            List<Controller> retrieved = new List<Controller>(i);
            for (int j = 0; j < i; ++j)
            {
                retrieved.Add(controllers[j]);
            }
            // The due controllers are taken out before updating because UpdateAction changes their
            // keys; adding them back puts each in the place for its new due time.
            controllers.RemoveRange(0, i);
            foreach (Controller controller in retrieved)
            {
                controller.UpdateAction(currentTime, random);
                controllers.Add(controller);
            }
        }
        
    }
}
