namespace Irrelevant.Assets.Scripts.UI.HUD
{
	using System.Collections.Generic;
	using UnityEngine;
	using Irrelevant.Assets.Scripts.UI.NGUI;
	using Irrelevant.Assets.Scripts.UnityUtils;
	using Irrelevant.Assets.Scripts.CoreGame;
	using Irrelevant.Assets.Scripts.CoreGame.Battle;
	using Irrelevant.Assets.Scripts.Debugging;
	using Irrelevant.Assets.Scripts.CoreTypes;

	/// <summary>
	/// Script to make the specific needed sprites from a single template 
	/// </summary>
	internal static class UnitCardHelper
	{
		#region public fields

		/// <summary>
		/// holds the card width
		/// </summary>
		public static int CardWidth;

		/// <summary>
		/// holds the card height
		/// </summary>
		public static int CardHeight;

		/// <summary>
		/// holds the small card width
		/// </summary>
		public static int SmallCardWidth;

		/// <summary>
		/// holds the small card height
		/// </summary>
		public static int SmallCardHeight;

		/// <summary>
		/// the card offset used to reposition the elements
		/// </summary>
		public static Vector3 CardOffset;

		/// <summary>
		/// the small card offset used to reposition the elements
		/// </summary>
		public static Vector3 SmallCardOffset;

		/// <summary>
		/// the row bar offset used to reposition the elements
		/// </summary>
		public static Vector3 RowBarOffset;

		#endregion

		#region private fields
		
		/// <summary>
		/// the template for Row
		/// </summary>
		private static UISprite formationLineTemplate;

		
		/// <summary>
		/// the template for experience
		/// </summary>
		private static UISprite expTemplate;

		/// <summary>
		/// the template for armour
		/// </summary>
		private static UISprite armourTemplate;

		/// <summary>
		/// the template for Chain Link
		/// </summary>
		private static UISprite chainLinkTemplate;

		/// <summary>
		/// the template for HP bars
		/// </summary>
		private static UISprite barsTemplate;

		/// <summary>
		/// the template for type
		/// </summary>
		private static UISprite typeTemplate;

		/// <summary>
		/// the template for base
		/// </summary>
		private static UISprite cardBaseTemplate;

		/// <summary>
		/// the template for the StrengthBar
		/// </summary>
		private static UISprite strengthBarTemplate;

		/// <summary>
		/// the template for the EfficiencyBar
		/// </summary>
		private static UISprite efficiencyBarTemplate;

		/// <summary>
		/// the templates for the battle plan icons
		/// </summary>
		private static UISprite[] battlePlanTemplates = new UISprite[9];

		/// <summary>
		/// Template for smallExp
		/// </summary>
		private static UISprite smallExpTemplate;

		/// <summary>
		/// Template for smallArmour
		/// </summary>
		private static UISprite smallArmourTemplate;

		/// <summary>
		/// Template for smallType
		/// </summary>
		private static UISprite smallTypeTemplate;

		/// <summary>
		/// Template for smallCardBase
		/// </summary>
		private static UISprite smallCardBaseTemplate;
		#endregion

		#region static public methods
		
