/*
 * Shows a modal centre-screen notice about one leader. Start loads the panel once, caches its
 * widgets, wires the button and tooltip handlers, then hides it. Open stores the leader and map
 * position in static fields, fills the labels, and enables the next/previous buttons from
 * ListDisplay's message list; the tooltip and view handlers read those same fields later. Open
 * pushes a modal escape-key handler and dims the screen, and Close undoes both, so each Open must
 * be paired with one Close. The close, view, next, previous, Escape and screen-change paths all
 * end in Close.
 */
using UnityEngine;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.GraphicsHelpers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI.HUD
{
    static class LeaderMessagePanel
    {        
        /// <summary>
        /// Root of the loaded panel; its active state is what UIManager_ScreenOpening checks before
        /// calling Close.
        /// </summary>
        static GameObject eventPanel;
        static UILabel titleLabel, descriptionLabel;
        static UIButton closeButton;
        static UIButton viewButton;
        static UIButton nextMessageButton, previousMessageButton;
        static UILabel authorityValueLabel, battlesValueLabel, authorityLabel;
        static UISprite authoritySprite, authorityBGSprite;
        static UILabel nameLabel;
        static UITexture portrait;
        static UIButton leaderButton;
        static UISprite normalDivider, leaderDivider, heirDivider;

        /// <summary>
        /// Set by Open and read by SetLeaderDisplayData, every tooltip handler and
        /// ViewButtonHandler, so those handlers depend on Open having run first.
        /// </summary>
        static Leader CurrentLeader;
        static SPos LeaderPosition;

        /// <summary>
        /// Five slots each; the first N are lit, where N is the leader's Virtue or Energy, so a
        /// value of five or more lights all five and zero or less lights none.
        /// </summary>
        static UISprite[] virtueIndicators = new UISprite[5];
        static UISprite[] energyIndicators = new UISprite[5];

        /// <summary>
        /// Must run before Open, since it fills every static widget reference that Open and
        /// SetLeaderDisplayData dereference; each lookup is by exact child name in the loaded
        /// prefab.
        /// </summary>
        public static void Start()
        {
            string panelResourcePath = "UI/Panels/UI_Notifications/Panel_CenterNotificationLeader";
            eventPanel = CreateHUD.LoadAndAttachPanel(panelResourcePath, CreateHUD.anchor_CC);

            titleLabel = eventPanel.GetComponentInChild<UILabel>("Label NotificationHeader");
            descriptionLabel = eventPanel.GetComponentInChild<UILabel>("Label Notification");

            authorityValueLabel = eventPanel.GetComponentInChild<UILabel>("Label Authority");
            battlesValueLabel = eventPanel.GetComponentInChild<UILabel>("Label Battle Score");
            authoritySprite = eventPanel.GetComponentInChild<UISprite>("Sprite (Authority)");
            authorityBGSprite = eventPanel.GetComponentInChild<UISprite>("Sprite (BGAuthority)");
            closeButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperTick");
            viewButton = eventPanel.GetComponentInChild<UIButton>("Image Button PaperView");
            nextMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Next");
            previousMessageButton = eventPanel.GetComponentInChild<UIButton>("Button Message Previous");
            nameLabel = eventPanel.GetComponentInChild<UILabel>("Label Leader");
            portrait = eventPanel.GetComponentInChild<UITexture>("Texture (Portrait)");
            leaderButton = eventPanel.GetComponentInChild<UIButton>("Image Button LargeCircle");

            // Array order matters: slot i is lit when i is below the stat, so "Energy 1" and
            // "Virtue 1" must sit at index 0.
            energyIndicators[0] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 1)");
            energyIndicators[1] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 2)");
            energyIndicators[2] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 3)");
            energyIndicators[3] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 4)");
            energyIndicators[4] = eventPanel.GetComponentInChild<UISprite>("Sprite (Energy 5)");
            virtueIndicators[0] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 1)");
            virtueIndicators[1] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 2)");
            virtueIndicators[2] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 3)");
            virtueIndicators[3] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 4)");
            virtueIndicators[4] = eventPanel.GetComponentInChild<UISprite>("Sprite (Virtue 5)");
            normalDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (Divider)");
            heirDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (HeirColorBG)");
            leaderDivider = eventPanel.GetComponentInChild<UISprite>("Sprite (LeaderColorBG)");

            EventListenerEx.Get(closeButton.gameObject).onClick += CloseButtonHandler;
            EventListenerEx.Get(viewButton.gameObject).onClick += ViewButtonHandler;
            closeButton.gameObject.AddSimpleToolTipToObject("TT CloseEvent");
            viewButton.gameObject.AddSimpleToolTipToObject("TT ViewEvent");

            eventPanel.AddTooltipHandler("Widget Energy TT Area", EnergyTTHandler);
            eventPanel.AddTooltipHandler("Widget Virtue TT Area", VirtueTTHandler);
            eventPanel.AddTooltipHandler("Authority TT Area", AuthorityTTHandler);
            eventPanel.AddTooltipHandler("Battles TT Area", BattleRecordTTHandler);

            EventListenerEx.Get(nextMessageButton.gameObject).onClick += NextMessageButtonHandler;
            nextMessageButton.gameObject.AddSimpleToolTipToObject("TT Next Message");

            EventListenerEx.Get(previousMessageButton.gameObject).onClick += PreviousMessageButtonHandler;
            previousMessageButton.gameObject.AddSimpleToolTipToObject("TT Previous Message");

            // Any screen change closes the panel if it is open, undimming and popping the modal
            // key handler that Open pushed.
            UIManager.ScreenOpening += UIManager_ScreenOpening;

            // Captions are translated once here; only the value labels are rewritten on each Open.
            authorityLabel = eventPanel.GetComponentInChild<UILabel>("Label Authority Label");
            authorityLabel.text = TextManager.Translate("LMP Authority");
            UILabel battleLabel = eventPanel.GetComponentInChild<UILabel>("Label Battle Label");
            battleLabel.text = TextManager.Translate("LMP Battles Won");

            // The panel stays hidden until Open.
            NGUITools.SetActive(eventPanel, false);
        }
               
        /// <summary>
        /// The key handler is pushed and the screen dimmed before any display work, so Escape or
        /// any button can always reach Close, which pops that handler. lastPosition is the map
        /// square that the view button later centres the camera on.
        /// </summary>
        public static void Open(Leader ldr, SPos lastPosition, string title, string text)
        {            
            InputManager.AddModalKeyHandler(new UIHelper.ConditionalEscapeKeyHandler(() => { Close(); return true; }));
            ModalDimmer.Dim();
            
            CurrentLeader = ldr;
            LeaderPosition = lastPosition;
            descriptionLabel.text = text;
            titleLabel.text = title;
            SetLeaderDisplayData();

            // Both states come from ListDisplay's cached message list: with fewer than two
            // messages both buttons are disabled; with the first of three selected only Next is
            // enabled.
            nextMessageButton.isEnabled = ListDisplay.IsNextMessageAvailable();
            previousMessageButton.isEnabled = ListDisplay.IsPreviousMessageAvailable();

            NGUITools.SetActive(eventPanel, true);
        }

        /// <summary>
        /// Reverses Open: hide, undim, then pop the key handler that Open pushed.
        /// </summary>
        static void Close()
        {
            NGUITools.SetActive(eventPanel, false);
            ModalDimmer.UnDim();
            InputManager.PopModalKeyHandler();
        }


        /// <summary>
        /// Copies CurrentLeader's stats into the widgets.
        /// </summary>
        static void SetLeaderDisplayData()
        {
            Leader ldr = CurrentLeader;
            nameLabel.text = ldr.Name;
            NGUITools.SetActive(leaderButton.gameObject, true);

            // The widget is resized to the texture's own width and height, so each portrait is
            // drawn at its native pixel size.
            portrait.mainTexture = PortraitCache.GetPortrait(ldr.PortraitIndex, ldr.GetAge(), ldr.UseFactionLeaderPortrait);
            portrait.width = portrait.mainTexture.width;
            portrait.height = portrait.mainTexture.height;

            for (int i = 0; i < virtueIndicators.Length; i++)
            {
                // Example: Virtue 3 enables slots 0, 1 and 2 and disables slots 3 and 4.
                virtueIndicators[i].enabled = (i < ldr.Virtue);
            }
            for (int i = 0; i < energyIndicators.Length; i++)
            {
                energyIndicators[i].enabled = (i < ldr.Energy);
            }
            // Each divider is set separately, so a leader who is both faction leader and heir
            // shows both coloured dividers, and the plain divider shows only when neither flag is
            // set.
            leaderDivider.gameObject.SetActive(ldr.IsFactionLeader);
            heirDivider.gameObject.SetActive(ldr.IsFactionHeir);
            normalDivider.gameObject.SetActive(!ldr.IsFactionHeir && !ldr.IsFactionLeader);

            // Authority widgets are shown only for a faction leader or heir. For a living faction
            // leader the player's SuccessionCrisis is added: Authority 5 with SuccessionCrisis 2
            // displays 7.
            bool isDead = (CurrentLeader.CauseOfDeath != Leader.DeathType.None);
            bool isLeader = ldr.IsFactionHeir || ldr.IsFactionLeader;
            int displayedAuthority = ldr.Authority;
            if (CurrentLeader.IsFactionLeader && !isDead)
            {
                displayedAuthority += CurrentLeader.Player.SuccessionCrisis;
            }
            authorityValueLabel.text = displayedAuthority.ToString();
            NGUITools.SetActive(authorityValueLabel.gameObject, isLeader);
            NGUITools.SetActive(authorityLabel.gameObject, isLeader);
            NGUITools.SetActive(authoritySprite.gameObject, isLeader);
            // Only this sprite is null-checked; the other widgets are dereferenced as found by
            // Start.
            if (authorityBGSprite != null)
            {
                NGUITools.SetActive(authorityBGSprite.gameObject, isLeader);
            }

            // Shown as won/fought, e.g. 4/7.
            string battlesText = ldr.BattlesWon + "/" + ldr.BattlesFought;
            battlesValueLabel.text = battlesText;
        }        

        /// <summary>
        /// When state is true the leader's energy tooltip is shown with its first line as a
        /// heading; otherwise the tooltip text is cleared.
        /// </summary>
        static void EnergyTTHandler(GameObject go, bool state)
        {
            if (state)
            {
                OETooltip.ShowFirstLineAsHeading(CurrentLeader.GetEnergyToolTip());
            }
            else
            {
                OETooltip.ShowText(null);
            }
        }

        static void VirtueTTHandler(GameObject go, bool state)
        {
            if (state)
            {
                OETooltip.ShowFirstLineAsHeading(CurrentLeader.GetVirtueToolTip());
            }
            else
            {
                OETooltip.ShowText(null);
            }
        }

        /// <summary>
        /// Leaders who are neither faction leader nor heir get no tooltip, matching
        /// SetLeaderDisplayData hiding their authority widgets.
        /// </summary>
        static void AuthorityTTHandler(GameObject go, bool state)
        {
            string tooltipText;
            if (state)
            {
                if (CurrentLeader.IsFactionHeir || CurrentLeader.IsFactionLeader)
                {
                    tooltipText = (CurrentLeader.IsFactionLeader)? "TT Leader Authority" : "TT Heir Authority";
                    tooltipText = TextManager.Translate(tooltipText);
                    OETooltip.ShowFirstLineAsHeading(tooltipText);
                }
                else OETooltip.Hide();
            }
            else OETooltip.Hide();
        }

        static void BattleRecordTTHandler(GameObject go, bool state)
        {
            if(state)
            {
                // The translated text is formatted with battles won then battles fought.
                string tooltipText = TextManager.TranslateFormatted("TT Battle Record", CurrentLeader.BattlesWon, CurrentLeader.BattlesFought);
                OETooltip.ShowFirstLineAsHeading(tooltipText);
            }
            else OETooltip.Hide();
        }

        static void CloseButtonHandler(GameObject go)
        {
            Close();            
            Sound2D.PlayUI("DefaultClosePanel");
        }

        /// <summary>
        /// The camera moves only on the game screen. The target is the square's centre raised to
        /// terrain height, and the camera keeps its current Euler angles, with 200 passed through
        /// to LookAt.
        /// </summary>
        static void ViewButtonHandler(GameObject go)
        {
            Close();
            Sound2D.PlayUI("DefaultClosePanel");
            if (UIManager.CurrentScreen == UIManager.Screen.Game)
            {
                Vector3 location = SMap.SquareCenterToWorld(LeaderPosition);
                location.y = HeightMapManager.GetHeightAtPoint(location.x, location.z);
                Vector3 angles = CameraController.Instance.gameObject.transform.eulerAngles;
                CameraController.Instance.LookAt(location, angles, 200, false);
            }
        }
        /// <summary>
        /// Without this guard a hidden panel would still undim and pop a modal key handler that
        /// this panel never pushed.
        /// </summary>
        static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (eventPanel.activeSelf)
            {
                Close();
            }
        }

        /// <summary>
        /// Close runs before ListDisplay moves the selection and displays the next message, so this
        /// panel's dim and key handler are released first.
        /// </summary>
        static void NextMessageButtonHandler(GameObject go)
        {
            Close();
            Sound2D.PlayUI("DefaultButton");
            ListDisplay.ShowNextMessage();
        }

        /// <summary>
        /// Same order as NextMessageButtonHandler, stepping backward instead.
        /// </summary>
        static void PreviousMessageButtonHandler(GameObject go)
        {
            Close();
            Sound2D.PlayUI("DefaultButton");
            ListDisplay.ShowPreviousMessage();
        }
    }
}
