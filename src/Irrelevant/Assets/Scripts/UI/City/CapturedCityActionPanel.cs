/*
 * Runs a single on-screen choice of what happens to a captured settlement: destroy, sack or
 * occupy. Start must run once before anything else, because it loads the prefab, caches its
 * labels, buttons and toggles in static fields, wires the click handlers and hides the panel. Open
 * stores the settlement, checks the toggle matching its CaptureAction and fills the description
 * text. The three toggle handlers act like radio buttons and refresh the description. Confirming
 * applies the checked action through SettlementHelper and refreshes the city and HUD displays,
 * while cancelling only closes.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UI.HUD;

namespace Irrelevant.Assets.Scripts.UI.City
{
    /// <summary>
    /// Everything is static, so there is one panel, and all methods share the same cached widgets
    /// and current settlement.
    /// </summary>
    public class CapturedCityActionPanel
    {

        static GameObject eventPanel;

        static UILabel titleLabel;
        static UILabel descriptionLabel;
        static UIButton cancelButton;
        static UIButton okButton;

        static UILabel destroyLabel;
        static UILabel sackLabel;
        static UILabel occupyLabel;
        static UIToggle destroyButton;
        static UIToggle sackButton;
        static UIToggle occupyButton;

        /// <summary>
        /// Set by Open and read by the confirm handler and SetDescriptionForAction, which both use
        /// its GarrisonStack, so Open must run before either.
        /// </summary>
        static Settlement currentSettlement;

        public static void Start()
        {
            // Load prefab
            var eventPanelPathName = "UI/Panels/UI_Notifications/Panel_CenterNotificationCapturedSettlement";
            // The children below are looked up by name, so these strings must match the prefab's
            // hierarchy.
            eventPanel = CreateHUD.LoadAndAttachPanel(eventPanelPathName, CreateHUD.anchor_CC);

            // Get the UI elements.
            titleLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label NotificationHeader");
            descriptionLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Notification");
            destroyLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Destroy");
            sackLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Sack");
            occupyLabel = ObjectHelper.GetComponentInChild<UILabel>(eventPanel, "Label Occupy");
            cancelButton = ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperCross");
            okButton = ObjectHelper.GetComponentInChild<UIButton>(eventPanel, "Image Button PaperTick");
            destroyButton = ObjectHelper.GetComponentInChild<UIToggle>(eventPanel, "Checkbox_Destroy");
            sackButton = ObjectHelper.GetComponentInChild<UIToggle>(eventPanel, "Checkbox_Sack");
            occupyButton = ObjectHelper.GetComponentInChild<UIToggle>(eventPanel, "Checkbox_Occupy");


            // The toggles are wired through the same click listener as the buttons, so their
            // handlers run on each click, after the toggle has flipped its own value.
            EventListenerEx.Get(cancelButton.gameObject).onClick += CancelButtonHandler;
            EventListenerEx.Get(okButton.gameObject).onClick += SelectButtonHandler;
            EventListenerEx.Get(destroyButton.gameObject).onClick += DestroyButtonHandler;
            EventListenerEx.Get(sackButton.gameObject).onClick += SackButtonHandler;
            EventListenerEx.Get(occupyButton.gameObject).onClick += OccupyButtonHandler;


            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(cancelButton.gameObject, "TT CloseCapturePanel");
            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(okButton.gameObject, "TT Select CaptureAction");

            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(destroyButton.gameObject, "TT Capture Action Details");
            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(sackButton.gameObject, "TT Capture Action Details");
            Custom.NGUI.OETooltip.AddSimpleToolTipToObject(occupyButton.gameObject, "TT Capture Action Details");


            titleLabel.text = TextManager.Translate("CCP Title");
            destroyLabel.text = TextManager.Translate("CCP Destroy");
            sackLabel.text = TextManager.Translate("CCP Sack");
            occupyLabel.text = TextManager.Translate("CCP Occupy");

            UIManager.ScreenOpening += UIManager_ScreenOpening;

            // The panel stays hidden until Open is called.
            NGUITools.SetActive(eventPanel, false);


        }

        public static void Open(Settlement set)
        {
            currentSettlement = set;

            // Show the panel.
            if (set.CaptureAction == SettlementCaptureAction.Destroy)
            {
                destroyButton.value = true;
                occupyButton.value = false;
                sackButton.value = false;
                SetDescriptionForAction(SettlementCaptureAction.Destroy);
            }
            else if (set.CaptureAction == SettlementCaptureAction.Sack)
            {
                sackButton.value = true;
                occupyButton.value = false;
                destroyButton.value = false;
                SetDescriptionForAction(SettlementCaptureAction.Sack);
            }
            else
            {
                occupyButton.value = true;
                destroyButton.value = false;
                sackButton.value = false;
                SetDescriptionForAction(SettlementCaptureAction.Occupy);
            }

            // The description is filled before the panel is shown, so it never appears with stale
            // text.
            NGUITools.SetActive(eventPanel, true);

        }

        public static void Close()
        {
            // Close the panel
            NGUITools.SetActive(eventPanel, false);
        }

        static void CancelButtonHandler(GameObject go)
        {
            Close();
            Sound2D.PlayUI("DefaultClosePanel");
        }

        static void SelectButtonHandler(GameObject go)
        {
            // The panel closes first. The toggles are then checked in the order occupy, sack,
            // destroy. If none is checked, confirming only closes the panel.
            Close();
            if (occupyButton.value == true)
            {

                Sound2D.PlayUI("Occupy City");
                SettlementHelper.OccupySettlementCaptureChoice(currentSettlement);
            }
            else if (sackButton.value == true)
            {
                Sound2D.PlayUI("Sack City");
                // The settlement's own garrison stack is passed as the sacking force, matching the
                // figures shown in the sack description.
                SettlementHelper.SackSettlement(currentSettlement, currentSettlement.GarrisonStack);

                // Sacking changes the city's state, so the city details, the settlement list entry
                // and the owner's money display are all redrawn.
                CityCommon.UpdateSettlementAfterLaborChange();
                CityCommon.UpdateDetails();
                ListDisplay.UpdateSettlement(currentSettlement);
                CreateHUD.UpdateMoneyDisplay(currentSettlement.Owner);
            }
            else if (destroyButton.value == true)
            {
                Sound2D.PlayUI("Destroy City");

                // A true result means the settlement was removed in one step.
                bool completelyDestroyed = SettlementHelper.AttemptDestroySettlement(currentSettlement, currentSettlement.GarrisonStack);

                if (completelyDestroyed)
                {
                    // With no city left to show, the view returns to the main game screen.
                    UIManager.ChangeScreen(UIManager.Screen.Game);
                }
                else
                {

                    CityCommon.UpdateSettlementAfterLaborChange();
                    CityCommon.UpdateDetails();
                    // Marks the settlement as being destroyed over several turns, as the
                    // multi-turn description announced.
                    currentSettlement.CaptureAction = SettlementCaptureAction.StartDestroying;
                    ListDisplay.UpdateSettlement(currentSettlement);
                    CreateHUD.UpdateMoneyDisplay(currentSettlement.Owner);
                }

            }

        }

        static void DestroyButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            SetDescriptionForAction(SettlementCaptureAction.Destroy);
            // A click on an already checked toggle flips it off, so it is forced back on to keep
            // one option always selected.
            if (destroyButton.value == false)
            {
                destroyButton.value = true;

            }
            // Clearing the other two toggles is what makes the three behave as a single choice.
            sackButton.value = false;
            occupyButton.value = false;




        }

        static void SackButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            SetDescriptionForAction(SettlementCaptureAction.Sack);

            if (sackButton.value == false)
            {
                sackButton.value = true;

            }
            destroyButton.value = false;
            occupyButton.value = false;
            
            
        }

        static void OccupyButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            SetDescriptionForAction(SettlementCaptureAction.Occupy);

            if (occupyButton.value == false)
            {
                occupyButton.value = true;
            }
            destroyButton.value = false;
            sackButton.value = false;
        }

        static void UIManager_ScreenOpening(UIManager.Screen next)
        {

        
        }

        static void SetDescriptionForAction(SettlementCaptureAction ca)
        {

            // Resetting the scroll view before and after changing the text makes its bounds follow
            // the new text length. Dragging is disabled when the text fits.
            UIScrollView sv = ObjectHelper.GetComponentInChild<UIScrollView>(eventPanel);
            sv.disableDragIfFits = true;
            sv.ResetPosition();

            var unitStack = currentSettlement.GarrisonStack;

            if (ca == SettlementCaptureAction.Destroy)
            {

                // The garrison stack sets how many turns destruction takes.
                int turnsToDestroy = SettlementHelper.GetTurnsToDestroy(currentSettlement, unitStack);

                // Exactly one turn gets fixed text. Otherwise the count is inserted, so 3 turns
                // fills placeholder {0} with 3.
                if (turnsToDestroy == 1)
                {
                    descriptionLabel.text = TextManager.Translate("CCP Totally Destroy Description");
                }
                else
                {

                    var text = TextManager.Translate("CCP Destroy Multi Turn Description");
                    descriptionLabel.text = string.Format(text, turnsToDestroy);
                }
            }
            else if (ca == SettlementCaptureAction.Sack)
            {
                // These three figures are only estimates for display; nothing is applied here.
                int lootPotential = SettlementHelper.GetPotentialLootFromSacking(currentSettlement, unitStack);
                int buildingsDamaged = SettlementHelper.GetBuildingsDamagedFromSacking(currentSettlement, unitStack);
                int populationKilled = SettlementHelper.GetPopulationKilledFromSacking(currentSettlement, unitStack);

                var text = TextManager.Translate("CCP Sack Description");
                // The argument order is loot, population killed, then buildings damaged, so the
                // translated text's {0}, {1} and {2} must follow that order.
                descriptionLabel.text = string.Format(text, lootPotential, populationKilled, buildingsDamaged);
            }
            else
            {
                // Occupy is also the fallback for any value other than Destroy or Sack.
                descriptionLabel.text = TextManager.Translate("CCP Occupy Description");
            }

            sv.ResetPosition();

        }
        

    }
}
