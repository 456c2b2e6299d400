/*
 * Builds and shows a bulleted description of a building type for a settlement, either in one
 * shared panel that is reparented under a caller's window or as plain text for other panels. The
 * panel is taken from a loaded template on the first call that needs it, and its label and border
 * sprite are cached in static fields. GetTextData puts the lines together: build blockers,
 * capabilities, resource boosts, wall or tower notes, and newly unlocked and helped recruits.
 * GetHeightForType measures that same text with NGUI to size the border, so a caller can get the
 * height first and pass it to Attach or SetHeight, then fill the label with SetDetailsForType.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.UI.Panels
{
    public class BuildingDetailsPanel
    {
        /// <summary>
        /// Guards the lazy setup. Attach, SetHeight, AdjustAttachment, GetHeightForType and
        /// SetDetailsForType run Initialize first, while Detach and IsAttachedTo return early
        /// before setup.
        /// </summary>
        private static bool initialized = false;

        //Prefab
        private static GameObject baseObject = null;

        //Components
        private static UILabel freeTextLabel;
        private static UISprite borderSprite;

        //Base Panel Sizes
        private static int initialBorderHeight = 0;
        /// <summary>
        /// Border and label heights as set in the prefab, recorded in Initialize. GetHeightForType
        /// grows or shrinks the border by how far the measured text differs from initialTextHeight.
        /// </summary>
        private static int initialTextHeight = 0;
        
        //Implementation

        public static void Attach(GameObject parent, Vector3 pos, int height)
        {
            if( !initialized )
            {
                Initialize();
            }            

            //Attach as non-root window
            NGUITools.SetActive(baseObject, false);
            // The panel is hidden before the move, and position, scale and height are all set
            // while it is hidden. Reactivating it afterwards gives it a fresh enable under its new
            // parent. The false argument keeps local values rather than world position, and the
            // next lines set them explicitly.
            baseObject.transform.SetParent(parent.transform, false);
            baseObject.transform.localPosition = pos;
            baseObject.transform.localScale = Vector3.one;
            SetHeight(height);
            NGUITools.SetActive(baseObject, true);
        }

        /// <summary>
        /// Unparents the shared panel and hides it; before any setup it does nothing.
        /// </summary>
        public static void Detach()
        {
            if( !initialized ) return;

            //Deparent to root and hide
            baseObject.transform.parent = null;
            
            NGUITools.SetActive(baseObject, false);
        }

        public static bool IsAttachedTo(GameObject obj)
        {
            if(!initialized) return false;
            // After Detach the parent is null, so this is false for any object passed in.
            return baseObject.transform.parent == obj.transform;
        }
  
        /// <summary>
        /// Sets only the border sprite height; the label keeps its own size, so callers pass a
        /// value from GetHeightForType to fit the text.
        /// </summary>
        public static void SetHeight(int height)
        {            
            if( !initialized )
            {
                Initialize();
            }

            borderSprite.height = height;
        }

        /// <summary>
        /// Moves the panel within its current parent without reparenting or resizing it.
        /// </summary>
        public static void AdjustAttachment(Vector3 newPos)
        {
            if(!initialized)
            {
                Initialize();
            }
            baseObject.transform.localPosition = newPos;
        }

        public static int GetHeightForType(CoreGame.Settlements.Settlement set, CoreTypes.BuildingType bt,  bool existingBuilding)
        {
            if(!initialized)
            {
                Initialize();
            }

            string text = BuildingDetailsPanel.GetTextData(set, bt, existingBuilding);
            
            // UpdateNGUIText loads the label's font and width settings into NGUIText's shared
            // static state. The very tall region height keeps WrapText from cutting off lines, so
            // the full text is measured.
            freeTextLabel.UpdateNGUIText();
            NGUIText.regionHeight = 9999;
            string outText;
            NGUIText.WrapText(text, out outText);          
            Vector2 printedSize = NGUIText.CalculatePrintedSize(outText);

            if (printedSize.y < 16) printedSize.y = 16;  //Minimal height.

            // Example: with a prefab border of 100 and a label height of 40, text printing 70 high
            // gives 100 + 30 = 130. Empty text prints under 16, is raised to 16, and gives 100 -
            // 24 = 76.
            int textHeightDif = (int)printedSize.y - initialTextHeight;

            return initialBorderHeight + textHeightDif;
        }

        /// <summary>
        /// Only fills the label text and does not resize the border, so the height is set
        /// separately through SetHeight or Attach.
        /// </summary>
        public static void SetDetailsForType(CoreGame.Settlements.Settlement set, CoreTypes.BuildingType bt, bool existingBuilding = false)
        {
            if(!initialized)
            {
                Initialize();
            }

            freeTextLabel.text = GetTextData(set, bt, existingBuilding);
        }

        /// <summary>
        /// The named child of the template becomes the shared panel, and the label and border
        /// sprite are found by child name, so these lookups depend on the prefab's naming.
        /// </summary>
        private static void Initialize()
        {
            //Load panel outer borders sprite
            var templatePanel = CreateHUD.LoadTemplatePanel("UI/Panels/UI_Buildings_Template/Panel_TopBuildingDetailsSegment");

            //Load actual prefab as child
            baseObject = ObjectHelper.GetChildByName(templatePanel, "Dummy TopBuildingDetailsSegment", false);
            
            //Load Components can put data into
            freeTextLabel = ObjectHelper.GetComponentInChild<UILabel>(baseObject, "Label UnitSpecialStatistics", true);
           
            borderSprite = ObjectHelper.GetComponentInChild<UISprite>(baseObject, "SlicedSprite (G_SlicedScrollPosition)", true);            

            //Record adjustments need to be made when data changes panel size.
            initialBorderHeight = borderSprite.height;
            initialTextHeight = freeTextLabel.height;
            // Both heights are read before ProcessText updates the label.
            freeTextLabel.ProcessText();

            initialized = true;
        }

        /// <summary>
        /// Builds the text item by item. Each helper adds a bullet and puts a newline only between
        /// items, so an empty result means no section applied. With existingBuilding true the
        /// build-blocker section is skipped and every capability of bt is listed.
        /// </summary>
        public static string GetTextData(CoreGame.Settlements.Settlement set, CoreTypes.BuildingType bt,  bool existingBuilding)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if(!existingBuilding)
            {
                //Insert any reasons it cant be built.     
                bool allowed;
                // InSettlement picks which ConstructionHelper check runs. The reasons are fetched
                // with the same split, only after a failed check, and each reason is shown in red.
                if (bt.InSettlement)
                {
                    allowed = CoreGame.Settlements.ConstructionHelper.CanBeConstructed(bt, set, false);
                }
                else
                {
                    allowed = CoreGame.Settlements.ConstructionHelper.CanExternalBeConstructed(bt, set, false);
                }

                if(!allowed)
                {                    
                    List<string> reasons;

                    // Normal Buildings
                    if (bt.InSettlement)
                    {
                        reasons = CoreGame.Settlements.ConstructionHelper.GetResaonsBuildingCantBeConstructed(bt, set, false);
                    }
                    // External Buildings
                    else
                    {
                        reasons = CoreGame.Settlements.ConstructionHelper.GetResaonsExternalBuildingCantBeConstructed(bt, set, false);
                    }

                    foreach (var item in reasons)
                    {
                        string tagColored = GameTextHelper.WrapTextInColor(item, Color.red);
                        AddTranslatedLineItem(sb, tagColored);                    
                    }
                }

                // Extra help info.
                if (bt.TempleSlot && allowed)
                {
                    // The single-temple note appears only for a temple-slot building that can
                    // currently be built.
                    AddLineItem(sb, "UI Only One Temple");
                }
            }


            //Add Capabilities
            //  If upgrading - just show capability improvements
            //  If a new built - show all capabilities                                                
           
            CoreTypes.CapabilityList capabilitiesToShow = bt.Capabilities;            
            // For a building not yet built that has an UpgradeTo, only the result of
            // GetImprovementsOn against UpgradeTo's capabilities is listed; otherwise all of bt's
            // capabilities are listed.
            if(!existingBuilding && (bt.UpgradeTo != null))
            {
                capabilitiesToShow = bt.Capabilities.GetImprovementsOn(bt.UpgradeTo.Capabilities);
            }

            foreach (var cap in capabilitiesToShow)
            {                
                //Allow Text overwrites.
                string desc = GetSpecializedCapDescription(set, bt, cap);
                AddTranslatedLineItem(sb, desc);

            }

            // Display boosted resources.
            CoreTypes.TradeItem itemType = CoreTypes.TradeItem.Items.Find(x => bt.Capabilities.Has(x.ProductionCapability));
            // Find returns the first trade item whose production capability this building has.
            // Because of the break, at most one boost line is added, for the first claimed
            // resource that boosts that item.
            if (itemType != null)
            {
                foreach (var kvp in set.Territory.ClaimedResources)
                {
                    if (kvp.Resource.BoostedTradeItem == itemType)
                    {
                        string text = TextManager.TranslateFormatted("UI Value Boosted By Resource", kvp.Resource.Value);
                        AddTranslatedLineItem(sb, text);
                        break;
                    }
                }
            }

            // Extra help info for walls.
            if (bt.VirtualBuilding == CoreTypes.BuildingType.VirtualBuildingType.Wall)
            {
                // Hit points come from MinWallHP when the owner's WallConstruction level is 0 and
                // from MaxWallHP otherwise, indexed one past BuildingLevel; for example, a wooden
                // wall (level 0) reads index 1.
                int wallHitPoints = set.Owner.Capabilities.Level(CoreTypes.CapabilityType.WallConstruction) == 0
                    ? Models.WallProxy.MinWallHP[bt.BuildingLevel + 1]
                    : Models.WallProxy.MaxWallHP[bt.BuildingLevel + 1];
                string hitPointsText = TextManager.TranslateFormatted("UI Wall Hit Points", wallHitPoints);

                // Wooden wall
                if (bt.BuildingLevel == 0)
                {
                    AddLineItem(sb, "UI Protects with Wall");
                    AddTranslatedLineItem(sb, hitPointsText);
                    // Both wall levels share the first two lines and differ only in the fire line.
                    AddLineItem(sb, "UI Wall Vulnerable To Fire");

                }
                // Stone wall
                else
                {
                    AddLineItem(sb, "UI Protects with Wall");
                    AddTranslatedLineItem(sb, hitPointsText);
                    AddLineItem(sb, "UI Wall Invulnerable To Fire");        
                }
            }
            else if (bt.VirtualBuilding == CoreTypes.BuildingType.VirtualBuildingType.Tower)
            {
                AddLineItem(sb, "UI Adds Shooting Galleries" );
            }

            // Add Unit Info.
            List<CoreTypes.UnitType> unitsCurrentlyAvailable = CoreGame.Settlements.SettlementHelper.GetUnitTypesAvailable(set);

            // Include any new units available.
            List<CoreTypes.UnitType> unitsAdded = CoreGame.Settlements.SettlementHelper.GetUnitTypesIfBuildingAdded(set, bt, false);
            // Units are compared by ScreenName, not by reference, so a variant whose name is
            // already recruitable is not reported as newly allowed.
            unitsAdded.RemoveAll(x => unitsCurrentlyAvailable.Exists(y => (x.ScreenName == y.ScreenName)));
            RemoveUnitsWithDuplicateName(unitsAdded);  // For instance more than chainmail.

            string unlockStr = TextManager.Translate("UI Allow Recruitment") + " : ";
            foreach (var ut in unitsAdded)
            {
                AddTranslatedLineItem(sb, unlockStr + ut.ScreenName);
            }

            // Include any existing units improvements from new units available.                        
            List<CoreTypes.UnitType> unitImprovements = CoreGame.Settlements.SettlementHelper.GetUnitTypesIfBuildingAdded(set, bt, true);            
            // The list from the true flag loses names already shown as unlocked and names already
            // recruitable, so no name appears in both recruit sections.
            unitImprovements.RemoveAll(x => unitsAdded.Exists(y => (x.ScreenName == y.ScreenName)));
            unitImprovements.RemoveAll(x => unitsCurrentlyAvailable.Exists(y => (x.ScreenName == y.ScreenName)));
            RemoveUnitsWithDuplicateName(unitImprovements);

            string improveStr = TextManager.Translate("UI Helps Recruitment") + " : ";

            foreach (var ut in unitImprovements)
            {
                AddTranslatedLineItem(sb, improveStr + ut.ScreenName);
            }

            if (sb.Length == 0)
                return string.Empty;
            else
                return sb.ToString();
        }

        // Removes future unit types with same name as currently available ones.
        private static void RemoveUnitsWithDuplicateName(List<CoreTypes.UnitType> unitList)
        {
            List<CoreTypes.UnitType> remList = new List<CoreTypes.UnitType>();

            for (int i = 0; i < unitList.Count; ++i)
            {
                     
                CoreTypes.UnitType ut = unitList[i];
                // FindIndex gives the first position of this ScreenName, so every later entry with
                // that name is queued; for example, names [A, B, A] queue the entry at index 2 and
                // leave [A, B]. Removal waits until the scan ends, so the indices being compared
                // stay valid.
                int indexOffirstInstance = unitList.FindIndex(x => x.ScreenName == ut.ScreenName);
                
                if(indexOffirstInstance < i)
                {
                    remList.Add(ut);
                }                
            }

            foreach (var item in remList)
            {
                unitList.Remove(item);
            }
        }

        private static string GetSpecializedCapDescription(CoreGame.Settlements.Settlement set, CoreTypes.BuildingType bt, CoreTypes.Capability cap)
        {
            bool breakSettlers = false;
            var pools = CoreGame.Rules.SettlementRules.RecruitmentPools;
            // Find takes the first recruitment pool whose capability matches this ability;
            // breakSettlers is set only if that pool is flagged SplitWithTribal.
            CoreGame.Rules.SettlementRules.RecruitmentPool assosciatedPool = pools.Find(x => x.Capability == cap.Ability);
            if (assosciatedPool != null && assosciatedPool.SplitWithTribal)
            {
                breakSettlers = true;
            }

            // The split wording applies only while the settlement has Flocks. Its tag is built
            // from the pool ID between "Recruit " and " Split", and the translated text gets
            // cap.Level as its first format argument.
            if(breakSettlers && set.PopManager.Flocks > 0)
            {
                string descTag = CoreTypes.Capability.MakeDescTag("Recruit " + assosciatedPool.ID + " Split");
                string descText = TextManager.Translate(descTag);
                return string.Format(descText, cap.Level);
            }            
           
            // Rules for msg.
            if (CoreTypes.Technology.CapabilityAffectsTech(cap.Ability))
            {
                // Pro-rata affects villager recruitment.
                string msg = cap.Description + " " + TextManager.Translate("UI Pro-rata effects");
                // Capabilities that affect technology keep their own description, with the
                // pro-rata note appended.
                return msg;
            }
           
            return cap.Description;
        }

        /// <summary>
        /// Takes text that is already translated or formatted. A newline goes before every item but
        /// the first, so the result has no leading or trailing break.
        /// </summary>
        private static void AddTranslatedLineItem(System.Text.StringBuilder sb, string translatedText)
        {
            if(sb.Length != 0)
                sb.AppendLine();

            sb.Append("• ");
            sb.Append(translatedText);
        }

        /// <summary>
        /// Same layout as AddTranslatedLineItem, but the argument is a text key that is translated
        /// here.
        /// </summary>
        private static void AddLineItem(System.Text.StringBuilder sb, string untranslatedText)
        {
            if (sb.Length != 0)
                sb.AppendLine();

            sb.Append("• ");
            sb.Append(TextManager.Translate(untranslatedText));
        }

        /// <summary>
        /// Translates the key and fills its first placeholder with param; the float overload below
        /// works the same way.
        /// </summary>
        private static void AddFormattedLineItem(System.Text.StringBuilder sb, string untranslatedText, int param)
        {
            if (sb.Length != 0)
                sb.AppendLine();

            sb.Append("• ");
            string textForm = TextManager.Translate(untranslatedText);
            sb.AppendFormat(textForm, param);
        }

        private static void AddFormattedLineItem(System.Text.StringBuilder sb, string untranslatedText, float param)
        {
            if (sb.Length != 0)
                sb.AppendLine();

            sb.Append("• ");
            string textForm = TextManager.Translate(untranslatedText);
            sb.AppendFormat(textForm, param);
        }

        public static bool isSplitWithTribalCap  {get; set;}
    }
}
