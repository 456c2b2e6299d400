/*
 * Builds faction symbols from three cached prefab templates (32x32, 20x20 and hex) and dresses
 * them with a faction's colours, banner symbol, relationship highlight and tooltip. LoadTemplate
 * must run before Create or CreateHex, which clone a template as a child of the given parent at a
 * local position. The Customize methods find the colour sprite and symbol texture by child name;
 * the two square variants also reset the highlight to Player or None. EnableRelationshipHighlight
 * turns a relationship into at most one visible highlight sprite, and its player-pair overload
 * first works that relationship out. SetStandardTooltip adds a collider and a nested hover
 * component that shows the faction name and relation.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.HUD {
    class FactionSymbolTemplate {
        /// <summary>
        /// Cached template objects; these stay null until LoadTemplate has run.
        /// </summary>
        private static GameObject template32;
        private static GameObject template20;
        private static GameObject templateHex;

        public FactionSymbolTemplate() {
            //EmptyConstructor
        }


        public static void LoadTemplate() {
            template32 = CreateHUD.LoadTemplatePanel("UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbol32x32");
            // Keeps only the named dummy child of the loaded panel, so each clone contains just
            // the symbol.
            template32 = ObjectHelper.GetChildByName(template32, "Dummy FactionSymbol32x32", true);

            template20 = CreateHUD.LoadTemplatePanel("UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbol20X20");
            template20 = ObjectHelper.GetChildByName(template20, "Dummy FactionSymbol20X20", true);

            templateHex = CreateHUD.LoadTemplatePanel("UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbolHex");
            templateHex = ObjectHelper.GetChildByName(templateHex, "Dummy FactionSymbolHex", true);

			// Activates all six highlight objects in both square templates, so clones later
			// control visibility only through each sprite's enabled flag in
			// EnableRelationshipHighlight.
			NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (PlayerHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (AllyHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (AtWarHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (NeutralHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (EmperorHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template32, "Sprite (OverlordHighlight)", true), true);
			NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (PlayerHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (AllyHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (AtWarHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (NeutralHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (EmperorHighlight)", true), true);
            NGUITools.SetActive(ObjectHelper.GetChildByName(template20, "Sprite (OverlordHighlight)", true), true);
        }

        /// <summary>
        /// When large is true the 32x32 template is cloned, otherwise the 20x20 one; pos is local
        /// to the parent.
        /// </summary>
        public static GameObject Create(GameObject parent, UnityEngine.Vector3 pos, bool large) {
            GameObject temp = large ? template32 : template20;
            GameObject symbol = NGUITools.AddChild(parent, temp);
            symbol.transform.localPosition = pos;
            return symbol;
        }

        public static GameObject CreateHex(GameObject parent, UnityEngine.Vector3 pos) {
            GameObject symbol = NGUITools.AddChild(parent, templateHex);
            symbol.transform.localPosition = pos;
            return symbol;
        }

        /// <summary>
        /// Same steps as CustomizeLarge: the primary colour tints the background sprite, and the
        /// banner symbol is drawn in the secondary colour.
        /// </summary>
        public static void CustomizeSmall(GameObject obj, CoreTypes.SymbolSet ss, bool player) {
            UISprite colorSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (FactionColor)", true);
            colorSprite.color = ss.PrimaryColorUI;

            UITexture symbolTexture = ObjectHelper.GetComponentInChild<UITexture>(obj, "Texture (FactionSymbol)", true);
            symbolTexture.mainTexture = ss.BannerSymbol;
            symbolTexture.color = ss.SecondaryColorUI;

            // A true flag shows the Player highlight; false turns every highlight off.
            var relType = player ? RelationshipHighlight.Player : RelationshipHighlight.None;
            EnableRelationshipHighlight(obj, relType, true);
        }

        public static void CustomizeLarge(GameObject obj, CoreTypes.SymbolSet ss, bool player) {
            UISprite colorSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (FactionColor)", true);
            colorSprite.color = ss.PrimaryColorUI;

            UITexture symbolTexture = ObjectHelper.GetComponentInChild<UITexture>(obj, "Texture (FactionSymbol)", true);
            symbolTexture.mainTexture = ss.BannerSymbol;
            symbolTexture.color = ss.SecondaryColorUI;

            var relType = player ? RelationshipHighlight.Player : RelationshipHighlight.None;
            EnableRelationshipHighlight(obj, relType, true);
        }

        /// <summary>
        /// The hex symbol uses different child names and gets no highlight.
        /// </summary>
        public static void CustomizeHex(GameObject obj, CoreTypes.SymbolSet ss) {
            UISprite colorSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite_FactionColorBG", true);
            colorSprite.color = ss.PrimaryColorUI;

            UITexture symbolTexture = ObjectHelper.GetComponentInChild<UITexture>(obj, "Texture_FactionSymbol", true);
            symbolTexture.mainTexture = ss.BannerSymbol;
            symbolTexture.color = ss.SecondaryColorUI;
        }

        /// <summary>
        /// Enables or disables the colored sqares that indicate relationships (player, ally...)
        /// </summary>
        /// <param name="obj">GameObject to be modified</param>
        /// <param name="rel">Which one should be visible</param>
        /// <param name="showOverlordOrEmpBorder">the overlord or the emprer border will only be shown if this is true</param>
        public static void EnableRelationshipHighlight(GameObject obj, RelationshipHighlight rel, bool showOverlordOrEmpBorder = true) {
            // Each sprite is enabled only when rel matches its kind, so at most one highlight is
            // visible.
            UISprite playerSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (PlayerHighlight)", true);
            playerSprite.enabled = rel == RelationshipHighlight.Player;

            UISprite allySprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (AllyHighlight)", true);
            allySprite.enabled = rel == RelationshipHighlight.Ally;

            UISprite enemySprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (AtWarHighlight)", true);
            enemySprite.enabled = rel == RelationshipHighlight.Enemy;

			UISprite neutralSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (NeutralHighlight)", true);
			// The Neutral highlight is always turned off, even when Neutral is requested.
			neutralSprite.enabled = false;
			
			UISprite emperorSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (EmperorHighlight)", true);
            emperorSprite.enabled = (rel == RelationshipHighlight.Emperor) && showOverlordOrEmpBorder;

            UISprite overlordSprite = ObjectHelper.GetComponentInChild<UISprite>(obj, "Sprite (OverlordHighlight)", true);
            // When the flag is false, an Overlord relation is shown with the ally sprite instead.
            // For example, rel Overlord with the flag false turns the overlord sprite off and the
            // ally sprite on. Emperor with the flag false shows nothing.
            if (showOverlordOrEmpBorder) {
                overlordSprite.enabled = (rel == RelationshipHighlight.Overlord);
            } else {//if shpowOverOrEmProer is turned off "overlord" acts as ally
                overlordSprite.enabled = false;
                if (rel == RelationshipHighlight.Overlord) {
                    allySprite.enabled = true;
                }
            }

        }

        /// <summary>
        /// Displays the colored sqares that indicate relationships between two players (player, ally...)
        /// </summary>
        /// <param name="relationshipPlayer">The player to be compared with</param>
        /// <param name="showOverlordOrEmpBorder">the overlord or the emprer border will only be shown if this is true</param>
        public static void EnableRelationshipHighlight(GameObject obj, CoreGame.Players.Player symbolPlayer, CoreGame.Players.Player relationshipPlayer, bool showOverlordOrEmpBorder = true) {
            // The checks run in priority order: same player, at war, overlord, recognised emperor,
            // then defensive alliance; the first match wins and the default is None. For example,
            // an overlord that is also at war shows Enemy. When the flag is false, the overlord
            // and emperor checks are skipped, so such a player shows Ally only if it is
            // defensively allied. relationshipPlayer must be non-null whenever it differs from
            // symbolPlayer.
            RelationshipHighlight rel = RelationshipHighlight.None;
            if (symbolPlayer == relationshipPlayer) {
                rel = RelationshipHighlight.Player;
            } else if (relationshipPlayer.Relations.AtWar(symbolPlayer)) {
                rel = RelationshipHighlight.Enemy;
            } else if (relationshipPlayer.Relations.OverlordIndex == symbolPlayer.Index && showOverlordOrEmpBorder) {
                rel = RelationshipHighlight.Overlord;
            } else if (relationshipPlayer.Relations.RecognizedEmperorIndex == symbolPlayer.Index && showOverlordOrEmpBorder) {
                rel = RelationshipHighlight.Emperor;
            } else if (relationshipPlayer.Relations.IsAlliedDefensively(symbolPlayer)) {
                rel = RelationshipHighlight.Ally;
            }
            EnableRelationshipHighlight(obj, rel, showOverlordOrEmpBorder);
        }

        /// <summary>
        /// sets the standart tooltip bzw attaches a simple component displaying the factionname and the relationship with the current player
        /// </summary>
        public static void SetStandardTooltip(GameObject obj, CoreGame.Players.Player p) {
            // Hover tooltips need a collider. A BoxCollider is added and fitted to the widget only
            // when no collider exists yet.
            UnityEngine.Collider collider = obj.GetComponent<UnityEngine.Collider>();
            if (collider == null) {
                collider = obj.AddComponent<UnityEngine.BoxCollider>();
                NGUITools.UpdateWidgetCollider(obj);
            }
            // An existing handler is reused, so repeated calls only replace the player it shows.
            FactionToolTipHandler tooltip = obj.GetComponent<FactionToolTipHandler>();
            if (tooltip == null) {
                tooltip = obj.AddComponent<FactionToolTipHandler>();
            }
            tooltip.player = p;
        }

        #region enums
        /// <summary>
        /// Neutral is defined, but EnableRelationshipHighlight never displays it.
        /// </summary>
        public enum RelationshipHighlight {
            None, Player, Neutral, Enemy, Ally, Emperor, Overlord
        }


        #endregion
        #region classes

        /// <summary>
        /// a simple componenent that can be added to a symbol to display a standard tooltip
        /// </summary>
        class FactionToolTipHandler : UnityEngine.MonoBehaviour {
            public CoreGame.Players.Player player;
            /// <summary>
            /// On hover, builds a heading with the faction name in bold and the relationship to the
            /// current player in brackets, coloured by that relationship. Leaving the symbol hides
            /// the tooltip. With no player set, hovering shows nothing.
            /// </summary>
            private void OnTooltip(bool over) {
                if (!over) {
                    OETooltip.Hide();
                } else {
                    if (player != null) {
                        UnityEngine.Color32 col = GameTextHelper.GetColorForRelationship(CoreGame.GameController.CurrentPlayer, player);
                        string relText = GameTextHelper.GetTextForRelationship(CoreGame.GameController.CurrentPlayer, player);
                        string tooltipHeading = "[b]" + player.Faction.FullName + "[/b] (" + relText + ")";
                        string hex = GameTextHelper.WrapTextInColor(tooltipHeading, col);
                        OETooltip.ShowText(hex);
                    }
                }
            }
        }



        #endregion
    }
}
