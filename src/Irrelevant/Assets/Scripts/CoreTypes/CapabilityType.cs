/*
 * Defines every capability kind as a static instance that registers itself in a shared list at
 * construction, giving each one an Index equal to its registration order. Each instance carries a
 * bit-flag set of holder kinds it may be attached to, a MaxLevel, and whether repeat grants add
 * up. StringToType finds a type by its ID and is handed to SerializeByID by the static
 * constructor. That constructor runs after all static field initialisers, so lookups by ID only
 * ever search a fully built list.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
	//Actual game types are all type-constructed, no resource need be specified as it's
	// all hard coded and defined below

	//Don't need to serialize the types since they are hard coded. We just need to serialize by ID
	[Serializable]
	public class CapabilityType : SerializeByID
	{
		/// <summary>
		/// Bit flags combined with |; CapabilityList.AddCapability rejects a type when its
		/// Suitability ANDed with the requested flag is 0.
		/// </summary>
		public enum SuitableFor
		{
			None = 0,
			Unit = 1,
			Building = 2,
			Player = 4,
			/// <summary>
			/// int.MaxValue has every low bit set, so Any ANDed with Unit, Building or Player is
			/// never 0.
			/// </summary>
			Any = int.MaxValue
		}

		/// <summary>
		/// Position in _types at construction, so inserting or reordering a static instance below
		/// shifts the Index of every later one.
		/// </summary>
		public int Index { get; private set; }
		private SuitableFor _suitability;
		public SuitableFor Suitability { get { return _suitability; } }

		/// <summary>
		/// Each is true when the matching flag bit is set. For example, Building | Player is 6,
		/// which gives false for Unit (bit 1) and true for the other two.
		/// </summary>
		public bool Unit { get { return (_suitability & SuitableFor.Unit) != 0; } }
		public bool SuitableForBuilding { get { return (_suitability & SuitableFor.Building) != 0; } }
		public bool SuitableForPlayer { get { return (_suitability & SuitableFor.Player) != 0; } }

		/// <summary>
		/// 1 marks on/off capabilities, 10 the two city range types, and int.MaxValue open-ended
		/// ones. CapabilityList.Add passes summed cumulative levels to ClampMax with this value.
		/// </summary>
		private int _maxLevel;
		public int MaxLevel { get { return _maxLevel; } }

		/// <summary>
		/// Set only through the perLevelDesc constructor argument; among the types below only Wall
		/// Construction passes true.
		/// </summary>
		public bool PerLevelDescription { get; private set; }

		/// <summary>
		/// Must be declared above the static instances: static field initialisers run in textual
		/// order, and each instance's constructor adds itself to this list, which would still be
		/// null if it came later.
		/// </summary>
		static List<CapabilityType> _types = new List<CapabilityType>(100);
		/// <summary>
		/// Returns the live registry rather than a copy.
		/// </summary>
		public static List<CapabilityType> Types { get { return _types; } }

		/// <summary>
		/// When true, CapabilityList.Add sums levels of repeat grants; when false, it keeps the
		/// higher level and GetImprovementsOn reports the full level rather than the difference.
		/// </summary>
		public bool Cumulative { get; private set; }

		/// <summary>
		/// Non-cumulative with no per-level description.
		/// </summary>
		public CapabilityType(string name, SuitableFor suitability, int maxLevel) : this(name, false, suitability, maxLevel, false) { }

		/// <summary>
		/// Non-cumulative, with the per-level description flag chosen by the caller.
		/// </summary>
		public CapabilityType(string name, SuitableFor suitability, int maxLevel, bool perLevelDesc) : this(name, false, suitability, maxLevel, perLevelDesc) { }

		/// <summary>
		/// Every overload ends here, so every instance created anywhere, not just the static fields
		/// below, is registered and becomes findable by StringToType.
		/// </summary>
		public CapabilityType(string name, bool cumulative, SuitableFor suitability, int maxLevel, bool perLevelDesc = false)
		{
			ID = name;
			_suitability = suitability;
			_maxLevel = maxLevel;
			Cumulative = cumulative;
			PerLevelDescription = perLevelDesc;
			// Read before the Add, so the first type gets 0 and each later one the previous count.
			Index = _types.Count;
			_types.Add(this);
		}

		/// <summary>
		/// Runs after all static field initialisers in this class, so every built-in type is
		/// already in _types when StringToType is registered for deserialisation.
		/// </summary>
		static CapabilityType()
		{
			SerializeByID.SetSerializtionData(typeof(CapabilityType), "CapabilityType", StringToType);
		}

		/// <summary>
		/// Linear, case-sensitive scan by ID that returns the first match. When no ID matches it
		/// returns null, which callers such as CapabilityList.AddCapability treat as an unknown
		/// reference.
		/// </summary>
		public static CapabilityType StringToType(string s)
		{
			foreach (CapabilityType ct in _types)
			{
				if (ct.ID == s)
				{
					return ct;
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the ID so the type prints as its data name.
		/// </summary>
		public override string ToString()
		{
			return ID;
		}

		/// <summary>
		/// Built-in types, constructed and registered in this order when the class is first used.
		/// Their ID strings are the names XML data must match exactly.
		/// </summary>
		public static CapabilityType RoofTiles = new CapabilityType("Roof Tiles", SuitableFor.Player, 1);
		public static CapabilityType WallConstruction = new CapabilityType("Wall Construction", SuitableFor.Player, 1, true);
		public static CapabilityType RoadBuilding = new CapabilityType("Road Building", SuitableFor.Player, 1);
		/// <summary>
		/// Capped at 10, unlike the open-ended building values further down.
		/// </summary>
		public static CapabilityType CityMinRange = new CapabilityType("City Min Territory", SuitableFor.Building, 10);
		public static CapabilityType CityMaxRange = new CapabilityType("City Max Improvement Distance", SuitableFor.Building, 10);
		public static CapabilityType FoundSettlement = new CapabilityType("Found Settlement", SuitableFor.Unit, 1);
		/// <summary>
		/// Non-cumulative with no cap, so of several grants only the highest level counts.
		/// </summary>
		public static CapabilityType MaxPopulation = new CapabilityType("Max Population", SuitableFor.Building, int.MaxValue);
		/// <summary>
		/// Cumulative building value: grants from several sources add up in CapabilityList.Add.
		/// </summary>
		public static CapabilityType MineIncome = new CapabilityType("Mine Income", true, SuitableFor.Building, int.MaxValue);
		/// <summary>
		/// May be granted by buildings and by players (flags 2 | 4 = 6), but never to units.
		/// </summary>
		public static CapabilityType PeasantHappiness = new CapabilityType("Peasant Happiness", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType NobleHappiness = new CapabilityType("Noble Happiness", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType PeasantUnrest = new CapabilityType("Peasant Unrest", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType NobleUnrest = new CapabilityType("Noble Unrest", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType SuppressPeasants = new CapabilityType("Suppress Peasants", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType SuppressNobles = new CapabilityType("Suppress Nobles", true, SuitableFor.Building, int.MaxValue);
		/// <summary>
		/// The trade distance and trade level types are non-cumulative, so the best single grant
		/// wins instead of grants adding together.
		/// </summary>
		public static CapabilityType TradeDistance = new CapabilityType("Trade Distance", SuitableFor.Building, int.MaxValue);
		public static CapabilityType WaterTradeDistance = new CapabilityType("Water Trade Distance", SuitableFor.Building, int.MaxValue);
		public static CapabilityType TradeLevel = new CapabilityType("Trade Level", SuitableFor.Building, int.MaxValue);
		public static CapabilityType OnwardTrade = new CapabilityType("Onward Trade", SuitableFor.Building, 1);
		public static CapabilityType IncreaseTax = new CapabilityType("Increase Tax", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType CultureVP = new CapabilityType("Culture VP", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType StoreFood = new CapabilityType("Store Food", true, SuitableFor.Building, int.MaxValue);
		public static CapabilityType BoostThought = new CapabilityType("Boost Thought", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostCraft = new CapabilityType("Boost Craft", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostPower = new CapabilityType("Boost Power", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostKnowledge = new CapabilityType("Boost Knowledge", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceThought = new CapabilityType("Reduce Thought", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceCraft = new CapabilityType("Reduce Craft", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReducePower = new CapabilityType("Reduce Power", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceKnowledge = new CapabilityType("Reduce Knowledge", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostMilitary = new CapabilityType("Boost Military", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceMilitary = new CapabilityType("Reduce Military", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostEconomy = new CapabilityType("Boost Economy", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceEconomy = new CapabilityType("Reduce Economy", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostCulture = new CapabilityType("Boost Culture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceCulture = new CapabilityType("Reduce Culture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostAgriculture = new CapabilityType("Boost Agriculture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceAgriculture = new CapabilityType("Reduce Agriculture", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType BoostNaval = new CapabilityType("Boost Naval", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		public static CapabilityType ReduceNaval = new CapabilityType("Reduce Naval", true, SuitableFor.Building | SuitableFor.Player, int.MaxValue);
		/// <summary>
		/// From here most types are player-only and cumulative with no cap.
		/// </summary>
		public static CapabilityType Primitive = new CapabilityType("Primitive", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType Authority = new CapabilityType("Authority", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType Culture = new CapabilityType("Culture", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType NewLeaderVirtue = new CapabilityType("NewLeaderVirtue", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType NewLeaderEnergy = new CapabilityType("NewLeaderEnergy", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CombatAdvantage = new CapabilityType("CombatAdvantage", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CombatDisadvantage = new CapabilityType("CombatDisadvantage", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType AgriculturalProduction = new CapabilityType("AgriculturalProduction", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType BattleHealing = new CapabilityType("Battle Healing", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType IncreaseTrade = new CapabilityType("Increase Trade", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType RecoveryRate = new CapabilityType("Recovery Rate", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType IncreaseShipHP = new CapabilityType("Increase Ship HP", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CrossbowSkill = new CapabilityType("Crossbow Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType BowSkill = new CapabilityType("Bow Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType SwordSkill = new CapabilityType("Sword Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CavalrySkill = new CapabilityType("Cavalry Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType InfantrySkill = new CapabilityType("Infantry Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType ChariotSkill = new CapabilityType("Chariot Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType NavalSkill = new CapabilityType("Naval Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType ForestCombatSkill = new CapabilityType("Forest Combat Skill", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType PoorHorses = new CapabilityType("Poor Horses", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType MeleeAttack = new CapabilityType("Melee Attack", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType MeleeDefense = new CapabilityType("Melee Defense", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CharacterArmor = new CapabilityType("Character Armor", true, SuitableFor.Player, int.MaxValue);
		/// <summary>
		/// Cumulative but capped at 1, so repeat grants are passed to ClampMax with a maximum of 1.
		/// </summary>
		public static CapabilityType Agriculture = new CapabilityType("Agriculture", true, SuitableFor.Player, 1);
		public static CapabilityType Pastoralism = new CapabilityType("Pastoralism", true, SuitableFor.Player, 1);
		public static CapabilityType Nomadism = new CapabilityType("Nomadism", true, SuitableFor.Player, 1);
		public static CapabilityType SilkTradeValue = new CapabilityType("SilkTradeValue", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType CeramicsTradeValue = new CapabilityType("CeramicsTradeValue", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType IronTradeValue = new CapabilityType("IronTradeValue", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType BronzeTradeValue = new CapabilityType("BronzeTradeValue", true, SuitableFor.Player, int.MaxValue);
		public static CapabilityType IncreaseInternalTrade = new CapabilityType("Increase Internal Trade", true, SuitableFor.Building, int.MaxValue);
		/// <summary>
		/// Passes false explicitly through the five-argument constructor; like Oceanfaring it is an
		/// on/off player capability.
		/// </summary>
		public static CapabilityType Seafaring = new CapabilityType("Seafaring", false, SuitableFor.Player, 1);
		public static CapabilityType Oceanfaring = new CapabilityType("Oceanfaring", false, SuitableFor.Player, 1);
		/// <summary>
		/// Last registration, so its Index is one less than the number of built-in types.
		/// </summary>
		public static CapabilityType PlagueProtection = new CapabilityType("Plague Protection", true, SuitableFor.Player, int.MaxValue);
	}
}
