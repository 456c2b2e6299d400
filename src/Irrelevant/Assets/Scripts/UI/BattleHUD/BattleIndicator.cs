/*
 * Builds and drives one HUD button per battle, cloned from a shared template. Start loads that
 * template once, and AllocateIndicator must run after it. AllocateIndicator clones the template
 * under a parent panel, builds the indicator, places it on the x axis, hooks its tooltip and plays
 * a sound. The constructor finds the child sprites and then sets the faction symbols, colors and
 * strength bars from the battle's primary attacker and defender. Select, Hover and Pause change
 * the highlight and color scheme, Hit and StrengthChanged rescale the bars, and Release destroys
 * the object.
 */
namespace Irrelevant.Assets.Scripts.UI.BattleHUD
{
    using Custom.NGUI;
    using CoreGame.Battle;
    using CoreGame.Players;
    using Data_Management;
    using UI.NGUI;
    using UnityEngine;
    using UnityUtils;
    using Sound;

    public class BattleIndicator
    {
        private UISprite bgSprite;
        
        public GameObject InstanceObject;

        public bool Selected = false;
        
        public bool Paused = false;

        public BattleInstance Battle;

        private UISprite selectedSprite, battleType,
        attackerBackground, defenderBackground,
        attackerStrength, defenderStrength;

        private UITexture attackerSymbol, defenderSymbol;

        private float strengthFillScale;

        /// <summary>
        /// Shared by every indicator and set only by LoadTemplate, which Start calls, so
        /// AllocateIndicator clones nothing useful until Start has run.
        /// </summary>
        private static GameObject templateObj;


        private BattleIndicator(BattleInstance bat, GameObject go)
        {
            this.Battle = bat;
            this.InstanceObject = go;

            // FindParts must come first because it fills the sprite fields and strengthFillScale
            // that the next two calls read.
            FindParts();
            SetSymbolsAndColors();
            SetStrengthFillBars();

            // New indicators start unhighlighted, which matches Selected being false.
            selectedSprite.enabled = false;
        }

        public void SetPosition(float xPos)
        {
            ObjectHelper.SetLocalX(InstanceObject, xPos);
        }

        public static void Release(BattleIndicator bg)
        {
            bg.InstanceObject.SetActive(false);
            // Deactivating hides the button at once, since Unity's Destroy only takes effect at
            // the end of the frame.
            Object.Destroy(bg.InstanceObject);
        }

        public static BattleIndicator AllocateIndicator(BattleInstance bat, GameObject parentPanel,
            float xPos)
        {
            var newObj = NGUITools.AddChild(parentPanel, templateObj);
            var newBG = new BattleIndicator(bat, newObj);
            newBG.SetPosition(xPos);
            EventListenerEx.Get(newObj).onTooltip += newBG.battleToolTipHandler;

            // Every allocation plays the battle-start sound, so one is heard for each indicator
            // created.
            Sound2D.PlayUI("BattleBegins");

            return newBG;
        }

        // Use this for initialization
        public static void Start()
        {
            LoadTemplate();
        }

        public void Select(bool toggle)
        {
            selectedSprite.enabled = toggle;
            Selected = toggle;
        }

        public void Hover(bool toggle)
        {
            // While selected, hovering leaves the highlight alone, so moving the pointer away does
            // not hide the selection.
            if (Selected)
                return;

            selectedSprite.enabled = toggle;
        }

        public void Pause(bool toggle)
        {
            Paused = toggle;
            SetPausedColors(toggle);
        }

        public void Hit(int side)
        {
            // The side argument is unused, and both bars are recomputed from the current
            // strengths.
            SetStrengthFillBars();
        }

        public void StrengthChanged()
        {
            SetStrengthFillBars();
        }

        private static void LoadTemplate()
        {
            const string TEMPLATE_RESOURCE_PATH = "UI/Panels/UI_BattleButtonTempate/Panel_BattleButtonTemplate";
            var templatePanel = CreateHUD.LoadTemplatePanel(TEMPLATE_RESOURCE_PATH);
            templateObj = templatePanel.GetChildByName("Dummy BattleButtonTemplate", true);
        }

