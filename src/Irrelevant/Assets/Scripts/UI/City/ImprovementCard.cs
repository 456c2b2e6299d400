/*
 * Draws a clickable construction card that hovers over a world position. Each frame it projects
 * that position to screen space and moves itself there. It forwards NGUI left and right clicks as
 * events that carry the card and whether Ctrl was held. It fills the hover tooltip from its
 * terrain improvement or, if that is null, its building, and it picks its background from the
 * Selected and Greyed flags it inherits.
 */
using System;
using System.Linq;

using UnityEngine;

using Custom.NGUI;

using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;

using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.HUD;


namespace Irrelevant.Assets.Scripts.UI.City
{
    class ImprovementCard : UnitCard
    {
        private static string selectedBase = "G_ExtConstructionIcon_Base_01_Selected";
        private static string selectedGreyedBase = "G_ExtConstructionIcon_Base_01_DisabledSelected";
        private static string normalBase = "G_ExtConstructionIcon_Base_01";
        private static string normalGreyedBase = "G_ExtConstructionIcon_Base_01_Disabled";
        private static string pressedBase = "G_ExtConstructionIcon_Base_01_Pressed";


        /// <summary>
        /// Sets the tint that ImprovementCardHelper.CustomizeCard gives the type icon; any value
        /// other than the first three falls to the stalled colour there.
        /// </summary>
        public enum Status
        {
            Available,
            Queued,
            Existing,
            Stalled
        }

        /// <summary>
        /// World point the card tracks; LateUpdate reads it every frame, so changing it moves the
        /// card on the next frame.
        /// </summary>
        public Vector3 WorldPos;
        public TerrainType.ImprovementPotential Improvement;
        public BuildingType Building;
        public Status CurrentStatus;

        // Events ----------------------------------------------------
        public delegate void CardAction(ImprovementCard uc, bool modifier);
        /// <summary>
        /// Raised for any click whose touch ID is not -2, which includes middle clicks; the bool
        /// reports whether Ctrl was held.
        /// </summary>
        public event CardAction Clicked;
        public event CardAction RightClicked;

        /// <summary>
        /// Runs after all Update calls, so any camera movement made in Update this frame is already
        /// reflected in the projection.
        /// </summary>
        private void LateUpdate()
        {
            Vector3 scrnPos = Camera.main.WorldToScreenPoint(WorldPos);

            // Screen space has its origin at the bottom-left, and subtracting half the screen size
            // moves it to the centre, e.g. on a 1920x1080 screen a point at (960, 540) becomes (0,
            // 0).
            scrnPos.x -= Screen.width / 2;
            scrnPos.y -= Screen.height / 2;
            // Keeps the card's own depth instead of the projected distance from the camera.
            scrnPos.z = transform.localPosition.z;

            transform.localPosition = scrnPos;

            // Snaps the card to whole pixels after the move.
            NGUITools.MakePixelPerfect(this.gameObject.transform);
        }

        /// <summary> Mouse left-click callback from NGUI </summary>
        private void OnClick()
        {
            Sound2D.PlayUI("TileClick");

            bool modifier = InputManager.CtrlKeyPressed();
            if (UICamera.currentTouchID == -2)
            {
                // right click indicated by touch ID
                if (RightClicked != null)
                    RightClicked(this, modifier);
            }
            else
            {
                if (Clicked != null)
                    Clicked(this, modifier);
            }
        }

        /// <summary>
        /// Improvement wins over Building when both are set; an improvement type that is not listed
        /// in the switch leaves txt null.
        /// </summary>
        protected override void OnTooltip(bool over)
        {
            if (!over)
            {
                // Null is passed when the pointer leaves, to hide the tooltip.
                OETooltip.ShowText(null);
                return;
            }

            string txt = null;
            if (Improvement != null)
            {
                switch (Improvement.ImprovementType)
                {
                    case TerrainImprovement.Type.Clearing:
                        txt = TextManager.Translate("TT Clear Land");
                        break;
                    case TerrainImprovement.Type.Building:
                        txt = "### TODO Tooltip ###";
                        break;
                    case TerrainImprovement.Type.Road:
                        txt = TextManager.Translate("TT Build Road");
                        break;
                    case TerrainImprovement.Type.Farm:
                        // The translated format string takes the translated target land name as
                        // its {0} argument.
                        string format = TextManager.Translate("TT Convert Land");
                        string target = TextManager.Translate(Improvement.TargetTypeName);

                        txt = string.Format(format, target);
                        break;
                }
            }
            else if(Building != null)
            {
                txt = Building.ScreenName;
            }
            OETooltip.ShowText(txt);
        }

        /// <summary>
        /// Picks one of four backgrounds from the Selected and Greyed flags inherited from
        /// UnitCard.
        /// </summary>
        protected override string GetBaseSpriteName()
        {
            if (Selected)
            {
                if (!Greyed) return selectedBase;
                else return selectedGreyedBase;

            }
            else
            {
                if (!Greyed) return normalBase;
                else return normalGreyedBase;
            }
        }

        /// <summary>
        /// The pressed look is the same whether or not the card is greyed.
        /// </summary>
        protected override string GetPressedSpriteName()
        {
            return pressedBase;

        }
    }
}
