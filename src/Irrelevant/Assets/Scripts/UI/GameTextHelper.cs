using System;
using System.Collections.Generic;
using System.Linq;

using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UnityUtils;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI
{
	/// <summary>
	/// Builds the texts the screens show for players, units, labour and technologies. Colours are
	/// NGUI markup ("[rrggbb]text[-]"); lists are one translated name per line, and empty when
	/// there is nothing to list.
	/// </summary>
	static class GameTextHelper
	{
		/// <summary>
		/// How the viewer stands to another player, in the order the checks are made: the first
		/// that holds wins. The relationship texts are these translation keys.
		/// </summary>
		private static readonly string[] relationshipKeys = {
			"TT Your Army", "TT Enemy Army", "TT Vassal Army", "TT Overlord Army", "TT Emperor Army", "TT Friendly Army", "TT Hostile Army", "TT Neutal Army"
		};

		public static string WrapTextInColor(this string text, Color color)
		{
			return "[" + UnityUtils.Misc.RGBToHex(color) + "]" + text + "[-]";
		}

		public static Color32 GetColorForRelationship(Player viewer, Player other)
		{
			UISettings s = UISettings.Instance;
			Color32[] colors = {
				s.TextColor_Own, s.TextColor_Enemy, s.TextColor_Vassal, s.TextColor_Overlord, s.TextColor_Emperor, s.TextColor_Friendly, s.TextColor_Neutral, s.TextColor_Neutral
			};
			return colors[GetRelationship(viewer, other)];
		}

		public static string GetTextForRelationship(Player viewer, Player other)
		{
			return TextManager.Translate(relationshipKeys[GetRelationship(viewer, other)]);
		}

		/// <summary>
		/// Index into relationshipKeys.
		/// </summary>
		private static int GetRelationship(Player viewer, Player other)
		{
			if (viewer == other)
				return 0;
			if (viewer.Relations.AtWar(other))
				return 1;
			if (viewer.Relations.IsDirectOrIndirectOverlordOf(other))
				return 2;
			if (viewer.Relations.IsDirectOrIndirectVassalOf(other))
				return 3;
			if (viewer.Relations.RecognizedEmperorIndex == other.Index)
				return 4;
			if (viewer.Relations.IsAlliedDefensively(other))
				return 5;
			if (viewer.Relations.TurnsToKeepPeace(other) == 0)
				return 6;
			return 7;
		}

		/// <summary>
		/// Morale, movement, attack, defense, armour and missile attack, in that order, of the
		/// unit's first element (the missile attack with its first ammo, "-" for a unit without
		/// missiles).
		/// </summary>
		public static string[] GetStatsSummaryStrings(UnitType ut)
		{
			UnitType.Element el = ut.Elements[0];
			UnitType.Element shooter = ut.FirstShootingElement;
			return new string[] {
				ut.MoraleClass.Morale.ToString(),
				ut.MoveClass.MovePoints.ToString(),
				CombatRules.CalculateBasicAttack(el).ToString(),
				CombatRules.CalculateHeadlineDefense(el).ToString(),
				CombatRules.CalculateMissileDefense(el).ToString(),
				ut.HasMissiles ? CombatRules.CalculateBasicMissileAttack(shooter, shooter.Projectile.AmmoChoices[0]).ToString() : "-"
			};
		}

		/// <summary>
		/// The task None is the unemployed.
		/// </summary>
		public static string LaborAllocToString(PopulationManager.LabourTask task)
		{
			return TextManager.Translate(task == PopulationManager.LabourTask.None ? "DP Labor Unemployed" : "DP Labor " + task);
		}

		/// <summary>
		/// The category Num stands for a stack of mixed categories.
		/// </summary>
		public static string GetUnitCategoryText(UnitType.UnitCategory cat, int numUnits)
		{
			return TextManager.TranslateFormatted("UI Stack Composition " + (cat == UnitType.UnitCategory.Num ? "Mixed" : cat.ToString()), numUnits);
		}

		/// <summary>
		/// The description followed by a line for each of the unit's capabilities.
		/// </summary>
		public static string GetExtendedUnitDescription(UnitType ut)
		{
			string caps = GetCapabilitiesText(ut.Capabilities);
			return caps.Length == 0 ? ut.Description : ut.Description + "\n" + caps;
		}

		public static string GetCapabilitiesEffectsText(Technology item)
		{
			return GetCapabilitiesText(item.Capabilities);
		}

		/// <summary>
		/// unlocked: the units the technology makes available now; needed: those that still need
		/// something else as well.
		/// </summary>
		public static void GetUnitsUnlockedText(Technology item, Player p, out string unlocked, out string needed)
		{
			List<UnitType> reqOnly, req;
			TechHelper.GetUnitsUnlocked(item, p, out reqOnly, out req);
			unlocked = NameList(reqOnly, x => x.ScreenName);
			needed = NameList(req, x => x.ScreenName);
		}

		/// <summary>
		/// The ammunition that needs the technology; named by the key "PT " and the ID.
		/// </summary>
		public static string GetAmmoUnlockedText(Technology item)
		{
			return NameList(ProjectileType.Types.Where(x => x.RequiredTechName == item.ID), x => TextManager.Translate("PT " + x.ID));
		}

		public static void GetBuildingsUnlockedText(Technology item, Player p, out string unlocked, out string needed)
		{
			List<BuildingType> reqOnly, req;
			TechHelper.GetBuildingsUnlocked(item, p, out reqOnly, out req);
			unlocked = NameList(reqOnly, x => x.ScreenName);
			needed = NameList(req, x => x.ScreenName);
		}

		public static void GetEdictsUnlockedText(Technology item, Player p, out string unlocked, out string needed)
		{
			List<Edict> reqOnly, req;
			TechHelper.GetEdictsUnlocked(item, p, out reqOnly, out req);
			unlocked = NameList(reqOnly, x => x.ScreenName);
			needed = NameList(req, x => x.ScreenName);
		}

		/// <summary>
		/// The improvements need nothing but the technology, so they are the same for every player.
		/// </summary>
		public static string GetImprovementsUnlockedText(Technology item, Player p)
		{
			return NameList(TechHelper.GetTerrainImprovementsUnlocked(item), x => x.ScreenName);
		}

		/// <summary>
		/// Unit names are shown in the player's own colour.
		/// </summary>
		public static string AddUnitColor(string unitName)
		{
			return WrapTextInColor(unitName, UISettings.Instance.TextColor_Own);
		}

		private static string GetCapabilitiesText(CapabilityList caps)
		{
			return NameList(caps, x => x.Description);
		}

		/// <summary>
		/// A null list gives an empty text.
		/// </summary>
		private static string NameList<T>(IEnumerable<T> items, Func<T, string> name)
		{
			return items == null ? string.Empty : string.Join("\n", items.Select(name).ToArray());
		}
	}
}
