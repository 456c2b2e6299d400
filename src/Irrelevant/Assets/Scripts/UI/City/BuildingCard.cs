/*
 * City UI card for a building that plays a click sound, then raises Clicked or RightClicked with
 * itself and whether Ctrl is held, and shows the building's screen name as a tooltip.
 */
using Custom.NGUI;
using static Irrelevant.Assets.Scripts.CoreGame.Settlements.BuildingQueue;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City {
    class BuildingCard : UnitCard {
        public delegate void CardAction(BuildingCard uc, bool modifier);
        public event CardAction Clicked;
        public event CardAction RightClicked;

        public BuildingType Building;
        public QueueItem QueueItem;

        private void OnClick() {
            Sound2D.PlayUI("TileClick");
            // The Ctrl state is passed to both events, so handlers can treat modified clicks
            // differently.
            bool mod = InputManager.CtrlKeyPressed();

            if(UICamera.currentTouchID == -2) { // right mouse button
                if(RightClicked != null)
                    RightClicked(this, mod);
            } else {
                if(Clicked != null)
                    Clicked(this, mod);
            }
        }

        /// <summary>
        /// Hovering shows the building's name, and leaving clears the tooltip by passing null.
        /// </summary>
        void OnTooltip(bool show) {
            if(show) {
                OETooltip.ShowText(Building.ScreenName);
            } else {
                OETooltip.ShowText(null);
            }
        }
    }
}
