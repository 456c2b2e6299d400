/*
 * Shows a centred notification about an event tied to one player's faction. The constructor loads
 * the panel prefab, finds its labels, view button and faction-symbol slot, adds a large faction
 * symbol, and then deactivates the panel. Start must run before Open, because Open calls through
 * the single Instance without a null check; only IsOpen tolerates a missing instance. Open fills
 * the text, symbol, relationship highlight and tooltip for the given player. The view button
 * closes the panel and, on the game screen, moves the camera to the stored map square.
 */
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD {
    /// <summary>
    /// Holds the display of playerkingdom event
    /// </summary>
    class FactionNewsPanel : EventMessageBase {
        #region static
        /// <summary>
        /// The single panel, created by Start and used by every static entry point.
        /// </summary>
        private static FactionNewsPanel Instance;

        protected UILabel descriptionLabel;
        protected UILabel factionLabel1;
        protected UILabel locationLabel;
        protected GameObject factionTemplate1;
        protected UIButton viewButton;
        /// <summary>
        /// Map square for the view button; null means the event has no place, and then the button
        /// does nothing.
        /// </summary>
        protected Terrain.SPos? location;

        private FactionNewsPanel() {
            SetFolderPath();
            string panelPath = "UI/Panels/UI_Notifications/Panel_CenterNotificationEventTP";
            eventPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_CC);

            InitCommonItems();
            descriptionLabel = UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Notification", true);
            factionLabel1 = UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Faction Label 1", true);
            locationLabel = UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Location", true);

            viewButton = UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperView", true);
            EventListenerEx.Get(viewButton.gameObject).onClick += ViewButtonHandler;
            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(viewButton.gameObject, "TT ViewEvent");


            GameObject tempObj = UnityUtils.ObjectHelper.GetChildByName(eventPanel, "FactionIcon_Top", true);
            // Deactivates the first UISprite found under the icon container before the symbol is
            // added, so this lookup cannot pick up one of the symbol's own sprites.
            NGUITools.SetActive(UnityUtils.ObjectHelper.GetComponentInChild<UISprite>(tempObj, false).gameObject, false);
            factionTemplate1 = FactionSymbolTemplate.Create(tempObj, UnityEngine.Vector3.zero, large: true);

            // The panel stays inactive until it is opened.
            NGUITools.SetActive(eventPanel, false);
        }

        public static void Start() {
            Instance = new FactionNewsPanel();
        }

        public static void Open(string picName, string title, string text, string locationName, Terrain.SPos? pos, CoreGame.Players.Player faction) {
            Instance.InstanceOpen(picName,title, text, locationName, pos, faction);
        }

        public static bool IsOpen() {
            if (Instance == null) {
                return false;
            }
            return Instance.isOpen;
        }

        private static void Close() {
            Instance.InstanceClose();
        }
        #endregion

        #region non-static
        /// <summary>
        /// The location is stored before the base open so that ViewButtonHandler acts on this
        /// event's square. The player must not be null, because its faction and symbol set are read
        /// directly.
        /// </summary>
        private void InstanceOpen(string picName, string title, string text, string locationText, Terrain.SPos? pos, CoreGame.Players.Player player) {
            descriptionLabel.text = text;
            this.location = pos;
            InstanceOpen(picName, title);

            //sets the factionsymbol
            factionLabel1.text = player.Faction.FullName;
            // The flag is true only when the event's player is the current player, which selects
            // the Player highlight.
            FactionSymbolTemplate.CustomizeLarge(factionTemplate1, player.SymbolSet, (player == CoreGame.GameController.CurrentPlayer));
            // Judges the relationship from the current player's side and allows the overlord and
            // emperor borders to show.
            FactionSymbolTemplate.EnableRelationshipHighlight(factionTemplate1, player, CoreGame.GameController.CurrentPlayer, true);
            FactionSymbolTemplate.SetStandardTooltip(factionTemplate1, player);
            

            // A null or empty location name hides the label rather than showing a blank line.
            if (string.IsNullOrEmpty(locationText)) {
                NGUITools.SetActive(locationLabel.gameObject, false);
            } else {
                locationLabel.text = locationText;
                NGUITools.SetActive(locationLabel.gameObject, true);
            }
        }


        private void ViewButtonHandler(GameObject go) {
            // Without a square there is nothing to look at, so the panel stays open.
            if (!location.HasValue) {
                return;
            }

            InstanceClose();
            Sound.Sound2D.PlayUI("DefaultClosePanel");

            if (UIManager.CurrentScreen == UIManager.Screen.Game) {
                // Converts the square to its world centre, then replaces y with the terrain height
                // so the camera aims at the ground.
                UnityEngine.Vector3 target = Terrain.SMap.SquareCenterToWorld(location.Value);
                target.y = Terrain.HeightMapManager.GetHeightAtPoint(target.x, target.z);

                // Keeps the camera's current rotation so only the look target changes.
                UnityEngine.Vector3 cameraRotation = CameraController.Instance.gameObject.transform.eulerAngles;
                CameraController.Instance.LookAt(target, cameraRotation, 300, false);
            }
        }

        #endregion
    }
}