        private void FindParts()
        {
            bgSprite =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleButtonBG)", true);

            selectedSprite =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleSelection)", true);

            battleType =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleType)", true);

            attackerBackground =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleStrengthBG_Attacker)", true);

            defenderBackground =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleStrengthBG_Defender)", true);

            attackerStrength =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleStrengthFG_Attacker)", true);

            defenderStrength =
                InstanceObject.GetComponentInChild<UISprite>("Sprite (BattleStrengthFG_Defender)", true);

            attackerSymbol =
                InstanceObject.GetComponentInChild<UITexture>("Texture (BattleFactionSymbol_Attacker)", true);

            defenderSymbol =
                InstanceObject.GetComponentInChild<UITexture>("Texture (BattleFactionSymbol_Defender)", true);

            // The background's Y scale is the full-bar height, and SetStrengthFillBars scales both
            // foreground bars against it.
            strengthFillScale = attackerBackground.transform.localScale.y;
        }

        private void SetSymbolsAndColors()
        {
            var attacker = Battle.Attackers.Primary;
            var defender = Battle.Defenders.Primary;

            attackerSymbol.mainTexture = attacker.SymbolSet.BannerSymbol;
            defenderSymbol.mainTexture = defender.SymbolSet.BannerSymbol;

            SetPausedColors(false);
        }

        private void SetPausedColors(bool toggle)
        {
            // Unpaused, each side's colors come from its primary participant's symbol set, while
            // paused colors come from UISettings and are the same for both sides.
            if (!toggle)
            {
                var attacker = Battle.Attackers.Primary;
                var defender = Battle.Defenders.Primary;

                attackerBackground.color = attacker.SymbolSet.PrimaryColorUI;
                attackerStrength.color = attacker.SymbolSet.HelperColorUI;

                defenderBackground.color = defender.SymbolSet.PrimaryColorUI;
                defenderStrength.color = defender.SymbolSet.HelperColorUI;

                attackerSymbol.color = attacker.SymbolSet.SecondaryColorUI;
                defenderSymbol.color = defender.SymbolSet.SecondaryColorUI;
            }
            else
            {
                attackerBackground.color = UISettings.Instance.PausedBattleBG;
                attackerStrength.color = UISettings.Instance.PausedBattleFill;

                defenderBackground.color = UISettings.Instance.PausedBattleBG;
                defenderStrength.color = UISettings.Instance.PausedBattleFill;

                attackerSymbol.color = UISettings.Instance.PausedBattleSymbol;
                defenderSymbol.color = UISettings.Instance.PausedBattleSymbol;
            }
        }

        private void SetStrengthFillBars()
        {
            // Both bars are measured against the larger starting strength, so the stronger side's
            // bar starts full.
            var max = Mathf.Max(Battle.Attackers.InitialStrength, Battle.Defenders.InitialStrength);
            var maxFillStrength = 1f;

            // Small battles never fill the whole bar. If the larger initial strength is 8,
            // maxFillStrength is 8/16 = 0.5, so a full-strength side reaches half of
            // strengthFillScale. From 16 upward the factor stays at 1.
            if (max < 16)
                maxFillStrength = max/16f;

            var attackInd = Battle.Attackers.CurrentStrength/max*maxFillStrength*strengthFillScale;
            var defendInd = Battle.Defenders.CurrentStrength/max*maxFillStrength*strengthFillScale;

            attackerStrength.gameObject.SetScaleY(attackInd);
            defenderStrength.gameObject.SetScaleY(defendInd);
        }

        private void battleToolTipHandler(GameObject go, bool show)
        {
            if (show)
            {
                // The tooltip is a fixed translated text and does not depend on this battle.
                var tt = TextManager.Translate("TT Battle");
                OETooltip.ShowText(tt);
            }
            else
            {
                OETooltip.ShowText(null);
            }
        }
    }
}
