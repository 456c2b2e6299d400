/*
 * Works out what a newly acquired technology opens up for a player (buildings, units, edicts and
 * terrain improvements) and turns that into notification text. Each "Unlocked" method scans a
 * global registry, skips entries whose static requirements the player already fails, and splits
 * the entries that require the technology into those it alone completes (ReqOnly) and those still
 * blocked by other requirements (Req). The "ByAcquiredTech" wrappers keep only the ReqOnly list
 * and return an empty list instead of null. GetEffectsStringForNotification combines all four
 * lists. The other helpers average settlement rate modifiers by population, find a research branch
 * with nothing selected, and apply a technology's global capability effects.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using System.Text;

public static class TechHelper
{
	/// <summary>
	/// Both out lists stay null unless at least one building lands in them, because each list is
	/// created only on its first add, so callers must null-check both.
	/// </summary>
	public static void GetBuildingsUnlocked(Technology item, Player player, out List<BuildingType> bReqOnly, out List<BuildingType> bReq)
	{
		bReqOnly = bReq = null;

		foreach (BuildingType bt in BuildingType.Types.Values)
		{
			if (!bt.StaticRequirements.Met(player)) //a building can be ruled out by technologies already had. No point in checking further if it's already ruled out.
			{
				continue;
			}

			if (bt.Requirements.RequiresTech(item))
			{
				// True here means this technology is the last missing requirement, so the building
				// becomes available as soon as it is acquired.
				if (bt.Requirements.MetExcludingTech(player, item))
				{
					if (bReqOnly == null)
					{
						bReqOnly = new List<BuildingType>();
					}
					bReqOnly.Add(bt);
				}
				else
				{
					if (bReq == null)
					{
						bReq = new List<BuildingType>();
					}
					bReq.Add(bt);
				}
			}
		}
	}

	/// <summary>
	/// The Req list is discarded, and the null check turns "nothing unlocked" into an empty list,
	/// so callers can read Count directly.
	/// </summary>
	public static List<BuildingType> GetBuildingsUnlockedByAcquiredTech(Player player, Technology item)
	{
		List<BuildingType> bReq;
		List<BuildingType> bReqOnly;

		GetBuildingsUnlocked(item, player, out bReqOnly, out bReq);

		if (bReqOnly != null)
		{
			return bReqOnly;
		}
		else
		{
			return new List<BuildingType>();
		}
	}

	/// <summary>
	/// Unlike the building and edict versions, both lists are allocated up front and are never
	/// null. Units are de-duplicated by ScreenName across both lists, so the first type met in
	/// UnitType.Types order wins, and a later type with the same ScreenName is skipped even if it
	/// would belong in the other list.
	/// </summary>
	public static void GetUnitsUnlocked(Technology item, Player player, out List<UnitType> uReqOnly, out List<UnitType> uReq)
	{
		uReq = new List<UnitType>();
		uReqOnly = new List<UnitType>();

		foreach (UnitType ut in UnitType.Types.Values)
		{
			if (!ut.StaticRequirements.Met(player)) //a unit can be ruled out by technologies already had. No point in checking further if it's already ruled out.
			{
				continue;
			}

			// A unit is kept if EraAndUnitSetSuitable holds either for the player as is or when
			// the technology's era is passed in.
			if (!GameHelper.EraAndUnitSetSuitable(ut, player) && !GameHelper.EraAndUnitSetSuitable(ut, player, item.Era))
			{
				continue;
			}

			if (ut.Requirements.RequiresTech(item))
			{
				if (ut.Requirements.MetExcludingTech(player, item))
				{
					if (uReqOnly.Exists(x => x.ScreenName == ut.ScreenName))
					{
						continue;
					}
					else if (uReq.Exists(x => x.ScreenName == ut.ScreenName))
					{
						continue;
					}
					else
					{
						uReqOnly.Add(ut);
					}
				}
				else
				{
					if (uReq.Exists(x => x.ScreenName == ut.ScreenName))
					{
						continue;
					}
					else if (uReqOnly.Exists(x => x.ScreenName == ut.ScreenName))
					{
						continue;
					}
					else
					{
						uReq.Add(ut);
					}
				}
			}
		}
	}

	public static List<UnitType> GetUnitsUnlockedByAcquiredTech(Player player, Technology item)
	{
		List<UnitType> uReqOnly = new List<UnitType>();
		List<UnitType> uReq;

		GetUnitsUnlocked(item, player, out uReqOnly, out uReq);

		if (uReqOnly != null)
		{
			return uReqOnly;
		}
		else
		{
			return new List<UnitType>();
		}
	}

	/// <summary>
	/// Uses the same lazily created, possibly null lists as GetBuildingsUnlocked, but iterates
	/// Edict.Edicts.
	/// </summary>
	public static void GetEdictsUnlocked(Technology item, Player player, out List<Edict> eReqOnly, out List<Edict> eReq)
	{
		eReqOnly = eReq = null;

		foreach (Edict e in Edict.Edicts)
		{
			if (!e.StaticRequirements.Met(player)) //a edict can be ruled out by technologies already had. No point in checking further if it's already ruled out.
			{
				continue;
			}

			if (e.Requirements.RequiresTech(item))
			{
				if (e.Requirements.MetExcludingTech(player, item))
				{
					if (eReqOnly == null)
					{
						eReqOnly = new List<Edict>();
					}
					eReqOnly.Add(e);
				}
				else
				{
					if (eReq == null)
					{
						eReq = new List<Edict>();
					}
					eReq.Add(e);
				}
			}
		}
	}

	public static List<Edict> GetEdictsUnlockedByAcquiredTech(Player player, Technology item)
	{
		List<Edict> e;
		List<Edict> eReqOnly;

		GetEdictsUnlocked(item, player, out  eReqOnly, out e);

		if (eReqOnly != null)
		{
			return eReqOnly;
		}
		else
		{
			return new List<Edict>();
		}
	}

	/// <summary>
	/// No player is involved, so there is no static-requirement or era filtering. Only improvements
	/// for which RequiresOnlyTech holds are listed, and duplicates by ScreenName keep the first one
	/// found.
	/// </summary>
	public static List<TerrainType.ImprovementPotential> GetTerrainImprovementsUnlocked(Technology item)
	{
		List<TerrainType.ImprovementPotential> tis = new List<TerrainType.ImprovementPotential>();

		foreach (TerrainType.ImprovementPotential ti in TerrainType.ImprovementPotential.ImprovementsList)
		{
			if (ti.Requirements.RequiresOnlyTech(item))
			{
				if (tis.Exists(x => x.ScreenName == ti.ScreenName))
				{
					continue;//Already added a TI grant for this technology
				}

				tis.Add(ti);
			}
		}

		return tis;
	}

	public static string GetEffectsStringForNotification(Player player, Technology item)
	{
		StringBuilder sb = new StringBuilder();

		List<BuildingType> buildings = GetBuildingsUnlockedByAcquiredTech(player, item);
		List<UnitType> units = GetUnitsUnlockedByAcquiredTech(player, item);
		List<Edict> edicts = GetEdictsUnlockedByAcquiredTech(player, item);
		List<TerrainType.ImprovementPotential> ips = GetTerrainImprovementsUnlocked(item);
		// The header line is written only when at least one of the four lists is non-empty.
		int count = buildings.Count + edicts.Count + units.Count + ips.Count;

		if (count > 0)
		{
			sb.AppendLine(TextManager.Translate("EV Items Unlocked"));

			foreach (BuildingType b in buildings)
			{
				sb.AppendLine(TextManager.Translate("EV Building") + " : " + b.ScreenName);
			}

			foreach (UnitType u in units)
			{
				sb.AppendLine(TextManager.Translate("EV Unit") + " : " + u.ScreenName);
			}

			foreach (Edict e in edicts)
			{
				sb.AppendLine(TextManager.Translate("EV Edict") + " : " + e.ScreenName);
			}

			foreach (TerrainType.ImprovementPotential ti in ips)
			{
				sb.AppendLine(TextManager.Translate("EV Improvement") + " : " + ti.ScreenName);
			}
		}


		// The trailing blank line is added only when text was written, so a technology that
		// unlocks nothing yields an empty string.
		if (sb.Length != 0)
		{
			sb.AppendLine();
		}
		return sb.ToString();
	}

	/// <summary>
	/// Returns four multipliers indexed 0 thought, 1 knowledge, 2 craft and 3 power. Each is the
	/// population-weighted average of (100 + boost - reduce) / 100. For example, a settlement of 4
	/// pop with BoostKnowledge 50 and ReduceKnowledge 10 adds 4*150/100 - 4*10/100 = 5.6 to
	/// rateMods[1], giving a ratio of 5.6 / 4 = 1.4 when it is the only populated settlement.
	/// </summary>
	public static float[] GetTotalRateModifiersFromBuildings(Player player)
	{
		int count = 0;
		float[] rateMods = new float[] { 0f, 0f, 0f, 0f };

		foreach (Settlement s in Settlement.OfPlayer(player))
		{
			int pop = s.PopManager.TotalPopulation;
			count += pop; //Check per pop because some bonuses are in effect during growth but have 0 pop.

			int boostPower = s.Capabilities.Level(CapabilityType.BoostPower) + 100;
			rateMods[3] += boostPower * pop / 100f;
			int diminishPower = s.Capabilities.Level(CapabilityType.ReducePower);
			rateMods[3] -= diminishPower * pop / 100f;

			int boostCraft = s.Capabilities.Level(CapabilityType.BoostCraft) + 100;
			rateMods[2] += boostCraft * pop / 100f;
			int diminishCraft = s.Capabilities.Level(CapabilityType.ReduceCraft);
			rateMods[2] -= diminishCraft * pop / 100f;

			int boostKnowledge = s.Capabilities.Level(CapabilityType.BoostKnowledge) + 100;
			rateMods[1] += boostKnowledge * pop / 100f;
			int diminishKnowledge = s.Capabilities.Level(CapabilityType.ReduceKnowledge);
			rateMods[1] -= diminishKnowledge * pop / 100f;

			int boostThought = s.Capabilities.Level(CapabilityType.BoostThought) + 100;
			rateMods[0] += boostThought * pop / 100f;
			int diminishThought = s.Capabilities.Level(CapabilityType.ReduceThought);
			rateMods[0] -= diminishThought * pop / 100f;
		}

		float[] ratios = new float[rateMods.Length];
		for (int i = 0; i < ratios.Length; i++)
		{
			// With no population anywhere, every ratio is 1, meaning no modification.
			if (count == 0)
			{
				ratios[i] = 1f;//To prevent /0
			}
			else
			{
				ratios[i] = rateMods[i] / count;
			}
		}

		return ratios;
	}

	/// <summary>
	/// True when some branch has no current research and at least one technology that can be
	/// researched.
	/// </summary>
	public static bool HasUnusedTechResearchSlot(Player p)
	{
		return GetFirstAreaWithUnsetTech(p) != Technology.Branch.Num;
	}
	/// <summary>
	/// Walks branches from First up to but excluding Num and returns Num as the "none found"
	/// result. Branches that already have a current item, or that have nothing researchable, are
	/// skipped.
	/// </summary>
	public static Technology.Branch GetFirstAreaWithUnsetTech(Player p)
	{
		for (Technology.Branch a = Technology.Branch.First; a < Technology.Branch.Num; a++)
		{
			Technology ct = p.TechManager.GetCurrentItem(a); //if we don't have something to research at that area then at least we should pick something

			if (ct != null)
			{
				continue;
			}

			List<Technology> avail = p.TechManager.GetTechsThatCanBeResearched(a);
			if (avail.Count <= 0)
			{
				continue;
			}

			return a;
		}
		return Technology.Branch.Num;
	}

	/// <summary>
	/// For each capability only the first matching branch runs. Roof and wall conversions pass the
	/// capability level, and any capability that some terrain class needs to become passable resets
	/// the player's stack movement caps once for each such capability.
	/// </summary>
	public static void ImplementTechGlobalEffects(Technology item, Player player)
	{
		foreach (Capability cap in item.Capabilities)
		{
			if (cap.Ability == CapabilityType.RoofTiles)
			{
				SettlementHelper.ConvertAllToRoofTiles(player, cap.Level);
			}
			else if (cap.Ability == CapabilityType.WallConstruction)
			{
				SettlementHelper.ConvertAllToWallTechLevel(player, cap.Level);
			}
			else if (MovementRules.TerrainClasses.Exists(x => x.ImpassableWithoutCap == cap.Ability))
			{
				StackHelper.ResetAllMovementCaps(player);
			}
		}
	}
}
