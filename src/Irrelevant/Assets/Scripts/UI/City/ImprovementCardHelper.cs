/*
 * Builds and restyles improvement cards by cloning widgets from one template card in the scene.
 * IdentifyCardTemplateElements must run first, storing the template sprites, label, size and
 * offset in static fields. AddCardSprites then copies them onto a fresh card object under fixed
 * child names. CustomizeCard finds those children by name to set the icon, status colour, damage
 * marker, turn count and progress fill. Because this state is static, one template set serves
 * every card.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Custom.NGUI;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.City
{
    class ImprovementCardHelper
    {
        /// <summary>
        /// Copied from the base template sprite, so they stay zero until
        /// IdentifyCardTemplateElements has found it.
        /// </summary>
        public static int CardWidth, CardHeight;
        public static Vector3 CardOffset;


        private static UISprite typeTemplate, cardBaseTemplate, statusTemplate, progressTemplate;
        private static UILabel turnsLabelTemplate;


        private static Dictionary<string, int> ckw;

        /// <summary>
        /// Power over findability...
        /// </summary>
        public static void IdentifyCardTemplateElements(GameObject cardHolder)
        {
            // Passing true includes inactive children, so a hidden template holder still yields
            // its sprites.
            UISprite[] sprs = cardHolder.GetComponentsInChildren<UISprite>(true);

            foreach (UISprite spr in sprs)
            {
                string name = spr.gameObject.name;
                // Matching is by GameObject name; if two children share a name, the later one in
                // the array replaces the earlier one.
                switch (name)
                {
                    case "Sprite (Building Type)":
                        typeTemplate = spr;
                        break;
                    case "Sprite (Icon Building)":
                        cardBaseTemplate = spr;
                        CardWidth = spr.width;
                        CardHeight = spr.height;
                        CardOffset = spr.transform.localPosition;
                        break;
                    case "Sprite (Building Status)":
                        statusTemplate = spr;
                        break;
                    case "Sprite (ImprovementTint)":
                        progressTemplate = spr;
                        break;
                    default:
                        MyDebug.Warning("UI", "Unknown Improvement Card Template item " + name);
                        break;
                }
            }

            // Takes the first UILabel, inactive ones included; a holder with no label makes
            // indexing the empty array throw.
            turnsLabelTemplate = cardHolder.GetComponentsInChildren<UILabel>(true)[0];
        }


        /// <summary>
        /// The child names Type, Status, Progress, Turns and Base are the keys CustomizeCard later
        /// looks up, so the two methods must use the same names.
        /// </summary>
        internal static void AddCardSprites(GameObject dummyObj, int depth, bool needTurnsLabel)
        {
            List<UIWidget> sprs = new List<UIWidget>();
            sprs.Add(NGUIUtils.AddCardItem(dummyObj, typeTemplate, "Type"));
            sprs.Add(NGUIUtils.AddCardItem(dummyObj, statusTemplate, "Status"));
            sprs.Add(NGUIUtils.AddCardItem(dummyObj, progressTemplate, "Progress"));

            if (needTurnsLabel)
                sprs.Add(NGUIUtils.AddCardLabel(dummyObj, turnsLabelTemplate, "Turns"));


            // A depth of -1 keeps the template depths; otherwise the overlays sit one above the
            // base, e.g. depth 10 puts Type, Status, Progress and Turns at 11 and Base at 10.
            if (depth != -1)
                foreach (UIWidget spr in sprs)
                    spr.depth = depth + 1;

            // Base is added after the depth loop so it keeps the lower depth, then joins the list
            // so every widget gets the same CardOffset shift.
            UISprite back = NGUIUtils.AddCardItem(dummyObj, cardBaseTemplate, "Base");
            sprs.Add(back);
            NGUIUtils.OffsetWidgetPositions(sprs, CardOffset);
            if (depth != -1)
                back.depth = depth;
        }

        internal static void CustomizeCard(GameObject card,
            CoreTypes.BuildingType bt, ImprovementCard.Status status, int turns, float progress, bool damaged)
        {
            // Both typed overloads only pull out the icon name and pass it on to the string
            // version.
            string spriteName = bt.CardIconName;
            CustomizeCard(card, spriteName, status, turns, progress, damaged);
        }
        internal static void CustomizeCard(GameObject card,
            TerrainType.ImprovementPotential improvement, ImprovementCard.Status status, int turns, float progress, bool damaged)
        {
            string spriteName = improvement.SpriteName;
            CustomizeCard(card, spriteName, status, turns, progress, damaged);
        }
        internal static void CustomizeCard(GameObject card,
            string iconName, ImprovementCard.Status status, int turns, float progress, bool damaged)
        {
            UISprite typeSprite = card.GetComponentInChild<UISprite>("Type");
            typeSprite.spriteName = iconName;
            typeSprite.SizeFromAtlas();

            Color clr;
            // The default branch covers Stalled and any other value.
            switch (status)
            {
                case ImprovementCard.Status.Available: clr = UISettings.Instance.Improvement_Available; break;
                case ImprovementCard.Status.Queued: clr = UISettings.Instance.Improvement_Queued; break;
                case ImprovementCard.Status.Existing: clr = UISettings.Instance.Improvement_Exists; break;
                default: clr = UISettings.Instance.Improvement_Stalled; break;
            }

            typeSprite.color = clr;

            UISprite statusSprite = card.GetComponentInChild<UISprite>("Status");
            // The status sprite is shown only for damaged improvements.
            statusSprite.enabled = damaged;

            UILabel turnsLabel = card.GetComponentInChild<UILabel>("Turns");
            // Cards built with needTurnsLabel false have no Turns child, hence the null check.
            if (turnsLabel != null)
            {
                // Zero hides the count, a negative value shows "--", and a positive value shows
                // the number, e.g. 3 shows "3".
                if (turns == 0)
                {
                    turnsLabel.enabled = false;
                }
                else
                {
                    turnsLabel.enabled = true;
                    if (turns < 0)
                    {
                        turnsLabel.text = "--";
                    }
                    else
                    {
                        turnsLabel.text = turns.ToString();
                    }
                }
            }

            UISprite progressSprite = card.GetComponentInChild<UISprite>("Progress");
            // NGUI fill amount runs from 0 to 1, so progress is a fraction, e.g. 0.25 fills a
            // quarter.
            progressSprite.fillAmount = progress;
        }

    }
}
