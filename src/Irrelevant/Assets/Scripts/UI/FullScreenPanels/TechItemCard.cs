/*
 * Builds, pools and paints the cards on the full-screen technology panel. Init loads a template
 * panel once and stores the card background's atlas, width, height and depth as static values.
 * Allocate reuses a pooled card or clones the template, and Release hides a card and returns it to
 * the pool. UpdateForItem paints a card from a Technology using the current player's tech manager
 * and capabilities, while Select, SetCurrent and clicks on the background switch its outlines and
 * background sprite. Init must run before the first Create, because the clone is made from the
 * template that Init sets.
 */
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    class TechItemCard : MonoBehaviour
    {
        /// <summary>
        /// Pool of released cards shared by all instances. Allocate takes from the end, so the most
        /// recently released card is reused first.
        /// </summary>
        static System.Collections.Generic.List<TechItemCard> freeList = new System.Collections.Generic.List<TechItemCard>();
        UISprite selectedSprite;
        UISprite activeSprite;
        UISprite icon;
        UISprite colorTab;
        UISprite areaIcon;
        UISprite completionFill;
        UISprite background;
        UILabel turnsLabel;

        public bool Selected { get; private set; }
        public Technology Item { get; private set; }
        public bool ForeignItem { get; private set; }
        public bool Available { get; private set; }
        public bool Current { get; private set; }

        public static int CardWidth { get; private set; }
        public static int CardHeight { get; private set; }
        public static int CardDepth { get; private set; }
        public static UIAtlas Atlas { get; private set; }

        static GameObject template;

        /// <summary>
        /// The outline follows the flag, and the background is recomputed because Selected
        /// overrides Available when choosing the sprite.
        /// </summary>
        public void Select(bool state)
        {
            Selected = state;
            selectedSprite.enabled = state;
            SetBackgroundSprite();
        }

        public void SetCurrent(bool state)
        {
            Current = state;
            activeSprite.enabled = state;
        }

        /// <summary>
        /// Repaints the whole card from ti. It relies on the sprite fields set by FindComponents,
        /// so it only works on cards that came from Allocate. The current flag also drives the
        /// active outline further down.
        /// </summary>
        public void UpdateForItem(Technology ti, bool foreignItem, bool available, bool current)
        {
            Item = ti;
            ForeignItem = foreignItem;
            Available = available;
            Current = current;

            icon.spriteName = ti.IconName;
            Irrelevant.Assets.Scripts.UI.NGUI.NGUIUtils.SizeFromAtlas(icon);
            icon.color = UISettings.GetIconColorTechForBranch(ti.TechBranch);
            icon.MakePixelPerfect();

            // Any area outside the six listed cases hides the category icon instead of leaving a
            // stale sprite from a previous use of a pooled card.
            bool areaSpriteEnabled = true;
            switch (ti.Area)
            {
                case TechEdictArea.Military:
                    areaIcon.spriteName = "G_TechCategory_Military_01"; areaIcon.color = UISettings.Instance.TechAreaMilitaryColor;
                    break;
                case TechEdictArea.Naval:
                    areaIcon.spriteName = "G_TechCategory_Naval_01"; areaIcon.color = UISettings.Instance.TechAreaNavalColor;
                    break;
                case TechEdictArea.Agriculture:
                    areaIcon.spriteName = "G_TechCategory_Agricultural_01"; areaIcon.color = UISettings.Instance.TechAreaAgricultureColor;
                    break;
                case TechEdictArea.Economy:
                    areaIcon.spriteName = "G_TechCategory_Economy_01"; areaIcon.color = UISettings.Instance.TechAreaEconomyColor;
                    break;
                case TechEdictArea.Culture:
                    areaIcon.spriteName = "G_TechCategory_Culture_01"; areaIcon.color = UISettings.Instance.TechAreaCultureColor;
                    break;
                case TechEdictArea.Authority:
                    areaIcon.spriteName = "G_TechCategory_Authority_01"; areaIcon.color = UISettings.Instance.TechAreaAuthorityColor;
                    break;
                default:
                    areaSpriteEnabled = false;
                    break;
            }
            NGUITools.SetActive(areaIcon.gameObject, areaSpriteEnabled);
            if (areaSpriteEnabled)
            {
                Irrelevant.Assets.Scripts.UI.NGUI.NGUIUtils.SizeFromAtlas(areaIcon);
                areaIcon.MakePixelPerfect();
            }


            TechManager techManager = GameController.CurrentPlayer.TechManager;

            // An owned technology shows a full bar in its branch colour and no turn count.
            if (techManager.HasTechnology(ti))
            {
                completionFill.enabled = true;
                completionFill.fillAmount = 1.0f;
                completionFill.color = UISettings.GetFillColorTechForBranch(ti.TechBranch);
                turnsLabel.text = string.Empty;
            }
            else
            {
                // The completed amount goes straight into fillAmount, which NGUI reads as a
                // fraction from 0 to 1.
                float amountCompleted = techManager.GetAmountCompleted(ti);
                completionFill.fillAmount = amountCompleted;
                completionFill.color = UISettings.GetFillColorTechForBranch(ti.TechBranch);

                int turnsNeeded = techManager.GetCurrentTurnsNeeded(ti);
                turnsLabel.text = turnsNeeded.ToString();
            }

            activeSprite.enabled = current;

            CapabilityType areaBoostType = Technology.GetCapabilityToBoostArea(Item.Area);
            CapabilityType areaReduceType = Technology.GetCapabilityToReduceArea(Item.Area);
            // The tab colour comes from boost level minus reduce level. For example, boost 2 and
            // reduce 3 gives -1, which selects the penalty colour. A null capability type for the
            // area adds nothing.
            int netValue = 0;
            if (areaBoostType != null)
            {
                netValue += GameController.CurrentPlayer.Capabilities.Level(areaBoostType);
            }
            if (areaReduceType != null)
            {
                netValue -= GameController.CurrentPlayer.Capabilities.Level(areaReduceType);
            }

            if (netValue > 0)
            {
                colorTab.color = UISettings.Instance.TechCardTabBonusColor;
            }
            else if (netValue < 0)
            {
                colorTab.color = UISettings.Instance.TechCardTabPenaltyColor;
            }
            else
            {
                colorTab.color = UISettings.Instance.TechCardTabNeutralColor;
            }

            SetBackgroundSprite();
        }

        public static void Init()
        {
            // The template is static, so a second call returns at once and keeps the values from
            // the first load.
            if (template != null)
            {
                return;
            }
            string uiTemplatePath = "UI/Panels/UI_FullScreenTechCard_Template/Panel_TechCardTemplate";

            GameObject old = CreateHUD.LoadTemplatePanel(uiTemplatePath);
            // Only the dummy child is kept as the clone source. The static card dimensions are
            // read from its background sprite.
            template = old.GetChildByName("Dummy_TechCardTemplate", false);

            UISprite bgSprite = template.GetComponentInChild<UISprite>("Sprite (TechCardBG)", false);
            Atlas = bgSprite.atlas;
            CardWidth = bgSprite.width;
            CardHeight = bgSprite.height;
            CardDepth = bgSprite.depth;
        }

        /// <summary>
        /// Both paths end with Select(false), because a pooled card may still have been selected
        /// when it was released.
        /// </summary>
        public static TechItemCard Allocate(GameObject container)
        {
            TechItemCard card = null;
            if (freeList.Count > 0)
            {
                int index = freeList.Count - 1;
                card = freeList[index];
                freeList.RemoveAt(index);
                // A released card stays under its old container, so it has to be moved under the
                // new one before it is shown.
                card.gameObject.transform.parent = container.transform;
                NGUITools.SetActive(card.gameObject, true);
            }
            else
            {
                card = Create(container);
            }

            card.Select(false);
            return card;
        }

        /// <summary>
        /// Item and the flags keep their last values until the next UpdateForItem call.
        /// </summary>
        public void Release()
        {
            NGUITools.SetActive(gameObject, false);
            freeList.Add(this);
        }

        static TechItemCard Create(GameObject container)
        {
            // AddChild clones the template under the container. FindComponents then looks up child
            // objects by exact name, so renaming a sprite in the template leaves that field null.
            GameObject go = NGUITools.AddChild(container, template);
            TechItemCard card = go.AddComponent<TechItemCard>();
            card.FindComponents();

            card.AddEventHandlers();
            return card;
        }

        void AddEventHandlers()
        {
            // The click handler is attached only when the card is created. Pooled cards keep it,
            // so Allocate does not add it again.
            EventListenerEx.Get(background.gameObject).onClick += ClickHandler;
        }

        void FindComponents()
        {
            selectedSprite = gameObject.GetComponentInChild<UISprite>("Sprite (TechSelectionOutline)", false);
            activeSprite = gameObject.GetComponentInChild<UISprite>("Sprite (TechActiveOutline)", false);
            icon = gameObject.GetComponentInChild<UISprite>("Sprite (TechIcon)", false);
            colorTab = gameObject.GetComponentInChild<UISprite>("Sprite (TechTabColour)", false);
            areaIcon = gameObject.GetComponentInChild<UISprite>("Sprite (TechCategory)", false);
            completionFill = gameObject.GetComponentInChild<UISprite>("Sprite (TechProgressTint)", false);
            background = gameObject.GetComponentInChild<UISprite>("Sprite (TechCardBG)", false);
            turnsLabel = gameObject.GetComponentInChild<UILabel>("Label (Turns)", false);
        }

        void ClickHandler(GameObject go)
        {
            // Clicks on a card that is already selected are ignored. Otherwise TechScreen handles
            // the selection change.
            if (!Selected)
            {
                TechScreen.SelectItem(this);
            }
        }

        /// <summary>
        /// Priority order: a selected card shows the selected base, then an available card shows
        /// the normal base, and anything else shows the inactive base.
        /// </summary>
        void SetBackgroundSprite()
        {
            if (Selected)
            {
                background.spriteName = "G_Card_TechBase_01_Selected";
            }
            else if (Available)
            {
                background.spriteName = "G_Card_TechBase_01";
            }
            else
            {
                background.spriteName = "G_Card_TechBase_01_Inactive";
            }
        }
    }
}
