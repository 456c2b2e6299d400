/*
 * Builds and drives the heads-up display shown while orders execute: letterbox bars, a row of
 * clickable battle indicators, the selected battle's name and troop counts, the faction whose turn
 * it is, brush-stroke announcements and the pause, normal and fast-forward controls. Start must
 * run once first. It loads every panel, caches their widgets, wires the button and tween callbacks
 * and subscribes to screen changes, which then switch the panels on or off. All state is static
 * and shared, chiefly the indicator list, the next free x position, the selected indicator and the
 * fastForward flag. The buttons, the hotkeys and AddBattle keep that flag in step with
 * GameController's speed.
 */
using System;
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.BattleHUD {
    internal class ExecutionPhaseHUD {

        /// <summary>
        /// Cleared whenever ShowLetterBox starts a slide and set again by
        /// bottomLetterbox_OnFinished when the bottom bar's tween completes, so callers can poll it
        /// to wait for the letterbox animation to end.
        /// </summary>
        public static bool LetterboxFinished;

        private static GameObject topLetterboxBar;
        private static GameObject bottomLetterboxBar;
        private static UISprite blbWidget;
        private static UISprite tlbWidget;

        private static GameObject topRightPanelObj;
        private static GameObject factionTurnPanelObj;
        private static GameObject battleNamePanelObj;
        private static GameObject battlePanelObj;
        private static GameObject battleIndicatorParent;
        private static GameObject speedPanelObj;
        private static GameObject announcBattlePanel;
        private static GameObject battleScorePanel;


        /// <summary>
        /// X position where the next battle indicator is placed; it starts at firstBattleXPos and
        /// advances by battleIndicatorWidth for each indicator added.
        /// </summary>
        private static float nextBattleXPos;
        /// <summary>
        /// Both come from the x positions of two placeholder sprites in FindComponents: the first
        /// slot's x and the spacing between neighbouring slots.
        /// </summary>
        private static float firstBattleXPos;
        private static float battleIndicatorWidth;

        private static UILabel battleNameLabel;
        private static UILabel factionLabel;
        private static UILabel announcementLabel;
        private static UILabel attackerCounterLabel;
        private static UILabel defenderCounterLabel;

        private static UISprite battleTypeSprite;
        private static StickyPressButton pauseBattleButton;
        private static StickyPressButton playNormalButton;
        private static StickyPressButton fastForwardButton;
        private static UIButton helpButton;
        private static UIButton escMenuButton;
        private static UISprite factionSymbolBackground;
        private static UITexture factionSymbol;

        private static GameObject attackerFactionMarker;
        private static GameObject defenderFactionMarker;

        /// <summary>
        /// Indicators in on-screen order, so a list index matches a slot; BattleOver relies on this
        /// when it lays them out again.
        /// </summary>
        private static List<BattleIndicator> battleIndicators = new List<BattleIndicator>();
        /// <summary>
        /// True while fast-forward speed (GameController speed 1) is chosen; speed 0 is normal
        /// play. The speed buttons, the MaxSpeed hotkey and AddBattle update it together with the
        /// button states.
        /// </summary>
        private static bool fastForward = false;

        private static UISprite selectBattleTypeSprite;

        private static HotkeyHandler hotKeyHandler;

        /// <summary>
        /// Indicator whose name and troop counts are shown; null when nothing is selected or the
        /// selected battle has ended.
        /// </summary>
        public static BattleIndicator SelectedBattle { get; private set; }

        /// <summary>
        /// Must be called once before any other member, because the panel objects and widgets used
        /// everywhere else are created here; AddEventHandlers needs the buttons that InitPrefabs
        /// finds.
        /// </summary>
        public static void Start() {
            InitPrefabs();
            AddEventHandlers();
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            BattleIndicator.Start();
            hotKeyHandler = new HotkeyHandler();
        }


        /// <summary>
        /// Returns the new indicator, or null when the UI is hidden or the battle is a quick
        /// battle, which gets no indicator and no announcement. With spacing 70 from a first slot
        /// at 40, the first three battles land at 40, 110 and 180 and nextBattleXPos ends at 250.
        /// </summary>
        public static BattleIndicator AddBattle(BattleInstance b) {
            if(UIManager.UIHidden) return null;

            battlePanelObj.SetActive(true);
            speedPanelObj.SetActive(true);

            BattleIndicator bi = null;

            if(!b.IsQuickBattle) {
                bi = BattleIndicator.AllocateIndicator(b, battleIndicatorParent, nextBattleXPos);
                battleIndicators.Add(bi);
                nextBattleXPos += battleIndicatorWidth;

                EventListenerEx.Get(bi.InstanceObject).onClick += BattleClicked;
                EventListenerEx.Get(bi.InstanceObject).onHover += BattleHovered;

                AddToolTips();
                // and display "new battle"
                BrushStrokeAnnouncement(b.Name);
            }

            // Applies even to quick battles: when a battle involving the human current player
            // starts during fast forward and the game is not paused, play drops back to normal
            // speed 0 and the buttons are updated to match.
            if(b.Players.Contains(GameController.CurrentPlayer) && GameController.CurrentPlayer.IsHuman) { // check if the battle is attached to the player
                if(fastForward && !GameController.IsPaused) {
                    fastForward = false;
                    GameController.SetSpeed(0.0f);
                    fastForwardButton.SetPressed(false);
                    playNormalButton.SetPressed(true);

                }
            }

            return bi;
        }

        /// <summary>
        /// Frees the indicator and clears the selection panels if it was selected. It then lays out
        /// the remaining indicators again from the first slot so no gap is left. Removing the
        /// middle one of indicators at 40, 110 and 180 moves the last to 110 and leaves
        /// nextBattleXPos at 180.
        /// </summary>
        public static void BattleOver(BattleIndicator toRemove) {
            // release the resources of the indicator toRemove
            BattleIndicator.Release(toRemove);

            // remove it from the list and undisplay it
            battleIndicators.Remove(toRemove);

            if(SelectedBattle == toRemove) {
                SelectedBattle = null;
                NGUITools.SetActive(battleNamePanelObj, false);
                NGUITools.SetActive(battleScorePanel, false);
            }

            // and shuffle back the remaining ones
            nextBattleXPos = firstBattleXPos;
            foreach(BattleIndicator bi in battleIndicators) {
                bi.SetPosition(nextBattleXPos);
                nextBattleXPos += battleIndicatorWidth;
            }
        }

        public static void NotifyBattleStrengthChanged(BattleInstance bi) {
            // Updates the counters only for the selected battle; changes to other battles are
            // ignored because the score panel shows just one battle.
            if((SelectedBattle == null) || (SelectedBattle.Battle != bi)) return;

            attackerCounterLabel.text = bi.Attackers.TotalNumber.ToString();
            defenderCounterLabel.text = bi.Defenders.TotalNumber.ToString();
        }

        //state = true show letter box
        public static void ShowLetterBox(bool state) {
            TweenPosition topLetterBoxTweenPosition = ObjectHelper.GetComponentInChild<TweenPosition>(topLetterboxBar, "Panel Slider TopLetterBox");
            TweenPosition bottomLetterBoxTweenPosition = ObjectHelper.GetComponentInChild<TweenPosition>(bottomLetterboxBar, "Panel Slider BottomLetterBox");

            // make panels visible
            topLetterboxBar.SetActive(true);
            bottomLetterboxBar.SetActive(true);

            if(state) {
                // The bars are stretched to the current screen width before sliding in so they
                // span the full width at any resolution.
                Vector3 size = tlbWidget.transform.localScale;
                size.x = Screen.width;
                tlbWidget.transform.localScale = size;

                size = blbWidget.transform.localScale;
                size.x = Screen.width;
                blbWidget.transform.localScale = size;

                // The first PlayForward sets the tween direction and ResetToBeginning rewinds to
                // the start of that direction. The second PlayForward then runs the slide from
                // there, so a slide that is still running restarts from its beginning.
                topLetterBoxTweenPosition.PlayForward();
                bottomLetterBoxTweenPosition.PlayForward();
                topLetterBoxTweenPosition.ResetToBeginning();
                bottomLetterBoxTweenPosition.ResetToBeginning();
                topLetterBoxTweenPosition.PlayForward();
                bottomLetterBoxTweenPosition.PlayForward();
            } else {
                // Same sequence in reverse: the bars restart sliding out from their fully shown
                // end position.
                topLetterBoxTweenPosition.PlayReverse();
                bottomLetterBoxTweenPosition.PlayReverse();
                topLetterBoxTweenPosition.ResetToBeginning();
                bottomLetterBoxTweenPosition.ResetToBeginning();
                topLetterBoxTweenPosition.PlayReverse();
                bottomLetterBoxTweenPosition.PlayReverse();
            }

            // Reset here so pollers wait for the tween just started; the bottom bar's finish
            // callback sets it back to true.
            LetterboxFinished = false;
        }

        /// <summary>
        /// A null player hides the turn panel. Otherwise the panel shows that player's faction
        /// name, colours, banner symbol and an era image picked by CurrentEra, where any era above
        /// 1 uses the last image.
        /// </summary>
        public static void ShowPlayerTurn(Player p) {
            if(p == null) {
                NGUITools.SetActive(factionTurnPanelObj, false);
            } else {
                NGUITools.SetActive(factionTurnPanelObj, true);
                // The UIPanel component is enabled as well as its object being activated.
                factionTurnPanelObj.GetComponent<UIPanel>().enabled = true;


                factionLabel.text = p.Faction.FullName;

                factionSymbolBackground.color = p.SymbolSet.PrimaryColorUI;

                factionSymbol.mainTexture = p.SymbolSet.BannerSymbol;
                factionSymbol.color = p.SymbolSet.SecondaryColorUI;

                UISprite eraSprite = ObjectHelper.GetComponentInChild<UISprite>(factionTurnPanelObj, "Sprite (Era)");

                if(p.CurrentEra == 0) { // city state 
                    eraSprite.spriteName = "G_ImageHolder_Symbol_Era1_01";
                } else if(p.CurrentEra == 1) { // medieval
                    eraSprite.spriteName = "G_ImageHolder_Symbol_01"; 
                } else { // modern
                    eraSprite.spriteName =  "G_ImageHolder_Symbol_Era3_01"; 
                }
            }
        }


        /// <summary>
        /// true restores the order-phase layout and shows the letterbox; false hides every panel
        /// this class owns but leaves the indicator list and selection untouched.
        /// </summary>
        public static void ShowUI(bool toggle) {
            if(toggle) {
                EnableOrderPhaseElements(toggle);

                topLetterboxBar.SetActive(true);
                bottomLetterboxBar.SetActive(true);
            } else {
                topRightPanelObj.SetActive(false);
                factionTurnPanelObj.SetActive(false);

                battleNamePanelObj.SetActive(false);
                battlePanelObj.SetActive(false);
                speedPanelObj.SetActive(false);
                announcBattlePanel.SetActive(false);
                battleScorePanel.SetActive(false);

                topLetterboxBar.SetActive(false);
                bottomLetterboxBar.SetActive(false);
            }
        }

        /// <summary>
        /// The battle name, battle row and score panels are hidden in both cases and come back only
        /// through AddBattle or SelectBattle. Enabling shows the corner and speed panels, shows the
        /// faction turn panel only during the AI turn phase, and restarts indicator placement at
        /// the first slot. Disabling releases every indicator and clears the selection.
        /// </summary>
        private static void EnableOrderPhaseElements(bool enable) {
           
            topRightPanelObj.SetActive(enable);
            factionTurnPanelObj.SetActive(enable && (GameController.CurrentPhase == GameController.GamePhase.AITurn));

            battleNamePanelObj.SetActive(false);
            battlePanelObj.SetActive(false);
            speedPanelObj.SetActive(enable);
            announcBattlePanel.SetActive(false);
            battleScorePanel.SetActive(false);

            if(enable) {
                nextBattleXPos = firstBattleXPos;
            } else {
                foreach(BattleIndicator bi in battleIndicators) {
                    BattleIndicator.Release(bi);
                }

                battleIndicators.Clear();
                SelectedBattle = null;
            }
        }

        /// <summary>
        /// Unlike ShowLetterBox, this only toggles visibility without playing the slide tween; when
        /// shown, the bars are refit to the screen width.
        /// </summary>
        private static void EnableLetterbox(bool enable) {
            topLetterboxBar.SetActive(enable);
            bottomLetterboxBar.SetActive(enable);

            if(enable) {
                Vector3 size = tlbWidget.transform.localScale;
                size.x = Screen.width;
                tlbWidget.transform.localScale = size;

                size = blbWidget.transform.localScale;
                size.x = Screen.width;
                blbWidget.transform.localScale = size;
            }
        }

        /// <summary>
        /// Each bar is attached at its own anchor, top centre and bottom centre. Its sliced sprite
        /// is cached so ShowLetterBox and EnableLetterbox can stretch its width.
        /// </summary>
        private static void CreateLetterboxBars() {

            string lb = "UI/Panels/UI_BattlePhaseHud/Panel_TopLetterBox";
            topLetterboxBar = CreateHUD.LoadAndAttachPanel(lb, CreateHUD.anchor_TC);

            lb = "UI/Panels/UI_BattlePhaseHud/Panel_BottomLetterBox";
            bottomLetterboxBar = CreateHUD.LoadAndAttachPanel(lb, CreateHUD.anchor_BC);

            tlbWidget = ObjectHelper.GetComponentInChild<UISprite>(topLetterboxBar, "SlicedSprite (G_SlicedHorizontalBar_01)");
            blbWidget = ObjectHelper.GetComponentInChild<UISprite>(bottomLetterboxBar, "SlicedSprite (G_SlicedHorizontalBar_01)");
        }

        /// <summary>
        /// Every panel must be loaded and anchored here before FindComponents looks up children
        /// inside them.
        /// </summary>
        private static void InitPrefabs() {

            CreateLetterboxBars();

            string panelName = "UI/Panels/UI_BattlePhaseHud/Panel_BattleHudRightCorner";
            topRightPanelObj = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TR);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_BottomBattles";
            battlePanelObj = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BL);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_TopBattleFactionTurn";
            factionTurnPanelObj = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TC);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_TopBattleName";
            battleNamePanelObj = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TC);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_BottomSpeed";
            speedPanelObj = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BR);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_BrushStroke";
            announcBattlePanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TC);

            panelName = "UI/Panels/UI_BattlePhaseHud/Panel_TopKillCounter";
            battleScorePanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_TC);


            // The faction turn panel takes the battle name panel's depth, so both top-centre
            // panels draw at the same depth.
            factionTurnPanelObj.GetComponent<UIPanel>().depth = battleNamePanelObj.GetComponent<UIPanel>().depth;

            // find components
            FindComponents();
        }

        /// <summary>
        /// Every lookup is by child name, so these strings must match the panel prefab hierarchy.
        /// </summary>
        private static void FindComponents() {

            UISprite battleSprite1 = ObjectHelper.GetComponentInChild<UISprite>(battlePanelObj, "Sprite (BattleIconPosition01)");
            UISprite battleSprite2 = ObjectHelper.GetComponentInChild<UISprite>(battlePanelObj, "Sprite (BattleIconPosition02)");

            // Slot spacing is measured from the prefab; placeholders at x 40 and 110 give a first
            // slot of 40 and a width of 70.
            firstBattleXPos = battleSprite1.transform.localPosition.x;
            battleIndicatorWidth = battleSprite2.transform.localPosition.x - firstBattleXPos;

            battleIndicatorParent = ObjectHelper.GetChildByName(battlePanelObj, "Scroll View");


            pauseBattleButton = ObjectHelper.GetComponentInChild<StickyPressButton>(speedPanelObj, "Image Button BattlePauseButton");
            fastForwardButton = ObjectHelper.GetComponentInChild<StickyPressButton>(speedPanelObj, "Image Button BattleFastForwardButton");
            playNormalButton = ObjectHelper.GetComponentInChild<StickyPressButton>(speedPanelObj, "Image Button BattlePlayButton");

            helpButton = ObjectHelper.GetComponentInChild<UIButton>(topRightPanelObj, "Image Button Info");
            escMenuButton = ObjectHelper.GetComponentInChild<UIButton>(topRightPanelObj, "Image Button Pause");


            battleNameLabel = ObjectHelper.GetComponentInChild<UILabel>(battleNamePanelObj, "Label (Battle Name)");
            battleTypeSprite = ObjectHelper.GetComponentInChild<UISprite>(battleNamePanelObj, "Sprite (Battle Symbol)");


            factionLabel = ObjectHelper.GetComponentInChild<UILabel>(factionTurnPanelObj, "Label (Faction Name)");
            factionSymbolBackground = ObjectHelper.GetComponentInChild<UISprite>(factionTurnPanelObj, "Sprite (FactionSymbolBackground)");
            factionSymbol = ObjectHelper.GetComponentInChild<UITexture>(factionTurnPanelObj, "Texture (FactionSymbol)");

            announcementLabel = ObjectHelper.GetComponentInChild<UILabel>(announcBattlePanel, "Label (NewBattleName)");
 
            attackerCounterLabel = ObjectHelper.GetComponentInChild<UILabel>(battleScorePanel, "Label (MenAttacking)");
            defenderCounterLabel = ObjectHelper.GetComponentInChild<UILabel>(battleScorePanel, "Label (MenDefending)");

            UISprite attackerFaction = ObjectHelper.GetComponentInChild<UISprite>(battleScorePanel, "Sprite (Faction Attacking)");
            UISprite defenderFaction = ObjectHelper.GetComponentInChild<UISprite>(battleScorePanel, "Sprite (Faction Defending)");

            selectBattleTypeSprite = ObjectHelper.GetComponentInChild<UISprite>(battleScorePanel, "Sprite (Battle Type)");

            // The placeholder faction sprites only supply positions: markers built from the
            // faction symbol template are placed there, and the placeholders are then hidden.
            attackerFactionMarker = FactionSymbolTemplate.Create(battleScorePanel, attackerFaction.transform.localPosition, true);
            defenderFactionMarker = FactionSymbolTemplate.Create(battleScorePanel, defenderFaction.transform.localPosition, true);

            NGUITools.SetActive(attackerFaction.gameObject, false);
            NGUITools.SetActive(defenderFaction.gameObject, false);
        }


        /// <summary>
        /// The buttons and tweens found in FindComponents get their callbacks here, so this must
        /// run after InitPrefabs.
        /// </summary>
        private static void AddEventHandlers() {
            // toolbar buttons
            EventListenerEx.Get(pauseBattleButton.gameObject).onClick += PauseBattleButtonHandler;
            EventListenerEx.Get(fastForwardButton.gameObject).onClick += FastForwardButtonHandler;
            EventListenerEx.Get(playNormalButton.gameObject).onClick += PlayNormalButtonHandler;
            EventListenerEx.Get(escMenuButton.gameObject).onClick += EscMenuButtonHandler;
            EventListenerEx.Get(helpButton.gameObject).onClick += HelpButtonHandler;
            CommonHandlers.AddClickHandler(topRightPanelObj, "Checkbox Button Map", CreateHUD.MinimapButtonHandler);


            // Only the first TweenAlpha found, inactive ones included, gets the fade-finished
            // callback, and its end hides the announcement panel. oneShot is false, so the
            // callback stays registered for later announcements.
            TweenAlpha[] allChildren = announcBattlePanel.GetComponentsInChildren<TweenAlpha>(true);
            EventDelegate anim2 = new EventDelegate(AnnounceFadeFinished_Handler);
            anim2.oneShot = false;
            allChildren[0].onFinished.Add(anim2);


            // Arms the one-shot callback that sets LetterboxFinished when the bottom bar's slide
            // ends.
            AddBottomLetterboxHandler();
        }

        /// <summary>
        /// Entering execution shows the order-phase panels and syncs the speed buttons from the
        /// current game speed, where any nonzero speed counts as fast forward; the pause button is
        /// released. The waiting screens drop all indicators. Those two cases do nothing while the
        /// UI is hidden, but the default case always hides the letterbox and the order-phase
        /// elements.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next) {
            switch(next) {

                case UIManager.Screen.OrderExecution:
                    if(!UIManager.UIHidden) { // whether to display hide ui for a video

                        EnableOrderPhaseElements(true);
                        fastForward = GameController.GameSpeed != 0;
                        fastForwardButton.SetPressed(fastForward);
                        playNormalButton.SetPressed(!fastForward);

                        if(pauseBattleButton.isEnabled) {
                            pauseBattleButton.SetPressed(false);
                        }

                    }
                    break;

                case UIManager.Screen.WaitForOtherPlayers:
                case UIManager.Screen.AIThinking:
                    if(!UIManager.UIHidden) {
                        EnableOrderPhaseElements(false);
                    }
                    break;

                default:
                    EnableLetterbox(false);
                    EnableOrderPhaseElements(false);
                    break;
            }
        }

        /// <summary>
        /// The caller deselects the previous indicator. SelectedBattle is set before
        /// NotifyBattleStrengthChanged runs, because that method fills the counters only for the
        /// selected battle.
        /// </summary>
        private static void SelectBattle(BattleIndicator nb) {
            nb.Select(true);
            SelectedBattle = nb;

            battleNameLabel.text = nb.Battle.Name;
            battleNamePanelObj.SetActive(true);

            NGUITools.SetActive(battleScorePanel, true);

            NotifyBattleStrengthChanged(nb.Battle);

            Player primaryAttacker = nb.Battle.Attackers.Primary;
            Player primaryDefender = nb.Battle.Defenders.Primary;

            // Each side shows its primary player's large faction marker, flagged when that player
            // is the current player, with a relationship highlight and a tooltip relative to the
            // current player.
            FactionSymbolTemplate.CustomizeLarge(attackerFactionMarker, primaryAttacker.SymbolSet, (primaryAttacker == GameController.CurrentPlayer));
            FactionSymbolTemplate.EnableRelationshipHighlight(attackerFactionMarker, primaryAttacker, GameController.CurrentPlayer);
            FactionSymbolTemplate.SetStandardTooltip(attackerFactionMarker, primaryAttacker);

            FactionSymbolTemplate.CustomizeLarge(defenderFactionMarker, primaryDefender.SymbolSet, (primaryDefender == GameController.CurrentPlayer));
            FactionSymbolTemplate.EnableRelationshipHighlight(defenderFactionMarker, primaryDefender, GameController.CurrentPlayer);
            FactionSymbolTemplate.SetStandardTooltip(defenderFactionMarker, primaryDefender);
        }

        /// <summary>
        /// Moves the camera to the centre of the battle's seed square, with the height taken from
        /// the height map at that point.
        /// </summary>
        private static void LookAtBattle(BattleInstance b) {
            Vector3 lookPosition = SMap.SquareCenterToWorld(b.SeedPoint);
            lookPosition.y = HeightMapManager.GetLimitedHeightAtPoint(lookPosition.x, lookPosition.z);

            CameraController cameraController = UnityEngine.Object.FindObjectOfType<CameraController>();
            cameraController.LookAt(lookPosition, Vector3.forward, 64, false);
        }

        /// <summary>
        /// Adds tooltips to the corner panel buttons; AddBattle calls this for each non-quick
        /// battle.
        /// </summary>
        private static void AddToolTips() {
            OETooltip.AddSimpleToolTipToButton(topRightPanelObj, "Image Button Info", "TT Help");
            OETooltip.AddSimpleToolTipToButton(topRightPanelObj, "Image Button Pause", "TT Pause Game");
            OETooltip.AddSimpleToolTipToToggle(topRightPanelObj, "Checkbox Button Map", "TT Show MM", "TT Hide MM");
        }

        /// <summary>
        /// Shows the paused state on all three buttons, pauses the game and announces it with the
        /// translated paused text.
        /// </summary>
        private static void SetPaused() {
            pauseBattleButton.SetPressed(true);
            fastForwardButton.SetPressed(false);
            playNormalButton.SetPressed(false);
            GameController.SetPaused(true);
            BrushStrokeAnnouncement(TextManager.Translate("UI Action Paused"));
        }

        /// <summary>
        /// Does nothing while an announcement is still showing, so a second announcement during the
        /// fade is dropped rather than queued. AnnounceFadeFinished_Handler hides the panel again.
        /// </summary>
        private static void BrushStrokeAnnouncement(string text) {
            if(!announcBattlePanel.activeSelf) {
                announcementLabel.text = text;
                NGUITools.SetActive(announcBattlePanel, true);

                // Reset NGUI Widget Alpha Channel (to 1) and replay TweenAlpha and SpriteAnimation
                UIWidget[] allWidgets = announcBattlePanel.GetComponentsInChildren<UIWidget>();
                foreach(UIWidget widget in allWidgets) {
                    widget.alpha = 1;
                    TweenAlpha ta = widget.GetComponent<TweenAlpha>();
                    if(ta != null) {
                        // PlayForward enables the tween in the forward direction and
                        // ResetToBeginning rewinds it, so each announcement fades from the start.
                        ta.PlayForward();
                        ta.ResetToBeginning();
                    }

                    UISpriteAnimation sa = widget.GetComponent<UISpriteAnimation>();
                    if(sa != null) {
                        sa.ResetToBeginning();
                    }
                }
            }
        }

        /// <summary>
        /// Matches the clicked object against the indicators. On a match, the previous selection is
        /// cleared, the click sound plays, the battle is selected and the camera moves to it;
        /// clicks on other objects do nothing.
        /// </summary>
        private static void BattleClicked(GameObject go) {
            foreach(BattleIndicator bi in battleIndicators) {
                if(bi.InstanceObject == go) {
                    if(SelectedBattle != null) {
                        SelectedBattle.Select(false);
                    }

                    Sound2D.PlayUI("DefaultButton");
                    SelectBattle(bi);
                    LookAtBattle(bi.Battle);
                    break;
                }
            }
        }

        /// <summary>
        /// Forwards the hover state to the matching indicator; objects that are not indicators are
        /// ignored.
        /// </summary>
        private static void BattleHovered(GameObject go, bool state) {
            foreach(BattleIndicator bi in battleIndicators) {
                if(bi.InstanceObject == go) {
                    bi.Hover(state);
                    break;
                }
            }
        }

        /// <summary>
        /// Only pauses: pressing while already paused plays the sound but changes nothing.
        /// Unpausing happens through the play and fast-forward buttons or the pause hotkey.
        /// </summary>
        private static void PauseBattleButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            if(!GameController.IsPaused) {
                SetPaused();
            }
        }

        /// <summary>
        /// Unpauses if needed, sets normal speed 0 and releases the other buttons; the pause button
        /// is only touched when it is enabled.
        /// </summary>
        private static void PlayNormalButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            fastForward = false;
            if(GameController.IsPaused) {
                GameController.SetPaused(false);
            }
            GameController.SetSpeed(0);
            if(pauseBattleButton.isEnabled) {
                pauseBattleButton.SetPressed(false);
            }
            fastForwardButton.SetPressed(false);
        }

        /// <summary>
        /// Mirror of PlayNormalButtonHandler, but it sets speed 1 and fastForward to true.
        /// </summary>
        private static void FastForwardButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            fastForward = true;
            if(GameController.IsPaused) {
                GameController.SetPaused(false);
            }
            GameController.SetSpeed(1);
            if(pauseBattleButton.isEnabled) {
                pauseBattleButton.SetPressed(false);
            }
            playNormalButton.SetPressed(false);
        }

        private static void EscMenuButtonHandler(GameObject go) {


            Sound2D.PlayUI("DefaultButton");
            PauseMenu.Open();
        }

        private static void HelpButtonHandler(GameObject go) {


            HelpScreen.Open();
        }


        /// <summary>
        /// The delegate is one-shot and NGUI removes it after it fires, so it registers itself
        /// again to catch the end of the next slide.
        /// </summary>
        private static void bottomLetterbox_OnFinished() {
            LetterboxFinished = true;
            AddBottomLetterboxHandler();
        }

        private static void AddBottomLetterboxHandler() {
            EventDelegate onFinishAnimation = new EventDelegate(bottomLetterbox_OnFinished);
            onFinishAnimation.oneShot = true;
            TweenPosition bottomLetterBoxTweenPosition = ObjectHelper.GetComponentInChild<TweenPosition>(bottomLetterboxBar, "Panel Slider BottomLetterBox");
            bottomLetterBoxTweenPosition.onFinished.Add(onFinishAnimation);
        }

        private static void factionSymbolToolTipHandler(GameObject go, bool state) {
            if(state) {
                string playerThinking = TextManager.Translate("AI Player Thinking");
                OETooltip.ShowText(playerThinking);
            } else {
                OETooltip.ShowText(null);
            }
        }

        /// <summary>
        /// Hides the panel as soon as the first fade tween finishes. The delegate is added again
        /// only when that tween's finish list is empty, so repeated calls do not stack duplicates.
        /// </summary>
        private static void AnnounceFadeFinished_Handler() {
            // Implementation of instantDisappear
            NGUITools.SetActive(announcBattlePanel, false);
            TweenAlpha[] allChildren = announcBattlePanel.GetComponentsInChildren<TweenAlpha>(true);

            EventDelegate anim2 = new EventDelegate(AnnounceFadeFinished_Handler);
            anim2.oneShot = false;

            if(allChildren[0].onFinished.Count == 0) {
                allChildren[0].onFinished.Add(anim2);
            }
        }

        #region Keyboard Shortcuts
        /// <summary>
        /// Registers itself with InputManager on construction. It handles only the speed and pause
        /// commands, and only during the execution phase.
        /// </summary>
        private class HotkeyHandler : InputManager.IHotKeyConsumer {
            public HotkeyHandler() {
                InputManager.RegisterForHotKeyEvents(this, 50);
            }

            public bool OnKey(HotKey.HotKeyCommand command, bool down) {
                if(GameController.CurrentPhase != GameController.GamePhase.OrderExecution) return false;

                // Toggles between normal and fast forward: with fastForward false, the speed
                // becomes 1 and fastForward becomes true, and pressing again sets speed 0. While
                // the game is paused, the key is consumed without any change.
                if(command == HotKey.HotKeyCommand.MaxSpeed) {
                    if(GameController.IsPaused) return true;
                    Sound2D.PlayUI("DefaultButton");
                    float gameSpeed = fastForward ? 0 : 1;
                    fastForward = !fastForward;
                    GameController.SetSpeed(gameSpeed);

                    if(pauseBattleButton.isEnabled) {
                        pauseBattleButton.SetPressed(false);
                    }
                    fastForwardButton.SetPressed(fastForward);
                    playNormalButton.SetPressed(!fastForward);

                    return true;
                } else if(command == HotKey.HotKeyCommand.Pause) {
                    Sound2D.PlayUI("DefaultButton");
                    if(GameController.IsPaused) {
                        pauseBattleButton.SetPressed(false);
                        fastForwardButton.SetPressed(fastForward);
                        playNormalButton.SetPressed(!fastForward);
                        GameController.SetPaused(false);
                    } else {
                        SetPaused();
                    }
                }

                return false;
            }
        }
        #endregion
    }
}