		/// <summary>
		/// manages the spriteTemplates
		/// </summary>
		/// <param name="cardHolder">
		/// the reference to the card holder go
		/// </param>
		public static void IdentifyCardTemplateElements(GameObject cardHolder)
		{
			//create templates
			UISprite[] _cardElements = cardHolder.GetComponentsInChildren<UISprite>(true);

			// Templates are matched by exact GameObject name, so renaming a child in the prefab
			// silently leaves its template null apart from a warning.
			foreach (UISprite newSprite in _cardElements)
			{
				string _name = newSprite.gameObject.name;
				switch (_name)
				{
					case "Sprite (G_Stack_Line1_01)":
						formationLineTemplate = newSprite;
						// The row bar offset is taken from the formation line template's local
						// position.
						RowBarOffset = formationLineTemplate.transform.localPosition;
						break;
					case "Sprite (G_Stack_Exp3_01)":
						expTemplate = newSprite;
						break;
					case "Sprite (G_Stack_Armour_01)":
						armourTemplate = newSprite;
						break;
					case "Sprite (G_Stack_BarsBG_01)":
						barsTemplate = newSprite;
						break;
					case "Sprite (G_Stack_Type1_01)":
						typeTemplate = newSprite;
						break;
					case "Sprite (G_Stack_CardBase_01)":
						cardBaseTemplate = newSprite;
						// Card size and offset come from the base template and are later used by
						// AddCardSprites to position every child.
						CardWidth = newSprite.width;
						CardHeight = newSprite.height;
						CardOffset = newSprite.transform.localPosition;
						break;
					case "Background":
						break;
					case "Sprite (G_Stack_BarTop_01)":
						strengthBarTemplate = newSprite;
						break;
					case "Sprite (G_Stack_BarBottom_01)":
						efficiencyBarTemplate = newSprite;
						break;
					case "Sprite (G_Stack_Leader_01)":
						break;
					case "Sprite (G_Stack_Heir_01)":
						break;
					case "Sprite (G_Stack_BattlePlan_01)":
						// Battle plan templates use indexes 1 to 8; index 0 is never filled.
						battlePlanTemplates[1] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_02)":
						battlePlanTemplates[2] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_03)":
						battlePlanTemplates[3] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_04)":
						battlePlanTemplates[4] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_05)":
						battlePlanTemplates[5] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_06)":
						battlePlanTemplates[6] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_07)":
						battlePlanTemplates[7] = newSprite;
						break;
					case "Sprite (G_Stack_BattlePlan_08)":
						battlePlanTemplates[8] = newSprite;
						break;
					case "Sprite (ChainLink)":
						chainLinkTemplate = newSprite;
						break;
					default:
						MyDebug.Warning("UI", "Unknown Unit Card Template item " + _name);
						break;
				}
			}
		}
		
		/// <summary>
		/// Manages the spriteTemplates for the SmallCardHolder
		/// </summary>
		/// <param name="cardHolder"> The card holder. </param>
		public static void IdentifySmallCardTemplateElements(GameObject cardHolder)
		{
			// create templates
			UISprite[] cardElements = cardHolder.GetComponentsInChildren<UISprite>(true);

			foreach (UISprite newSprite in cardElements)
			{
				// Logs every child name, including the matched ones.
				MyDebug.Info("UI", newSprite.gameObject.name);
				string name = newSprite.gameObject.name;
				switch (name)
				{
					case "Sprite (G_Stack_Exp3_01)":
						smallExpTemplate = newSprite;
						break;
					case "Sprite (G_Stack_Armour_01)":
						smallArmourTemplate = newSprite;
						break;
					case "Sprite (G_Stack_Type1_01)":
						smallTypeTemplate = newSprite;
						break;
					case "Sprite (Icon Recruitment)":
						smallCardBaseTemplate = newSprite;
						SmallCardWidth = newSprite.width;
						SmallCardHeight = newSprite.height;
						SmallCardOffset = newSprite.transform.localPosition;
						break;
					default:
						MyDebug.Warning("UI", "Unknown Unit Small Card Template item " + name);
						break;
				}
			}
		}
		
		/// <summary>
		/// calles the method with depth set to -1
		/// </summary>
		/// <param name="dummyObj">
		/// the dummy object
		/// </param>
		internal static void AddCardSprites(GameObject dummyObj, bool smallCard)
		{
			// Depth -1 tells the overload to keep each template's own depth.
			AddCardSprites(dummyObj, -1, smallCard);
		}
		
		/// <summary>
		/// adds the different card sprites to the main card
		/// </summary>
		/// <param name="dummyObj">
		/// the dummy gameObject to handle them
		/// </param>
		/// <param name="depth"> the depty where to create the items</param>
		/// <param name="smallCard"> whether its the small or large card</param>
		internal static void AddCardSprites(GameObject dummyObj, int depth, bool smallCard)
		{
			List<UIWidget> widgetList = new List<UIWidget>();

			if (!smallCard)
			{
				// Only large cards get strength, efficiency, battle plan and bar widgets;
				// CustomizeCard(GameObject, GameUnit) looks these up by name, so it needs a large
				// card.
				UISprite _strengthBar = dummyObj.AddCardItem(strengthBarTemplate, "StrengthBar");
				widgetList.Add(_strengthBar);

				UISprite _efficiencyBar = dummyObj.AddCardItem(efficiencyBarTemplate, "EfficiencyBar");
				widgetList.Add(_efficiencyBar);
				
				// create a battleplan from the first battle plan template
				UISprite _battlePlan = dummyObj.AddCardItem(battlePlanTemplates[1], "BattlePlan");
				widgetList.Add(_battlePlan);
				
				widgetList.Add(dummyObj.AddCardItem(barsTemplate, "Bars"));
			}
			
			if (smallCard)
			{
				widgetList.Add(dummyObj.AddCardItem(smallExpTemplate, "Experience"));
				widgetList.Add(dummyObj.AddCardItem(smallArmourTemplate, "Armor"));
				widgetList.Add(dummyObj.AddCardItem(smallTypeTemplate, "Type"));
			}
			else
			{
				widgetList.Add(dummyObj.AddCardItem(expTemplate, "Experience"));
				widgetList.Add(dummyObj.AddCardItem(armourTemplate, "Armor"));
				widgetList.Add(dummyObj.AddCardItem(typeTemplate, "Type"));
				widgetList.Add(dummyObj.AddCardItem(chainLinkTemplate, "ChainLink"));
			}

			// Example: with depth 5, the Base is set to 5 and every overlay to 6, so the overlays
			// draw above the base.
			if (depth != -1)
			{
				foreach (UIWidget widget in widgetList)
				{
					widget.depth = depth + 1;
				}
			}
			
			UISprite card;
			if(smallCard)
			{
				// Base is added last so it is included in the offset but left out of the depth + 1
				// loop above.
				card = dummyObj.AddCardItem(smallCardBaseTemplate, "Base");
				widgetList.Add(card);
				NGUIUtils.OffsetWidgetPositions(widgetList, SmallCardOffset);

			}
			else
			{
				card = dummyObj.AddCardItem(cardBaseTemplate, "Base");
				widgetList.Add(card);
				NGUIUtils.OffsetWidgetPositions(widgetList, CardOffset);
			}

			if (depth != -1)
			{
				card.depth = depth;
			}
		}

		/// <summary>
		/// sets the different needed graphics in the card from the card type
		/// </summary>
		/// <param name="card">
		/// the main card which fiels are changed
		/// </param>
		internal static void CustomizeCard(GameObject card, GameUnit gu)
		{
			// The type-level setup runs first; it hides experience and the chain link, and the
			// unit-specific code below then overrides them.
			CustomizeCard(card, gu.UnitType);

			UISprite strengthBar = ObjectHelper.GetComponentInChild<UISprite>(card, "StrengthBar", false);
			// Example: 60 live of 80 elements gives a fill of 0.75. This divides by
			// NumElementsFullStrength with no check for zero.
			strengthBar.fillAmount = (float)gu.NumLiveElements / (float)gu.NumElementsFullStrength;

			UISprite efficiencyBar = ObjectHelper.GetComponentInChild<UISprite>(card, "EfficiencyBar", false);
			efficiencyBar.fillAmount =gu.CurrentEfficiency;

			UISprite exp = ObjectHelper.GetComponentInChild<UISprite>(card, "Experience", false);
			if (gu.ExperienceLevel > 0)
			{
				switch (gu.ExperienceLevel)
				{
					case 1:
						exp.spriteName = "G_Stack_Exp1_01";
						break;
					case 2:
						exp.spriteName = "G_Stack_Exp2_01";
						break;
					// Any level above 2 shows the level 3 icon.
					default://3
						exp.spriteName = "G_Stack_Exp3_01";
						break;
				}

				exp.enabled = true;
				exp.SizeFromAtlas();
				exp.MakePixelPerfect();
			}
			else
			{
				exp.enabled = false;
			}

			if (gu.HasLeader)
			{
				Leader leader = Leader.GetLeader(gu);
				// The leader or heir icon replaces the unit type sprite, and the class color is
				// reset to white.
				if (leader.IsFactionLeader || leader.IsFactionHeir)
				{
					// show the leader/heir icon
					UISprite type = ObjectHelper.GetComponentInChild <UISprite>(card, "Type", false);
					type.spriteName = leader.IsFactionLeader ? "G_Stack_Leader_01" : "G_Stack_Heir_01";
					type.SizeFromAtlas();
					type.color = Color.white;
				}
			}

			// The sprite depicts the plan we'll have - so if it's going to attack, it shows an attack sprite
			int spriteIndex = 1;
			switch (gu.BattlePlan)
			{
				case UnitBattlePlan.Ambush:
					spriteIndex = 4;
					break;
				case UnitBattlePlan.Attack:
					spriteIndex = 8;
					break;
				case UnitBattlePlan.Charge:
					spriteIndex = 7;
					break;
				case UnitBattlePlan.Defend:
					spriteIndex = 3;
					break;
				case UnitBattlePlan.Harass:
					spriteIndex = 6;
					break;
				case UnitBattlePlan.Outflank:
					spriteIndex = 5;
					break;
				case UnitBattlePlan.Reserve:
					spriteIndex = 2;
					break;
				case UnitBattlePlan.Withdraw:
					spriteIndex = 1;
					break;
			}
			
			UISprite template = battlePlanTemplates[spriteIndex];
			UISprite battlePlanIcon = ObjectHelper.GetComponentInChild<UISprite>(card, "BattlePlan", false);

			// The icon copies both the sprite name and the color of the chosen template.
			battlePlanIcon.spriteName = template.spriteName;
			battlePlanIcon.color = template.color;
			battlePlanIcon.SizeFromAtlas();			
		}

		/// <summary>
		/// sets the different needed graphics in the card
		/// </summary>
		/// <param name="card">
		/// the prefab card card
		/// </param>
		internal static void CustomizeCard(GameObject card, UnitType ut)
		{
			//set Unit Type Graphic
			UISprite type = ObjectHelper.GetComponentInChild<UISprite>(card, "Type", false);

			string name = ut.CardName;

			type.spriteName = name;
			type.SizeFromAtlas();

			Color32 newColor = GetColorForCardClass(ut);
			type.color = newColor;
			
			UISprite armor = ObjectHelper.GetComponentInChild<UISprite>(card, "Armor", false);
			// CardArmor 0 hides the icon. Levels 1 to 3 change only the color; any other value
			// keeps the sprite's previous look.
			if (ut.CardArmor == 0)
			{
				//no armor
				armor.enabled = false;
			}
			else
			{
				armor.enabled = true;
				//set Unit Armor Graphic
				if (ut.CardArmor == 1)
				{
					armor.spriteName = "G_Stack_Armour_01";
					armor.color = UISettings.Instance.colorUCard_Armour1;
				}
				else if (ut.CardArmor == 2)
				{
					armor.spriteName = "G_Stack_Armour_01";
					armor.color = UISettings.Instance.colorUCard_Armour2;
				}
				else if (ut.CardArmor == 3)
				{
					armor.spriteName = "G_Stack_Armour_01";
					armor.color = UISettings.Instance.colorUCard_Armour3;
				}
				
				armor.SizeFromAtlas();
			}

			//set Experience Level Graphic
			UISprite exp = ObjectHelper.GetComponentInChild<UISprite>(card, "Experience", false);
			// The experience icon is always hidden here; only the GameUnit overload turns it back
			// on.
			exp.enabled = false; // don't show exp level
			
			// Set whether a chain link graphic is shown
			ShowEmbarked(card, false);
		}
		
		/// <summary>
		/// Show or hide the embark icon
		/// </summary>
		/// <param name="card"> The card. </param>
		/// <param name="show"> The show. </param>
		internal static void ShowEmbarked(GameObject card, bool show)
		{
			UISprite embarkedIcon = ObjectHelper.GetComponentInChild<UISprite>(card, "ChainLink", false);
			// Small cards have no ChainLink child, so a missing icon is allowed here.
			if (embarkedIcon != null)
			{
				embarkedIcon.enabled = show;
			}
		}
		
		/// <summary>
		/// Customizes the mircoCard.
		/// </summary>
		/// <param name="card"> The card. </param>
		/// <param name="gu"> The gu. </param>
		internal static void CustomizeMircoCard(GameObject card, GameUnit gu)
		{
			UnitType ut = gu.UnitType;

			//set Unit Type Graphic
			UISprite type = ObjectHelper.GetComponentInChild<UISprite>(card, "Sprite (G_Stack_Type_01)", true);

			// GetLeader is only called when HasLeader is true; otherwise leader stays null.
			Leader leader = gu.HasLeader ? Leader.GetLeader(gu) : null;
			bool isLeader = leader != null && (leader.IsFactionLeader || leader.IsFactionHeir);

			if(isLeader)
			{
				// special case for leaders as ut's are identical sometimes in the file
				type.color = Color.white;
				type.spriteName = leader.IsFactionHeir ? "G_Stack_Heir_Small_01" : "G_Stack_Leader_Small_01";
			}
			else
			{
				type.spriteName = ut.SmallCardName;
				type.color = GetColorForCardClass(ut);
			}

			type.SizeFromAtlas();
			// Make pixel perfect to ensure it's not blurry, even when buttons change states
			NGUITools.MakePixelPerfect(type.transform);
		}

		/// <summary>
		/// gets the color of the corresponding unit type from the settings
		/// </summary>
		/// <param name="ut">the unit type</param>
		/// <returns>requested color</returns>
		public static Color32 GetColorForCardClass(UnitType ut)
		{
			UISettings uiSettings = UISettings.Instance;
			Color32 newColor;
			switch (ut.CardClass)
			{
				case UnitType.UnitCardClass.Guard:
					newColor = uiSettings.colorUCard_Guard;
					break;
				case UnitType.UnitCardClass.Levy:
					newColor = uiSettings.colorUCard_Levy;
					break;
				case UnitType.UnitCardClass.Mercenary:
					newColor = uiSettings.colorUCard_Mercenary;
					break;
				case UnitType.UnitCardClass.Noble:
					newColor = uiSettings.colorUCard_Noble;
					break;
				case UnitType.UnitCardClass.Regular:
					newColor = uiSettings.colorUCard_Regular;
					break;
				case UnitType.UnitCardClass.Special:
					newColor = uiSettings.colorUCard_Special;
					break;
				case UnitType.UnitCardClass.Tribal:
					newColor = uiSettings.colorUCard_Tribal;
					break;
				case UnitType.UnitCardClass.Leader:
					newColor = uiSettings.colorUCard_Leader;
					break;
				default:
					// Any card class not listed is drawn in opaque white.
					newColor = new Color32(255, 255, 255, 255);
					break;
			}
			return newColor;
		}

		/// <summary>
		/// Color to use for a card's class
		/// </summary>
		/// <param name="gu"> The gu. </param>
		/// <returns> The color for card class. </returns>
		public static Color32 GetColorForCardClass(GameUnit gu)
		{
			if (gu.HasLeader)
			{
				Leader leader = Leader.GetLeader(gu);
				if (leader.IsFactionLeader || leader.IsFactionHeir)
				{
					// Faction leaders and heirs always get opaque white, whatever color their unit
					// type's class would give.
					return new Color32(255, 255, 255, 255); // special case for leaders as ut's are identical sometimes in the file
				}
			}
			
			return GetColorForCardClass(gu.UnitType);
		}

        /// <summary>
        /// Adds a formation template to the given object, returning it for further modification.
        /// </summary>
        /// <param name="obj">the game object to add is to</param>
        /// <param name="name">the name of the new child</param>
        public static UISprite AddFormationTemplate(GameObject obj, string name)
        {
            return obj.AddCardItem(formationLineTemplate, name);
        }

		/// <summary>
		/// Logs an error for each unit type whose large or small card sprite is missing from the
		/// atlas; it logs but never throws.
		/// </summary>
		public static void CheckUnitCards()
		{
			UIAtlas atlas = AtlasAndFontHelper.GetAtlas("Atlas01_Ref");

			bool allOk = true;
			foreach (UnitType unitType in UnitType.Types.Values)
			{
				if (atlas.GetSprite(unitType.CardName) == null)
				{
					allOk = false;
					MyDebug.Error("UI", "Unit card not found for " + unitType.ID + " : " + unitType.CardName);
				}

				if (atlas.GetSprite(unitType.SmallCardName) == null)
				{
					allOk = false;
					MyDebug.Error("UI", "Small unit card not found for " + unitType.ID + " : " + unitType.SmallCardName);
				}
			}

			if (allOk)
			{
				MyDebug.Info("UI", "Unit cards checked, all ok");
			}
		}

		#endregion
	}
}
