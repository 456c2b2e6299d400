/*
 * Drives the bottom-left leader panel: portrait, name, five virtue and five energy pips, and a
 * background marking faction leader, heir or neither. It also provides tooltips and a portrait
 * click that opens a leader message. All state is static. Start must run once to find the UI
 * elements before Open, Close or UpdateLeaderDisplay are used. Open slides the panel in when it is
 * closed and redraws only when the leader changes; Close slides it back out. The click handler
 * picks a title and an advice text from the leader's role and stats, translates them and opens
 * LeaderMessagePanel.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD {
    static class LeaderDisplay {

        /// <summary>
        /// The leader being shown; it stays null until Open is given a leader.
        /// </summary>
        public static Leader CurrentLeader { get; private set; }

        /// <summary>
        /// True after the slide-in tween has played forward; it keeps Open and Close from replaying
        /// the same direction.
        /// </summary>
        static bool opened = false;
        #region UI elements
        static UnityEngine.GameObject leaderPanel;
        static TweenPosition panelAnimator;
        static UILabel nameLabel;
        static UITexture portrait;
        static UISprite largeCircleSprite;
        static UIButton leaderButton;

        /// <summary>
        /// Both arrays hold five pips, filled in order by Init. A stat of 5 or more lights every
        /// pip.
        /// </summary>
        static UISprite[] virtueIndicators = new UISprite[5];
        static UISprite[] energyIndicators = new UISprite[5];

        static UISprite normalDivider;
        static UISprite leaderDivider;
        static UISprite heirDivider;
        #endregion

        public static void Start() {
            Init();
        }

        /// <summary>
        /// Opens and shows current leader
        /// </summary>
        public static void Open(Leader ld) {
            // Close only reverses the tween and does not deactivate the panel; reopening
            // reactivates it and plays the tween forward again.
            if (!opened) {
                NGUITools.SetActive(leaderPanel, true);
                panelAnimator.PlayForward();
                opened = true;
            }
            // Passing the same leader skips the redraw, so after that leader's stats change, call
            // UpdateLeaderDisplay directly.
            if (ld != CurrentLeader) {//do only update if it is a different leader
                CurrentLeader = ld;
                UpdateLeaderDisplay();
            }
        }

        public static void Close() {
            if (opened) {
                panelAnimator.PlayReverse();
                opened = false;
            }
        }


        public static void UpdateLeaderDisplay() {
            Leader l = CurrentLeader;
            // A null leader clears the name and portrait, hides the button and turns off every pip
            // and background.
            if (l == null) {
                nameLabel.text = string.Empty;
                portrait.mainTexture = null;
                NGUITools.SetActive(leaderButton.gameObject, false);
                for (int i = 0; i < virtueIndicators.Length; i++) {
                    virtueIndicators[i].enabled = false;
                }
                for (int i = 0; i < energyIndicators.Length; i++) {
                    energyIndicators[i].enabled = false;
                }

                normalDivider.gameObject.SetActive(false);
                heirDivider.gameObject.SetActive(false);
                leaderDivider.gameObject.SetActive(false);
            } else {
                nameLabel.text = l.Name;
                NGUITools.SetActive(leaderButton.gameObject, true);
                // The portrait is chosen by index, age and the faction-leader-portrait flag. The
                // widget then takes the texture's size so it draws at native resolution.
                portrait.mainTexture = PortraitCache.GetPortrait(l.PortraitIndex, l.GetAge(), l.UseFactionLeaderPortrait);
                portrait.width = portrait.mainTexture.width;
                portrait.height = portrait.mainTexture.height;
                for (int i = 0; i < virtueIndicators.Length; i++) {
                     // Pip i is lit when i < the stat. For example, Virtue 3 lights pips 0 to 2
                     // and leaves 3 and 4 off; zero or a negative value lights none.
                     virtueIndicators[i].enabled =  i < l.Virtue ;
                }
                for (int i = 0; i < energyIndicators.Length; i++) {
                     energyIndicators[i].enabled =  i < l.Energy;
                }
                // The leader and heir backgrounds follow their own flags; the plain divider shows
                // only when neither flag is set.
                leaderDivider.gameObject.SetActive(l.IsFactionLeader);
                heirDivider.gameObject.SetActive(l.IsFactionHeir);
                normalDivider.gameObject.SetActive(!(l.IsFactionHeir || l.IsFactionLeader));
            }
        }


        private static void Init() {
			string panelPath = "UI/Panels/UI_GameHud/Panel_LeftLargeCircle";
			leaderPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_BL);

			panelAnimator = ObjectHelper.GetComponentInChild<TweenPosition>(leaderPanel, "Panel Slider", true);
			// Disabled so the tween does not play until Open starts it.
			panelAnimator.enabled = false;
			
			nameLabel = ObjectHelper.GetComponentInChild<UILabel>(leaderPanel, "Label Leader", true);
			portrait = ObjectHelper.GetComponentInChild<UITexture>(leaderPanel, "Texture (Portrait)", true);
			leaderButton = ObjectHelper.GetComponentInChild<UIButton>(leaderPanel, "Image Button LargeCircle", true);
            largeCircleSprite = ObjectHelper.GetComponentInChild<UISprite>(leaderButton.gameObject, "Background", true);

            energyIndicators[0] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Energy 1)", true);
            energyIndicators[1] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Energy 2)", true);
            energyIndicators[2] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Energy 3)", true);
            energyIndicators[3] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Energy 4)", true);
            energyIndicators[4] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Energy 5)", true);

            virtueIndicators[0] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Virtue 1)", true);
            virtueIndicators[1] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Virtue 2)", true);
            virtueIndicators[2] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Virtue 3)", true);
            virtueIndicators[3] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Virtue 4)", true);
            virtueIndicators[4] = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Virtue 5)", true);

            normalDivider = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (Divider)", true);
            heirDivider = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (HeirColorBG)", true);
            leaderDivider = ObjectHelper.GetComponentInChild<UISprite>(leaderPanel, "Sprite (LeaderColorBG)", true);

            // Each hover area gets its own handler; all of them clear the tooltip when there is no
            // leader.
            Custom.NGUI.OETooltip.AddTooltipHandler(leaderPanel, "Widget Energy TT Area", EnergyTTHandler);
            Custom.NGUI.OETooltip.AddTooltipHandler(leaderPanel, "Widget Virtue TT Area", VirtueTTHandler);
            Custom.NGUI.OETooltip.AddTooltipHandler(leaderPanel, "Image Button LargeCircle", PortraitTTHandler);

            GameObject btn = ObjectHelper.GetChildByName(leaderPanel, "Image Button LargeCircle", true);
            // The click handler is registered on the same button that carries the portrait
            // tooltip.
            UIEventListener.Get(btn).onClick += PortraitClickHandler;
		}
		
		private static void EnergyTTHandler(GameObject go, bool state) {
            // Leaving the area, or having no leader, clears the tooltip.
            if (state && CurrentLeader != null) {
                Custom.NGUI.OETooltip.ShowFirstLineAsHeading(CurrentLeader.GetEnergyToolTip());
            } else {
                Custom.NGUI.OETooltip.ShowText(null);
            }
        }

        private static void VirtueTTHandler(GameObject go, bool state) {
            if (state && CurrentLeader != null) {
                Custom.NGUI.OETooltip.ShowFirstLineAsHeading(CurrentLeader.GetVirtueToolTip());
            } else {
                Custom.NGUI.OETooltip.ShowText(null);
            }
        }

        private static void PortraitTTHandler(GameObject go, bool state) {
            if (state && CurrentLeader != null) {
                Custom.NGUI.OETooltip.ShowText(TextManager.Translate("TT Leader Portrait"));
            } else {
                Custom.NGUI.OETooltip.ShowText(null);
            }
        }

        private static void PortraitClickHandler(GameObject go) {
            if (CurrentLeader == null) { return; }

            // The title key is the leader key, then the heir key, then the leader's own Title,
            // then the general key. The chosen string goes through Translate, including a custom
            // Title.
            string title = CurrentLeader.IsFactionLeader ? "LDR Faction Leader Title" :
                            (CurrentLeader.IsFactionHeir ? "LDR Faction Heir Title" : ((CurrentLeader.Title != null)? CurrentLeader.Title : "LDR General Title"));
            title = TextManager.Translate(title);
            string message;
            // Order matters: another player's character always gets the same text, then leader and
            // heir, then the stat rules. For example, Virtue 4 and Energy 1 fail the
            // both-at-least-3 rule, and 4 ≥ 1 + 2, so it is Best As Governor. Virtue 3 and Energy
            // 3 give Top General. Virtue 1 and Energy 2 match no rule and give Generic.
            if (CurrentLeader.Player != GameController.CurrentPlayer) {
                message = "LDR Other Player Character";
            } else if (CurrentLeader.IsFactionLeader) {
                message = "LDR Faction Leader Text";
            } else if (CurrentLeader.IsFactionHeir) {
                message = "LDR Faction Heir Text";
            } else if (CurrentLeader.Virtue >= 3 && CurrentLeader.Energy >= 3) {
                message = "LDR Top General Text";
            } else if (CurrentLeader.Virtue >= CurrentLeader.Energy + 2) {
                message = "LDR Best As Governor Text";
            } else if (CurrentLeader.Energy >= CurrentLeader.Virtue + 2) {
                message = "LDR Best As General Text";
            } else if (CurrentLeader.Virtue <= 1 && CurrentLeader.Energy <= 1) {
                message = "LDR Poor Leader Text";
            } else {
                message = "LDR Generic Leader Text";
            }
            message = TextManager.Translate(message);

            // Passes the leader's square along with the translated title and message.
            LeaderMessagePanel.Open(CurrentLeader, CurrentLeader.Square, title, message);
            Sound2D.PlayUI("DefaultOpenPanel");
        }

	}//clase
}
