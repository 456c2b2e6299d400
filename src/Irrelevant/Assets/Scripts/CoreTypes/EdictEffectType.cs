/*
 * Enums for edicts and techs: the kinds of effect an edict can have, the area a tech or edict
 * belongs to, and the reason a requirement check fails.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.CoreTypes
{
    public enum EdictEffectType
    {
        None, Cost, PeasantUnrest, NobleUnrest, FoodProduction, Culture, Authority, Trade, BattleMorale,
            MilitiaAvailability, MilitiaSkill, CollectAgricultureTax, AddLeader, TaxCollection, SpecialPopulationTax, AdvanceEra,
        /// <summary>
        /// Num has value 19 and counts the effect kinds from None; C# allows the trailing comma
        /// after it.
        /// </summary>
        Recruitment, Income, ImmediateIncome, Num,
    }

	public enum TechEdictArea
	{
		Agriculture,
		Military,
		Economy,
		Culture,
		Naval,
		Authority,
		Misc
	}

	public enum RequirementError
    {
		None, 
		NoSettlement, 
		SettlementExists, 
		NotSettlementOwner, 
		OwnSettlement, 
		TooManyFacilities, 
		NotEnoughFacilities, 
		Never, 
		NoCapability, 
		WrongTerrain,
        WrongAdjacentTerrain,
		PopulationWrong, 
		Technology,
		Resource, 
		TradeItem, 
		PlacementDot,
		Era,
		/// <summary>
		/// Unlike the Num members elsewhere, NumTechs sits in the middle of the list, so it is an
		/// ordinary error value and not a count.
		/// </summary>
		NumTechs,
		Edict,
		Tag,
		OnwardTrade
    }
}
