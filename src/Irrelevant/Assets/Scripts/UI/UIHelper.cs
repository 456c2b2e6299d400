/*
 * Static helpers for the map-level UI. They toggle settlement tabs and stack or unit banners, and
 * they place and clear tagged sprite markers on hexes. They also turn cursor or finger positions
 * into map squares or picked objects, load textures through coroutines, and run the checks that
 * come before ending a turn. Every marker method takes the same icon atlas and files its markers
 * under a SpriteMarkerTag value, so one group can be cleared without disturbing the others.
 * Coroutines run on the UICamera component of CreateHUD.cameraObject. Ending a turn is a resumable
 * chain: AttemptToEndPlayerTurn opens a dialog and returns, and the dialog handler calls it again
 * with the number of checks already passed.
 */
using System;
using Irrelevant.Assets.Scripts.Avatars;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Irrelevant.Assets.Scripts.UI
{
    static class UIHelper
    {
        #region Settlement

        /// <summary>
        /// Shows or hides a settlement's tab and its garrison banner together; nothing changes
        /// unless the settlement avatar, the garrison stack and that stack's avatar all exist, so
        /// the two never end up in different states.
        /// </summary>
        public static void ShowSettlementTabAndBanner(Settlement set, bool toggle)
        {
            if (set.Avatar != null && set.GarrisonStack != null && set.GarrisonStack.Avatar != null)
            {
                set.Avatar.ShowTab(toggle);
                set.GarrisonStack.Avatar.Show(toggle);
            }
        }

        /// <summary>
        /// Applies the same all-three-present check as ShowSettlementTabAndBanner to every
        /// settlement.
        /// </summary>
        public static void ShowAllSettlementTabsAndBanners(bool toggle)
        {
            foreach (Settlement set in Settlement.Settlements)
            {
                if ((set.Avatar != null) && (set.GarrisonStack != null) && (set.GarrisonStack.Avatar != null))
                {
                    set.Avatar.ShowTab(toggle);
                    set.GarrisonStack.Avatar.Show(toggle);
                }
            }
        }
        #endregion

        #region Field Stacks
        /// <summary>
        /// Garrisoned stacks are skipped here because their banner is toggled by the settlement
        /// methods above.
        /// </summary>
        public static void ShowAllFieldStackBanners(bool toggle)
        {
            foreach (UnitStack st in UnitStack.Stacks)
            {
                if ((st.Avatar != null) && (!st.InGarrison))
                {
                    st.Avatar.Show(toggle);
                }
            }
        }

        /// <summary>
        /// Toggles the per-unit flags only for units of field stacks that have an avatar; units in
        /// garrisons and stacks without an avatar are left as they are.
        /// </summary>
        public static void ShowAllUnitBanners(bool toggle)
        {
            foreach (UnitStack st in UnitStack.Stacks)
            {
                if ((st.Avatar != null) && (!st.InGarrison))
                {
                    foreach (GameUnit unit in st.Units)
                    {
                        if (unit.Avatar != null)
                        {
                            unit.Avatar.ShowFlags(toggle);
                        }
                    }
                }
            }
        }
        #endregion

        #region Useful Sprite Markers
        /// <summary>
        /// Marks each hex within one turn's movement where the player could found a settlement. An
        /// activeSplit of -1 means the whole stack; any other value indexes st.Splits and picks
        /// both the move caps and the units checked. For example, HexesPerTurn 3 scans every hex
        /// within radius 3 of LastMapPos, with the map size passed along.
        /// </summary>
        public static void ShowSpriteMarkersForStack(UnitStack st, int activeSplit)
        {
            // An empty stack gets no markers, and no caps or units are looked up.
            if (st.NumUnits == 0)
            {
                return;
            }

            CoreGame.HexMovement.HexMoveCaps caps;
            SMap map = SMap.Current;
            if (activeSplit != -1)
            {
                StackSplit split = st.Splits[activeSplit];
                caps = split.MoveCaps;
            }
            else
            {
                caps = st.MoveCaps;
            }

            // True once any counted unit (whole stack or chosen split) has the FoundSettlement
            // capability; without one no hexes are scanned.
            bool hasFms = false;
            if (activeSplit == -1)
            {
                foreach (GameUnit u in st.Units)
                {
                    if (u.UnitType.Has(CapabilityType.FoundSettlement))
                    {
                        hasFms = true;
                        break;
                    }
                }
            }
            else
            {
                var splits = st.Splits[activeSplit].Units;
                hasFms = splits.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement));
            }

            if (hasFms)
            {
                UIAtlas atlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
                int numTurns = caps.HexesPerTurn;
                foreach (var loc in st.LastMapPos.GetHexesWithin(numTurns, map.Width, map.Height))
                {
                    // With fog of war on, unexplored hexes get no marker, so the markers give no
                    // hint about hexes the player has not explored.
                    if (!st.Player.Knowledge.Explored(loc) && PlayerSettings.FogOfWar)
                    {
                        continue;
                    }
                    if (SettlementHelper.CanFoundSettlement(st.Player, loc))
                    {
                        SpriteMarkerManager.AddSpriteHexMarker(atlas, "G_Icon_64x64_LocationPossible_01",
                            loc, Color.white, (int)SpriteMarkerTag.foundSettlementsTag);
                    }
                }
            }
        }



        /// <summary>
        /// Removes every found-settlement marker at once, whichever stack or split placed it.
        /// </summary>
        public static void ClearSpriteMarkersForStack(UnitStack st, int activeSplit)
        {            
            SpriteMarkerManager.RemoveAllSpriteMarkers((int)SpriteMarkerTag.foundSettlementsTag);
        }

        /// <summary>
        /// Rebuilds resource markers from scratch: the tag is cleared first so repeated calls do
        /// not pile up markers, then each resource gets its own icon. The fog filter applies only
        /// while in a game, so outside a game every resource is shown.
        /// </summary>
        public static void ShowSpriteMarkersForResources()
        {
            bool fog = PlayerSettings.FogOfWar;
            SpriteMarkerManager.RemoveAllSpriteMarkers((int)SpriteMarkerTag.resourceMarkersTag);
            UIAtlas atlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
            foreach (MapResourceInstance instance in MapResourceInstance.Resources)
            {
                if (GameController.InGame && fog && !GameController.CurrentPlayer.Knowledge.Explored(instance.Hex))
                {
                    continue;
                }
                SpriteMarkerManager.AddSpriteHexMarker(atlas, instance.Resource.IconName,
                    instance.Hex, Color.white, (int)SpriteMarkerTag.resourceMarkersTag);
            }
        }

        /// <summary>
        /// Same rebuild-and-filter flow as ShowSpriteMarkersForResources, using each encounter
        /// type's own sprite name.
        /// </summary>
        public static void ShowSpriteMarkersForEncounters()
        {
            bool fog = PlayerSettings.FogOfWar;
            SpriteMarkerManager.RemoveAllSpriteMarkers((int)SpriteMarkerTag.encounterMarkersTag);
            UIAtlas atlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
            foreach (MapEncounterInstance instance in MapEncounterInstance.Encounters)
            {
                if (GameController.InGame && fog && !GameController.CurrentPlayer.Knowledge.Explored(instance.Hex))
                {
                    continue;
                }
                SpriteMarkerManager.AddSpriteHexMarker(atlas, instance.EncounterType.SpriteMarkerName,
                    instance.Hex, Color.white, (int)SpriteMarkerTag.encounterMarkersTag);
            }
        }

        /// <summary>
        /// Removes only the encounter marker on this hex; markers of other tags on the same hex
        /// stay.
        /// </summary>
        public static void RemoveEncounterMarker(SPos hex)
        {
            SpriteMarkerManager.RemoveSpriteMarker(hex, (int)SpriteMarkerTag.encounterMarkersTag);
        }

        /// <summary>
        /// For each stack of the current player, the whole-stack path is redrawn only when one is
        /// set, while every split of the stack is redrawn either way.
        /// </summary>
        public static void ShowPathsForAllPlayersStacks()
        {
            foreach (UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
            {
                if (st.HexPath != null)
                {
                    StackUIManager.UpdatePathDisplay(st, false);
                }
                foreach (StackSplit split in st.Splits)
                {
                    StackUIManager.UpdatePathDisplay(split, false);
                }
            }
        }

        /// <summary>
        /// Battle-in-progress markers use their own tag, separate from the battle-location markers
        /// of player messages, so each kind can be removed without touching the other.
        /// </summary>
        public static void AddBattleInProgressMarker(SPos pos)
        {
            UIAtlas atlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
            SpriteMarkerManager.AddSpriteHexMarker(atlas, "G_Icon_BattleLocation_01",
                pos, Color.white, (int)SpriteMarkerTag.battleInProgressTag, 500f);
        }

        public static void RemoveBattleInProgressMarker(SPos pos)
        {
            SpriteMarkerManager.RemoveSpriteMarker(pos, (int)SpriteMarkerTag.battleInProgressTag);
        }

        /// <summary>
        /// Rebuilds battle-location markers from the current player's messages: old ones are
        /// cleared first, then each BattleReportMessage adds one at its Position; other message
        /// types add nothing.
        /// </summary>
        public static void ShowPlayerMessageMarkers()
        {
            ClearPlayerMessageMarkers();

            UIAtlas atlas = AtlasAndFontHelper.GetAtlas("UIMapIconsAtlas_Ref");
            System.Collections.Generic.IEnumerable<EventMessage> messages = GameController.CurrentPlayer.Messages;
            foreach (EventMessage message in messages)
            {
                if (message is BattleReportMessage)
                {
                    BattleReportMessage brm = message as BattleReportMessage;
                    SpriteMarkerManager.AddSpriteHexMarker(atlas, "G_Icon_BattleLocation_01",
                        brm.Position, Color.white, (int)SpriteMarkerTag.battleLocationTag);
                }
            }
        }

        public static void ClearPlayerMessageMarkers()
        {
            SpriteMarkerManager.RemoveAllSpriteMarkers((int)SpriteMarkerTag.battleLocationTag);
        }
        #endregion

        #region Mouse / Touch

        /// <summary>
        /// Overload for callers that need only the square, not the world hit point.
        /// </summary>
        public static SPos GetMapSquareUnderCursor()
        {
            Vector3 unused;
            return GetMapSquareUnderCursor(out unused);
        }

        /// <summary>
        /// Casts a ray from the main camera through the mouse position, intersects it with the map
        /// and converts the hit's world x and z to a square. Without a main camera it returns the
        /// (-1, -1) sentinel and hitPos stays at zero.
        /// </summary>
        public static SPos GetMapSquareUnderCursor(out Vector3 hitPos)
        {
            hitPos = Vector3.zero;

            // General purpose function to get the map square under the mouse cursor.

            Vector3 mousePos = Input.mousePosition;

            Camera cam = Camera.main;
            if (cam == null)
            {
                return new SPos(-1, -1);
            }
            Ray mouseRay = cam.ScreenPointToRay(mousePos);

            hitPos = SMap.Current.GetRayIntersection(mouseRay);
            SPos ret = SMap.WorldToSquare(hitPos.x, hitPos.z);

            return ret;
        }

        #endregion

        #region Loading

        /// <summary>
        /// Coroutine that yields until the WWW request finishes, then puts the downloaded texture
        /// on the target. The WWW object is disposed at the end.
        /// </summary>
        public static System.Collections.IEnumerator BeginLoadingTexture(string path, UITexture target, bool destroyPreviousWhenDone)
        {
            WWW www = new WWW(path);
            if (www == null)
            {
                MyDebug.Error("Resources", "Full screen background. Unable to open " + path);
                yield return null;
            }
            yield return www;

            // Read before the assignment below, because afterwards the old texture can no longer
            // be reached for destruction.
            Texture oldTexture = target.mainTexture;

            target.mainTexture = www.textureNonReadable;

            if (destroyPreviousWhenDone && (oldTexture != null))
            {
                Object.Destroy(oldTexture);
            }
            www.Dispose();
        }

        /// <summary>
        /// Starts the loading coroutine on the HUD camera's UICamera and returns true as soon as it
        /// has started, not when the texture has arrived.
        /// </summary>
        public static bool LoadTextureInBackground(string path, UITexture target, bool destroyPreviousWhenDone)
        {
            System.Collections.IEnumerator routine = BeginLoadingTexture(path, target, destroyPreviousWhenDone);
            if (routine == null)
            {
                return false;
            }
            UICamera uiCam = CreateHUD.cameraObject.GetComponent<UICamera>();
            uiCam.StartCoroutine(routine);
            return true;
        }


        #endregion

        #region Misc
        public static string GetWWWFilePath(string folder, string assetName, string extension)
        {
            string basePath = System.IO.Path.Combine(folder + "/", assetName);
            if (!basePath.Contains(":///"))
            {
                basePath = "file:///" + basePath;
            }
            basePath = System.IO.Path.ChangeExtension(basePath, extension);
            return basePath;
        }

        /// <summary>
        /// Runs any coroutine on the same UICamera host as LoadTextureInBackground, so
        /// CreateHUD.cameraObject must already exist.
        /// </summary>
        public static void RunCoroutine(System.Collections.IEnumerator routine)
        {
            UICamera uiCam = CreateHUD.cameraObject.GetComponent<UICamera>();
            uiCam.StartCoroutine(routine);
        }

        /// <summary>
        /// Prefers Camera.main and falls back to the camera on CameraController's transform.
        /// </summary>
        public static Camera FindCamera()
        {
            if (Camera.main != null)
            {
                return Camera.main;
            }
            return CameraController.CameraTransform.GetComponent<Camera>();
        }

        /// <summary>
        /// Scales a touch position by the ratio of the main camera's pixel size to the screen size;
        /// when both match, the position is unchanged.
        /// </summary>
        public static Vector2 GetScaledFingerPos(Vector2 fingerPos)
        {
            // Get proper screen coords for DPI scaling.

            float xScale = Camera.main.pixelWidth / Screen.width;
            float yScale = Camera.main.pixelHeight / Screen.height;
            fingerPos.x *= xScale;
            fingerPos.y *= yScale;

            return fingerPos;
        }

        /// <summary>
        /// A ray that points level or upward cannot meet the ground, so the (-1, -1) sentinel is
        /// returned before the map is asked for a square.
        /// </summary>
        public static SPos FindSelectedSquare(Vector2 fingerPos)
        {
            fingerPos = GetScaledFingerPos(fingerPos);
            Ray r = Camera.main.ScreenPointToRay(fingerPos);
            if (r.direction.y >= 0.0f)
            {
                return new SPos(-1, -1);
            }

            SPos ret = SMap.Current.GetRayIntersectionSquare(r);
            return ret;
        }

        /// <summary>
        /// Raycasts into the physics scene and maps the collider to a game object: stack first,
        /// then settlement avatar, then unit, then sprite marker, returning the first match.
        /// Returns null when nothing is hit or no lookup knows the collider, so callers must check
        /// the runtime type.
        /// </summary>
        public static object GetObjectAt(Vector2 fingerPos)
        {
            object tile = null;
            Ray ray = Camera.main.ScreenPointToRay(GetScaledFingerPos(fingerPos));
            RaycastHit hit;
            Physics.Raycast(ray, out hit);

            if (hit.collider != null)
            {
                tile = StackAvatar.GetStackWithCollider(hit.collider);
                if (tile == null)
                    tile = SettlementAvatar.GetAvatarWithCollider(hit.collider);
                if (tile == null)
                    tile = StackAvatar.GetUnitWithCollider(hit.collider);
                if (tile == null)
                    tile = SpriteMarkerManager.GetSpriteMarkerWithCollider(hit.collider);
            }
            return tile;
        }

        /// <summary>
        /// testsDone counts the checks already passed: 0 runs the tech check, 1 starts at the
        /// idle-stack check, and 2 ends the turn at once. Example: with a free research slot a
        /// dialog opens and the method returns; Yes calls it again with 1, and if idle stacks
        /// remain a second dialog opens; Yes calls it again with 2.
        /// </summary>
        public static void AttemptToEndPlayerTurn(int testsDone = 0)
        {            
            Player player = GameController.CurrentPlayer;

            if (testsDone == 0)
            {
                // The tech warning applies only when tech is not automated for this player.
                if (!player.Automation.ManageTech && TechHelper.HasUnusedTechResearchSlot(player))
                {
                    string txt1 = TextManager.Translate("UI End Turn Tech Warning Title");
                    string txt2 = TextManager.Translate("UI End Turn Tech Warning Message");
                    ConfirmationBox.OpenLargeYesNo(txt1, txt2, UnsetTechHandler);
                    return;
                }
                testsDone = 1;
            }
            if (testsDone == 1)
            {
                // Check if there are any idle stacks.                
                bool idleStacks = GetFirstIdleStack() != null;
                // The "don't show" flag suppresses only this idle-stack warning, not the tech
                // check.
                if (idleStacks && !GameData.Current.DontShowIdleStackWarning)
                {
                    string txt1 = TextManager.Translate("UI End Turn Stack Warning Title");
                    string txt2 = TextManager.Translate("UI End Turn Stack Warning Message");
                    ConfirmationBox.OpenLargeYesNoDontShow(txt1, txt2, UnorderedStackhHandler);
                    return;
                }
                testsDone = 2;
            }


            
            // The sound plays before the turn is handed over.
            Sound2D.PlayUI("EndTurn");
            GameController.EndPlayerTurn();
        }

        /// <summary>
        /// An idle stack is one in the field, not sleeping and without a path; both the warning and
        /// the camera jump use this same rule, so the camera goes to a stack that caused the
        /// warning.
        /// </summary>
        private static UnitStack GetFirstIdleStack()
        {
            foreach (UnitStack st in UnitStack.OfPlayer(GameController.CurrentPlayer))
            {
                if (!st.InGarrison && !st.Sleep && (st.HexPath == null))
                {
                    return st;
                }
            }
            return null;
        }

        private static Predicate<GameUnit> ctf;

        /// <summary>
        /// Yes resumes the checks at the idle-stack step; No opens the tech screen on the first
        /// branch with an unset tech and leaves the turn running.
        /// </summary>
        private static void UnsetTechHandler(bool confirmed)
        {
            if (confirmed)
            {
                AttemptToEndPlayerTurn(1);
            }
            else
            {
                Technology.Branch branch = TechHelper.GetFirstAreaWithUnsetTech(GameController.CurrentPlayer);
                TechScreen.Open(branch);
            }
        }

        /// <summary>
        /// The "don't show again" choice is stored on every answer, including a refusal. Yes
        /// resumes with all checks passed; otherwise, when asked, the camera moves to the first
        /// idle stack and keeps its current rotation.
        /// </summary>
        private static void UnorderedStackhHandler(bool confirmed, bool dontShowAgain, bool showLocation)
        {
            GameData.Current.DontShowIdleStackWarning = dontShowAgain;
            if (confirmed)
            {
                AttemptToEndPlayerTurn(2);
            }
            else if (showLocation)
            {
                // Locate the first idle stack.
                UnitStack st = GetFirstIdleStack();
                if (st != null)
                {
                    Vector3 euler = CameraController.Instance.gameObject.transform.eulerAngles;
                    CameraController.Instance.LookAt(st.WorldPos, euler, 200f, false);
                }
            }
        }


        #endregion

        #region Classes / Structs / Enums
        /// <summary>
        /// Hot-key consumer that plays the close sound, runs its action and reports the key as
        /// handled on the PauseMenu command; any other command is reported as unhandled.
        /// </summary>
        public class EscapeKeyHandler : InputManager.IHotKeyConsumer
        {
            private Action handler;

            public EscapeKeyHandler(Action keyActionHandler)
            {
                handler = keyActionHandler;
            }

            public bool OnKey(HotKey.HotKeyCommand command, bool down)
            {
                if (command == HotKey.HotKeyCommand.PauseMenu)
                {
                    Sound2D.PlayUI("DefaultClosePanel");
                    handler();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Like EscapeKeyHandler, but the callback decides: the sound plays and the key counts as
        /// handled only when it returns true; false reports it unhandled.
        /// </summary>
        public class ConditionalEscapeKeyHandler : InputManager.IHotKeyConsumer
        {
            private Func<bool> boolHandler;

            public ConditionalEscapeKeyHandler(Func<bool> keyActionHandler)
            {
                boolHandler = keyActionHandler;
            }

            public bool OnKey(HotKey.HotKeyCommand command, bool down)
            {
                if (command == HotKey.HotKeyCommand.PauseMenu)
                {
                    bool ret = boolHandler();
                    if (ret)
                    {
                        Sound2D.PlayUI("DefaultClosePanel");
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Integer ids under which the marker groups are stored in SpriteMarkerManager; the values
        /// must stay distinct, or clearing one group would remove another.
        /// </summary>
        public enum SpriteMarkerTag
        {
            foundSettlementsTag = 1,
            resourceMarkersTag = 2,
            battleInProgressTag = 3,
            battleLocationTag = 4,
            encounterMarkersTag = 5,
        }
        #endregion
    }
}
