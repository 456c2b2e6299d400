/*
 * Holds the game's tunable rule tables as static classes and fills the list-based ones from a
 * rules XML resource. GeneralRules.ReadData reads the resource and hands each top-level element to
 * ReadTopLevelElement, which routes it by element name to the matching reader in MovementRules,
 * MoraleRules, SettlementRules or CombatRules. Each reader appends to a shared static list and
 * gives the new entry its list position as Index. Terrain classes must be read before movement
 * classes, because each movement class sizes its cost arrays from the terrain list when it is
 * constructed. The rest is constants, difficulty lookups keyed on
 * GameData.Current.DifficultyLevel, and formulas for food growth, overcrowding and unrest
 * suppression.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Rules
{
    /// <summary>
    /// Difficulty adjustments that only change values for non-human players, except the unrest
    /// caps, which differ for both sides. Every switch logs an unknown level through MyDebug.Error
    /// and falls back to the Normal value, so a new DifficultyLevel member has to be added to each
    /// method here or it will take that fallback.
    /// </summary>
    public static class Difficulty
    {
        /// <summary>
        /// Both arrays have four entries and are public mutable fields, so any code holding the
        /// class can change their contents at runtime.
        /// </summary>
        public static float[] RandomBanditChance = new float[4] {0.1f, 0.18f, 0.30f, 0.35f};
        public static int[] RandomBanditNumbers = new int[4] {1, 2, 3, 3};
        /// <summary>
        /// Ignores the difficulty level entirely: humans get 1 and AI players 0.25, so as a
        /// multiplier a 0.2 base becomes 0.05.
        /// </summary>
        public static float GetRebellionChanceModifier( bool isHuman)
        {
            return isHuman ? 1f : 0.25f;
        }

        /// <summary>
        /// Same pattern as the rebellion modifier but with 0.33 for AI, so a 0.18 base becomes
        /// about 0.059; difficulty is again not consulted.
        /// </summary>
        public static float GetBanditChanceModifier( bool isHuman)
        {
            return isHuman ? 1f : 0.33f;
        }

        /// <summary>
        /// Scaling factor centred on 1: humans always get 1, while AI values run from 0.9 on Easy
        /// to 1.4 on VeryHard, so an AI base of 50 scaled by it becomes 70 on VeryHard.
        /// </summary>
        public static float GetIncomeModifier( bool isHuman)
        {
            if (isHuman) return 1f;
            switch (GameData.Current.DifficultyLevel)
            {                    
                case DifficultyLevel.Easy:
                    return 0.9f; 
                case DifficultyLevel.Hard:
                    return 1.2f; 
                case DifficultyLevel.VeryHard:
                    return 1.4f;
                case DifficultyLevel.Normal:
                    return 1f;
                default:
                    MyDebug.Error("AI","Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 1f;
            }
            
        }

        /// <summary>
        /// A milder curve than income: AI gets 0.9 to 1.2, while humans and unknown levels get the
        /// neutral 1.
        /// </summary>
        public static float GetGrowthModifier( bool isHuman)
        {
            if (isHuman) return 1f;
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return 0.9f;
                case DifficultyLevel.Hard:
                    return 1.1f;
                case DifficultyLevel.VeryHard:
                    return 1.2f;
                case DifficultyLevel.Normal:
                    return 1f;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 1f;
            }
        }

        /// <summary>
        /// Unlike the other modifiers this one is centred on 0 rather than 1: humans get 0 and AI
        /// values run from -0.2 on Easy to +0.25 on VeryHard, so treating it as a multiplier like
        /// the others would zero out human rates.
        /// </summary>
        public static float GetTechRateModifier( bool isHuman)
        {
            if (isHuman) return 0;
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return -0.2f;
                case DifficultyLevel.Hard:
                    return 0.15f;
                case DifficultyLevel.VeryHard:
                    return 0.25f;
                case DifficultyLevel.Normal:
                    return 0f;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 0;
            }
        }

        /// <summary>
        /// Caps for both sides: on Hard and VeryHard humans get 50 while AI drops to 30 and 20; on
        /// Easy the AI cap (40) is above the human one (30); Normal gives 40 to both, and so does
        /// the fallback.
        /// </summary>
        public static float GetMaxPeasantLocalUnrest(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? 30 : 40;
                case DifficultyLevel.Hard:
                    return isHuman ? 50 : 30;
                case DifficultyLevel.VeryHard:
                    return isHuman ? 50 : 20;
                case DifficultyLevel.Normal:
                    return isHuman ? 40 : 40;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 40;
            }
        }

        /// <summary>
        /// AI noble caps sit 10 above the AI peasant caps at every level, and human caps are 50
        /// except 40 on Easy; Normal and the fallback give 50 to both sides.
        /// </summary>
        public static float GetMaxNobleLocalUnrest(bool isHuman)
        {
            switch (GameData.Current.DifficultyLevel)
            {
                case DifficultyLevel.Easy:
                    return isHuman ? 40 : 50;
                case DifficultyLevel.Hard:
                    return isHuman ? 50 : 40;
                case DifficultyLevel.VeryHard:
                    return isHuman ? 50 : 30;
                case DifficultyLevel.Normal:
                    return isHuman ? 50 : 50;
                default:
                    MyDebug.Error("AI", "Unknown Difficulty Level " + GameData.Current.DifficultyLevel);
                    return 50;
            }
        }


    }

    /// <summary>
    /// Morale classes loaded from the rules data and looked up by name.
    /// </summary>
    public static class MoraleRules
    {
        /// <summary>
        /// Immutable record of one morale class; Index is its position in MoraleClasses when it was
        /// added, so it stays meaningful only while that list is appended to and never reordered or
        /// cleared.
        /// </summary>
        public class MoraleClass
        {
            public readonly string Name;
            public readonly int Index;
            public readonly int Morale;

            public MoraleClass(string name, int index, int m)
            {
                Name = name;
                Index = index;
                this.Morale = m;
            }
        }

        public enum MoraleState
        {
            Ok,
            Wavering,
            Broken,
            FightToTheDeath
        }

        /// <summary>
        /// Filled by ReadMoraleClass in data order and never cleared in this class, so reading the
        /// rules a second time would append a second set with new indices.
        /// </summary>
        public static List<MoraleRules.MoraleClass> MoraleClasses = new List<MoraleClass>();

        /// <summary>
        /// Linear search returning the first class whose Name matches exactly, or null when none
        /// does; with duplicate names the later entry cannot be reached by name.
        /// </summary>
        public static MoraleRules.MoraleClass GetMoraleClass( string id)
        {
            return MoraleClasses.Find(x => x.Name == id);
        }


        /// <summary>
        /// Parses one MoraleClass element; Morale defaults to 1 when the attribute is absent, and
        /// Int32.Parse throws on non-numeric text instead of letting the method return false.
        /// </summary>
        internal static bool ReadMoraleClass( IXMLNode node)
        {
            string name = null;
            int morale = 1;
            foreach ( XMLAttribute att in node.Attributes)
            {
                switch (att.name)
                {
                    case "Name":
                        name = att.value;
                        break;
                    case "Morale":
                        morale = Int32.Parse(att.value);
                        break;
                    // Any unexpected attribute rejects the whole element before anything is added,
                    // even if Name was already read.
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "Rules/Morale Class");
                        return false;
                }
            }
            if (String.IsNullOrEmpty(name))
            {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }
            // Index is the list count before the add, so the third class read gets Index 2.
            var moraleClass = new MoraleClass(name, MoraleClasses.Count, morale);
            MoraleClasses.Add(moraleClass);
            return true;
        }
    }

    /// <summary>
    /// Terrain classes and per-unit movement classes read from the rules data, plus stack vision
    /// and disband distances.
    /// </summary>
    public static class MovementRules
    {
        /// <summary>
        /// One terrain class; IsWater decides the default cost every MovementClass gives it, and
        /// ImpassableWithoutCap stays null when the data names no capability.
        /// </summary>
        public class TerrainMovementClass
        {
            public readonly string Name;
            public readonly int Index;
            public readonly bool IsWater;
            public readonly CapabilityType ImpassableWithoutCap;

            public TerrainMovementClass(string s, int idx, bool w, string impCapName)
            {
                this.Name = s;
                this.Index = idx;
                this.IsWater = w;
                if (impCapName != null)
                {
                    this.ImpassableWithoutCap = CapabilityType.StringToType(impCapName);
                    // When the name does not resolve, the error is logged and the field stays
                    // null, which is the same state as when no capability name is given.
                    if (this.ImpassableWithoutCap == null)
                    {
                        MyDebug.Error("Resources",
                            "Unknown capability type in TerrainMovementClass " + impCapName);
                    }
                }
            }
        }


        /// <summary>
        /// Movement rules for one kind of unit. TerrainCosts and CrossingOnly are indexed by
        /// TerrainMovementClass.Index and sized when the object is built, so every terrain class
        /// must be loaded first; a terrain class added later has no slot, and indexing it throws
        /// IndexOutOfRangeException. A cost of int.MaxValue marks terrain as impassable.
        /// </summary>
        public class MovementClass
        {
            public readonly string Name;
            public readonly bool IsNaval;
            public readonly int MovePoints;
            public readonly float RoadSpeedModifier;
            public int[] TerrainCosts;
            public bool[] CrossingOnly;

            public MovementClass(string s, bool n, int pts, float roadSpeed)
            {
                this.Name = s;
                this.IsNaval = n;
                this.MovePoints = pts;
                this.RoadSpeedModifier = roadSpeed;
                this.CreateDefaultCosts();
            }

            /// <summary>
            /// Copies both arrays entry by entry from the base class; both must be at least
            /// TerrainClasses.Count long, which holds when both classes were built after all
            /// terrain classes were read. Name, naval flag, move points and road modifier are not
            /// copied.
            /// </summary>
            public void CopyMoveCosts(MovementClass other)
            {
                for (int k = 0; k < TerrainClasses.Count; ++k)
                {
                    this.TerrainCosts[k] = other.TerrainCosts[k];
                    this.CrossingOnly[k] = other.CrossingOnly[k];
                }
            }

            /// <summary>
            /// Gives each terrain a cost of 1 when its water flag matches the class and
            /// int.MaxValue otherwise: a naval class moves over water at cost 1 and cannot enter
            /// land, a land class the reverse. CrossingOnly starts all false.
            /// </summary>
            private void CreateDefaultCosts()
            {
                this.TerrainCosts = new int[TerrainClasses.Count];
                this.CrossingOnly = new bool[TerrainClasses.Count];

                if (this.IsNaval)
                {
                    for (int k = 0; k < TerrainClasses.Count; ++k)
                    {
                        if (TerrainClasses[k].IsWater)
                            this.TerrainCosts[k] = 1;
                        else this.TerrainCosts[k] = int.MaxValue;
                    }
                }

                else
                {
                    for (int k = 0; k < TerrainClasses.Count; ++k)
                    {
                        if (TerrainClasses[k].IsWater)
                            this.TerrainCosts[k] = int.MaxValue;
                        else this.TerrainCosts[k] = 1;
                    }
                }
            }

            /// <summary>
            /// Marks every terrain named by a Class attribute as impassable; unknown terrain names
            /// and unexpected attributes are reported but do not stop the remaining attributes from
            /// being applied.
            /// </summary>
            internal void ReadImpassable( IXMLNode el)
            {
                foreach ( XMLAttribute att in el.Attributes)
                {
                    switch (att.name)
                    {
                        case "Class":
                        {
                            int index = MovementRules.TerrainClasses.FindIndex(x => x.Name == att.value);
                            if (index == -1)
                            {
                                XmlErrorHelper.UnknownReference(att.value, "Terrain Class", "Impassable");
                            }
                            else
                            {
                                TerrainCosts[index] = int.MaxValue;
                            }
                        }
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att, "Rules/Movement Class/Impassable");
                            break;
                    }
                }
            }

            /// <summary>
            /// Sets one terrain's cost and crossing flag from the Class, Points and CrossingOnly
            /// attributes, defaulting to 1 point and false. If Class appears more than once the
            /// last one wins, and when no Class resolves nothing is written.
            /// </summary>
            internal void ReadTerrain( IXMLNode el)
            {
                int index = -1;
                bool crossingOnly = false;
                int points = 1;

                foreach ( XMLAttribute att in el.Attributes)
                {
                    switch (att.name)
                    {
                        case "Class":
                        {
                            index = MovementRules.TerrainClasses.FindIndex(x => x.Name == att.value);
                            if (index == -1)
                            {
                                XmlErrorHelper.UnknownReference(att.value, "Terrain Class", "Impassable");
                            }
                            else
                            {
                                TerrainCosts[index] = int.MaxValue;
                            }
                        }
                            break;
                        case "CrossingOnly":
                        {
                            // bool.Parse accepts only true or false (case-insensitive, surrounding
                            // whitespace allowed) and throws on anything else.
                            crossingOnly = bool.Parse(att.value);
                        }
                            break;
                        case "Points":
                        {
                            points = Int32.Parse(att.value);
                        }
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att, "Rules/Movement Class/Terrain");
                            break;
                    }
                }
                // The writes happen after the loop so attribute order does not matter: Points="3"
                // placed before Class="Forest" still lands in Forest's slot.
                if (index != -1)
                {
                    TerrainCosts[index] = points;
                    CrossingOnly[index] = crossingOnly;
                }
            }
        }

        /// <summary>
        /// Both lists grow only through the readers below, which assign Index by position.
        /// </summary>
        public static List<TerrainMovementClass> TerrainClasses = new List<TerrainMovementClass>();
        public static List<MovementClass> MoveClasses = new List<MovementClass>();
        /// <summary>
        /// Separate from GeneralRules.StackTotalVisionDistance, which also holds 4; changing one
        /// does not change the other.
        /// </summary>
        public static int DefaultStackVisionRadius = 4;
        public static int DisbandedUnitsReturnDistPerTurn = 4;

        /// <summary>
        /// First terrain class with an exactly matching name, or null.
        /// </summary>
        public static TerrainMovementClass GetTerrainClass( string id)
        {
            return TerrainClasses.Find(x => x.Name == id);
        }

        /// <summary>
        /// First movement class with an exactly matching name, or null.
        /// </summary>
        public static MovementClass GetMoveClass( string id)
        {
            return MoveClasses.Find(x => x.Name == id);
        }

        /// <summary>
        /// Parses a TerrainClass element; Water defaults to false, and CapabilityNeededToPass is
        /// only resolved in the constructor. An unexpected attribute or a missing name rejects the
        /// element without adding it.
        /// </summary>
        internal static bool ReadTerrainClass( IXMLNode node)
        {
            string name = null;
            bool water = false;
            string impassableCapName = null;
            foreach ( XMLAttribute att in node.Attributes)
            {
                switch (att.name)
                {
                    case "Name":
                        name = att.value;
                        break;
                    case "Water":
                        water = Boolean.Parse(att.value);
                        break;
                    case "CapabilityNeededToPass":
                        impassableCapName = att.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "Rules/Terrain Class");
                        return false;
                }
            }
            if (String.IsNullOrEmpty(name))
            {
                XmlErrorHelper.DataError(node, "Missing name");
                return false;
            }
            var terrainClass = new TerrainMovementClass(name, TerrainClasses.Count, water, impassableCapName);
            TerrainClasses.Add(terrainClass);
            return true;
        }

        /// <summary>
        /// Parses a MovementClass element, then applies its Base and child elements in that order,
        /// so Impassable and Terrain children override both the naval or land defaults and any
        /// inherited costs.
        /// </summary>
        internal static bool ReadMovementClass( IXMLNode node)
        {
            string name = null;
            string baseName = null;
            bool naval = false;
            int movePoints = -1;
            float roadBonus = 1f;
            foreach ( XMLAttribute att in node.Attributes)
            {
                switch (att.name)
                {
                    case "Name":
                        name = att.value;
                        break;
                    case "Naval":
                        naval = Boolean.Parse(att.value);
                        break;
                    case "Base":
                        baseName = att.value;
                        break;
                    case "MovePoints":
                        movePoints = Int32.Parse(att.value);
                        break;
                    case "RoadModifier":
                        roadBonus = XmlHelper.ParseFloat(att.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "Rules/Movement Class");
                        return false;
                }
            }
            // Rejects an empty name or MovePoints parsed as 0; RoadModifier defaults to 1 and
            // Naval to false.
            if (String.IsNullOrEmpty(name) || movePoints == 0)
            {
                XmlErrorHelper.DataError(node, "Missing name or move points");
                return false;
            }
            MovementClass movementClass = new MovementClass(name, naval, movePoints, roadBonus);
            // The class is registered before Base and children are read, so problems found after
            // this point still leave it in the list with whatever costs it has by then.
            MoveClasses.Add(movementClass);

            // Base is looked up among the classes read so far, so the base element must come
            // earlier in the data; an unknown base is reported and the class keeps its naval or
            // land defaults.
            if (baseName != null)
            {
                var baseMoveClass = MoveClasses.Find(x => x.Name == baseName);
                if (baseMoveClass == null)
                {
                    XmlErrorHelper.UnknownReference(baseName, "Movement Class", name);
                }
                else
                {
                    movementClass.CopyMoveCosts(baseMoveClass);
                }
            }
            // Only element children are handled; text and other node types are skipped, and
            // unknown elements are reported without rejecting the class, which is why the method
            // returns true from here on.
            foreach ( IXMLNode node2 in node.Children)
            {
                if (node2.type != XMLNodeType.Element) continue;
                switch (node2.value)
                {
                    case "Impassable":
                        movementClass.ReadImpassable(node2);
                        break;
                    case "Terrain":
                        movementClass.ReadTerrain(node2);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(node2, "Movement Class " + name);
                        break;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Global game constants plus the entry point that loads the rules XML and routes its elements.
    /// </summary>
    internal static class GeneralRules
    {
        public static int NumEras = 3;

        public static int LeaderMinAgeToDie = 50;
        public static int LeaderAvergeDeathAge = 70;

        public static float HeirGenerationChance = 0.1f;
        public static float LeaderGenerationChance = 0.3f;

        public static float LeaderYouthfulEnergyChance = 0.1f;
        public static float LeaderMatureWisdomChance = .003f;
        public static float LeaderNoLongerYoungChance = .003f;
        public static float LeaderOldAgeDeclineChance = 0.005f;

        /// <summary>
        /// These four values are fractions between 0 and 1.
        /// </summary>
        public static float LeaderDeadRecoveryChance = 0.75f;
        public static float LeaderWoundEnergyLossChance = 0.25f;
        public static float LeaderWoundEnergyGainChance = 0.1f;
        public static float LeaderWoundVirtueGainChance = 0.2f;

        public static int MinUnitsPerSideToCountForAuthority = 12;
        public static float MinProportionPerSideToCountForAuthority = 0.25f;

        public static int HeirSuccessionAuthorityPenalty = -3;
        public static int GeneralSuccessionAuthorityPenalty = -6;
        public static int NewCharacterSuccessionAuthorityPenalty = -9;

        /// <summary>
        /// Unlike the fractional chances above, these two are whole-number percentages.
        /// </summary>
        public static int ConquestVictoryPercentRequired = 65;
        public static int SOHVictoryPercentRequired = 75;
        public static int CultureVPSRequired = 50;
        public static float CultureVictoryMargin = 1.5f;

        public static int VassalAuthorityPenalty = 3;
        public static int RecognizeOtherEmperorPenalty = 1;

        public static int AuthorityBonus1Recognizer = 1;
        public static int AuthorityBonus3Recognizers = 2;
        public static int AuthorityBonus5Recognizers = 3;
        public static int AuthorityBonus8Recognizers = 4;

        public static int LongAgreementTerm = 50;
        public static int ShortAgreementTerm = 20;

        /// <summary>
        /// In both the stack pair and the settlement pair below, the partial distance is larger
        /// than the total one.
        /// </summary>
        public static int StackTotalVisionDistance = 4;
        public static int StackPartialVisionDistance = 6;

        public static int SettlementTotalVisionDistance = 6;
        public static int SettlementPartialVisionDistance = 8;
        public static int AIScoutingRangeBonus = 2;

        public static int TurnsToUnlockFaction = 200;
        public static float UnitReplenishmentRate = 0.1f;

        /// <summary>
        /// Loads the rules resource and then calls CombatRules.OnDataLoaded; the result of the read
        /// is not checked, so that call runs even when loading reports failure.
        /// </summary>
        public static void ReadData()
        {
            ReadDataFromResource("XML/Rules");
            CombatRules.OnDataLoaded();
        }

        /// <summary>
        /// Passes ReadTopLevelElement to XmlHelper.ReadXmlResource as the per-element callback and
        /// logs progress only when the whole read reports success.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName)
        {
            var success = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            if (success)
            {
                MyDebug.Info("Progress", "Loaded Rules " + resourceName);
            }
            return success;
        }

        /// <summary>
        /// Routes a top-level element to its reader by element name and returns that reader's
        /// result; a name not listed here yields false, the same as a reader rejecting its data.
        /// TerrainClass elements must precede MovementClass elements in the resource for the cost
        /// arrays to cover every terrain.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            bool success = false;
            switch (node.value)
            {
                case "TerrainClass":
                {
                    success = MovementRules.ReadTerrainClass(node);
                    break;
                }
                case "MovementClass":
                {
                    success = MovementRules.ReadMovementClass(node);
                    break;
                }
                case "WeaponClass":
                {
                    success = CombatRules.ReadWeaponClass(node);
                    break;
                }
                case "CombatSkillClass":
                {
                    success = CombatRules.ReadWeaponSkillClass(node);
                    break;
                }
                case "ArmorClass":
                {
                    success = CombatRules.ReadArmorClass(node);
                    break;
                }
                case "ShieldClass":
                {
                    success = CombatRules.ReadShieldClass(node);
                    break;
                }
                case "MoraleClass":
                {
                    success = MoraleRules.ReadMoraleClass(node);
                    break;
                }
                case "TerrainCombatEffectClass":
                {
                    success = CombatRules.ReadTerrainCombatEffectClass(node);
                    break;
                }
                case "RecruitmentPool":
                {
                    success = SettlementRules.ReadRecruitmentPool(node);
                    break;
                }
            }
            return success;
        }
    }

    /// <summary>
    /// Settlement economy, unrest, sacking and recruitment values, the recruitment pool list, and
    /// the formulas for food growth, overcrowding and unrest suppression.
    /// </summary>
    public static class SettlementRules
    {
        /// <summary>
        /// These are const, so their values are compiled into every caller; the static fields
        /// further down can instead be changed at runtime.
        /// </summary>
        public const int MaxInternalBuildingLabour = 4;
        public const int MaxExternalBuildingLabour = 4;
        public const int MaxFarmImprovementLabour = 2;
        public const int MaxRoadLabour = 2;
        public const int MaxClearanceLabour = 2;
        public const int RoadConstructionLabour = 2;
        public const int MaxConstructionDistance = 10;

        public const float PopulationTaxMultiplier = 2f;
        public const float FoodGrowthMultiplier = 0.4f;
        public const float MaxFoodGrowth = 0.2f;
        public const float StarvationGrowthModifier = 0.25f;
        public const float TradeMultiplier = 0.002f;
        public const float InternalTradeMultiplier = 0.002f;
        public const float CultureTradeModifier = 1.5f;
        public const float OnwardTradeModifier = 0.5f;

        public static int CityFood = 2;
        public static float FoodPerFlock = .5f;
        public static float LaborNeededPerGrazedHex = 0.5f;
        public static float FlockGrowthRate = 0.1f;
        public static float FLockDeclineRate = 0.5f;

        public static float NobleUnrestRandomChange = 2f;
        public static float NobleUnrestBias = 0.07f;
        public static int NobleUnrestInitialMin = 15;
        public static int NobleUnrestInitialMax = 40;

        public static float PeasantUnrestRandomChange = 3f;
        public static float PeasantUnrestBias = 0.08f;
        public static int PeasantUnrestInitialMin = 5;
        public static int PeasantUnrestInitialMax = 30;

        public static float DistanceToCapitalUnrestFactor = 5;
        public static float NomadDistanceToCapitalUnrestFactor = 12;

        public static float NobleUnrestArmyFactor = 0.07f;
        public static float PeasantUnrestArmyFactor = 0.14f;

        public static float NobleUnrestLeaderFactor = 10;
        public static float PeasantUnrestLeaderFactor = 10;

        public static float NobleUnrestLuxuryFactor = 7;
        public static float NobleUnrestInsufficientAuthorityFactor = 10;
        public static float DistanceToCapitalUAuthorityFactor = 20;
        public static float NobleUnrestAuthorityFactor = 3;
        public static float PeasantUnrestAuthorityFactor = 2;
        public static float NobleUnrestCultureFactor = 2;
        public static float PeasantUnrestCultureFactor = 1;
        public static float NobleUnrestMilitaryServiceFactor = 2f;
        public static float PeasantUnrestMilitaryServiceFactor = 1f;
        public static float PeasantUnrestLaborFactor = 0.25f;
        public static int PeasantUnrestLaborForgottenPerTurn = 2;
        public static float UnrestPreviousGrievencesDecay = 0.75f;
        public static int UnrestFoundationBonus = 20;
        public static int UnrestCaptureBonus = 20;
        public static float PeasantUnrestFoodShortageFactor = 150;
        public static float PeasantUnrestFoodSurplusFactor = 50;
        public static int PeasantUnrestMaxFoodSurplusFactor = 20;
        public static int PeasantUnrestMaxFoodShortageFactor = 40;
        public static float UnrestOvercrowdingThreshold = 0.6f;
        public static float UnrestOvercrowdingFactor = 50f;

        public static int MaxBanditUnitsToGenerate = 3;

        public static int MinPeasantUnrestToBlockRecruitment = 80;
        public static int MinNobleUnrestToBlockRecruitment = 80;

        public static int MinNobleUnrestToBlockTaxes = 80;
        public static int MinPeaantUnrestToBlockTaxes = 70;

        public static int MinNobleUnrestForNewRevolt = 90;
        public static int MinPeasantUnrestForNewRevolt = 90;
        public static int MinPeasantUnrestForNewBandits = 60;
        public static int MinNobleUnrestToJoinRevolt = 60;
        public static int MinPeasantUnrestToJoinRevolt = 60;

        public static float MaxRebellionChance = 0.40f;
        public static float MaxBanditChance = 0.20f;

        public static int JoinRebelRange = 4;

        public static float MinPeasantProportionToRebel = 0.5f;
        public static float JoinPeasantRebellionChance = 0.33f;

        public static float MinNobleProportionToRebel = 0.33f;
        public static float JoinNobleRebellionChance = 0.5f;

        public static int MinPeasantUnrestWithEffect = 60;
        public static int MinNobleUnrestWithEffect = 60;
        

        public static float MenNeededToSackBuilding = 25; 
        public static float MenNeededToSackPerPopulation = 2f;
        public static int SackLootPerPopulation = 4;
        public static float PopKilledPerSoldierSacking = 0.1f;

        public static float MaxProportionKilledInSack = 0.33f;

        public static float ValuableBuildingSackDamageChance = 0.75f;
        public static float WorthlessBuildingSackDamageChance = 0.25f;

        public static float MenNeededToDestroyBuilding = 15;
        public static float MenNeededToDestroyPerPopulation = 2;

        public static int TurnsTurmoilFromSacking = 4;
        public static int TurnsTurmoilFromDestruction = 10;
        public static int TurnsTurmoilFromOccupation = 2;

        public static int MaxPopForDisbandedSettlement = 15;
        public static int DefaultPopPerSettlerWhenDisbanding = 5;
        public static int DefaultNumSettlersFromDisbanding = 2;

        public static int PillageFarmLootAmount = 50;

        /// <summary>
        /// Filled by ReadRecruitmentPool in data order; each pool's Index is its position in this
        /// list.
        /// </summary>
        public static List<RecruitmentPool> RecruitmentPools = new List<RecruitmentPool>();

        /// <summary>
        /// One recruitment pool read from a RecruitmentPool element; numeric attributes that are
        /// not set stay 0 and flags that are not set stay false.
        /// </summary>
        public class RecruitmentPool
        {
            public string ID;
            public int Index;
            public string ScreenName;
            public string PopulationType;
            public int RegenTime;
            public float AmountPerPop;
            public int Min;
            public int Max;
            public bool IsNoble;
            public bool IsPeasant;
            public bool IsTribal;
            public bool SplitWithTribal;
            public bool DisbandedUnitsReturn;
            public bool ReplenishAnywhere;
            public bool IsNaval;
            public CapabilityType Capability; //this is not read directly, but recreated on load

            /// <summary>
            /// Attributes are applied in order; an unknown one is reported and skipped rather than
            /// rejecting the pool, while numeric or boolean text that fails to parse throws.
            /// </summary>
            public RecruitmentPool( IXMLNode xr, int idx)
            {
                this.Index = idx;
                foreach ( XMLAttribute attr in xr.Attributes)
                {
                    switch (attr.name)
                    {
                        // ScreenName is set only when an ID attribute is present, using the
                        // translation key made by prefixing the ID with "RP "; without an ID it
                        // stays null.
                        case "ID":
                            this.ID = attr.value;
                            this.ScreenName = TextManager.Translate("RP " + ID);
                            break;
                        case "Population":
                            this.PopulationType = attr.value;
                            break;
                        case "AmountPerPop":
                            this.AmountPerPop = XmlHelper.ParseFloat(attr.value);
                            break;
                        case "Min":
                            this.Min = Int32.Parse(attr.value);
                            break;
                        case "Max":
                            this.Max = Int32.Parse(attr.value);
                            break;
                        case "RegenTime":
                            this.RegenTime = Int32.Parse(attr.value);
                            break;
                        case "IsNoble":
                            this.IsNoble = Boolean.Parse(attr.value);
                            break;
                        case "IsPeasant":
                            this.IsPeasant = Boolean.Parse(attr.value);
                            break;
                        case "IsTribal":
                            this.IsTribal = Boolean.Parse(attr.value);
                            break;
                        case "SplitWithTribal":
                            this.SplitWithTribal = Boolean.Parse(attr.value);
                            break;
                        case "DisbandedUnitReturn":
                            this.DisbandedUnitsReturn = Boolean.Parse(attr.value);
                            break;
                        case "ReplenishAnywhere":
                            this.ReplenishAnywhere = Boolean.Parse(attr.value);
                            break;
                        case "Naval":
                            this.IsNaval = Boolean.Parse(attr.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attr, "Recruitment Pool");
                            break;
                    }
                }
                // Built after the loop so it uses the final ID; each pool constructed creates its
                // own new CapabilityType.
                this.Capability = new CapabilityType("Recruit " + this.ID, CapabilityType.SuitableFor.Building, 99);
            }

            /// <summary>
            /// True for peasant or tribal pools; a pool flagged as both noble and peasant answers
            /// true here and in the noble property as well.
            /// </summary>
            public bool WillJoingPeasentRebels
            {
                get { return this.IsPeasant || this.IsTribal; }
            }

            public bool WillJoingNobleRebels
            {
                get { return this.IsNoble; }
            }
        }

        /// <summary>
        /// Never fails: no attribute is required, so every element becomes a pool whose Index is
        /// the list count before the add.
        /// </summary>
        public static bool ReadRecruitmentPool(IXMLNode node)
        {
            var recruitmentPool = new RecruitmentPool(node, RecruitmentPools.Count);
            RecruitmentPools.Add(recruitmentPool);
            return true;
        }

        /// <summary>
        /// First pool whose ID matches exactly, or null when none does.
        /// </summary>
        public static RecruitmentPool GetPoolFromID(string ID)
        {
            return RecruitmentPools.Find(x => x.ID == ID);
        }

        public static int MinSettlementSeparation = 5;
        public static int SettlementVisionRadius = 9;

        public static float RoofTileFlameDamageModifier = 1.5f;

        internal static float GetLabourNeeded(TerrainType.ImprovementPotential im, SPos pos, Settlements.Settlement Settlement)
        {
            float labour = im.Labour;
            
            return labour;
        }

        /// <summary>
        /// Turns the food balance, taken as a fraction of need, into a growth modifier. A surplus
        /// is scaled by FoodGrowthMultiplier, capped at MaxFoodGrowth, then eased with 2p - p² so
        /// it approaches the cap smoothly; a shortage or an exact balance gives a penalty that
        /// grows with the square of the shortfall.
        /// </summary>
        public static float GetGrowthModifierForFood( float foodProduction,  float foodNeeded)
        {
            float growthModifier = 0f;

            var foodBalance = foodProduction - foodNeeded;

            // Balance relative to need: production 12 and need 10 give 0.2. A need of 0 makes this
            // float division return infinity or NaN instead of throwing.
            foodBalance /= foodNeeded;

            if (foodBalance > 0)
            {
                growthModifier = foodBalance * FoodGrowthMultiplier;
                if (growthModifier > MaxFoodGrowth)
                    growthModifier = MaxFoodGrowth;

                //need to scale it so it returns smoothly to starvation level
                float baseValue = MaxFoodGrowth;
                // Example: a 0.2 balance gives 0.08, p = 0.4, eased to 0.64, result 0.128; any
                // balance from 0.5 upward hits the cap, so p = 1 and the result is exactly 0.2.
                float proportion = growthModifier/baseValue;
                float scaledProp = (2*proportion) - (proportion*proportion);
                growthModifier = baseValue*scaledProp;
            }
            else
            {
                // Squaring then negating keeps the value negative: production 5 and need 10 give
                // -0.5, then -0.25, times 0.25 is -0.0625; total famine (-1) gives -0.25, and an
                // exact balance of 0 lands here with a result of 0.
                float starvation = foodBalance;
                starvation = -starvation*starvation;
                growthModifier = starvation* StarvationGrowthModifier;
            }

            return growthModifier;
        }

        /// <summary>
        /// Returns 1 minus the square of the fill ratio: 60 of 100 gives 1 - 0.36 = 0.64, a full
        /// settlement gives 0, and overfilling goes negative, e.g. 120 of 100 gives -0.44. The cast
        /// makes the division floating point, so a maxPopulation of 0 yields negative infinity or
        /// NaN rather than an exception.
        /// </summary>
        public static float GetOvercrowdingGrowthFactor( int totalPopulation,  int maxPopulation)
        {
            float percentMaxCapacity = (float) totalPopulation/maxPopulation;
            float scale = percentMaxCapacity*percentMaxCapacity;
            float factor = 1 - scale;

            return factor;
        }

        /// <summary>
        /// A unit's weight against peasant unrest is its number of live elements, except that
        /// settlement founders and units from pools that join peasant rebels count 0; the founder
        /// check runs first.
        /// </summary>
        public static int GetPeasantSuppressionValue( GameUnit gu)
        {
            if (gu.UnitType.Has(CapabilityType.FoundSettlement))
                return 0;
            if (gu.UnitType.RecruitmentPool.WillJoingPeasentRebels)
                return 0;
            return gu.NumLiveElements;
        }

        /// <summary>
        /// Same rules applied to a unit type, using its NumElements instead of live elements.
        /// </summary>
        public static int GetPeasantSuppressionValue( UnitType ut)
        {
            if (ut.Has(CapabilityType.FoundSettlement))
                return 0;
            if (ut.RecruitmentPool.WillJoingPeasentRebels)
                return 0;
            return ut.NumElements;
        }

        /// <summary>
        /// Leader weight is Virtue times PeasantUnrestLeaderFactor (10), truncated toward zero by
        /// the int cast, so a product of 27.9 becomes 27.
        /// </summary>
        public static int GetPeasantSuppressionValue( Leader ldr)
        {
            return (int) (ldr.Virtue*PeasantUnrestLeaderFactor);
        }

        /// <summary>
        /// Noble weight: founders and units from noble pools count 0, units from peasant or tribal
        /// pools count half their live elements with integer division (9 becomes 4), and all others
        /// count in full. The noble check comes first, so a pool flagged both noble and peasant
        /// gives 0.
        /// </summary>
        public static int GetNobleSuppressionValue( GameUnit gu)
        {
            if (gu.UnitType.Has(CapabilityType.FoundSettlement))
                return 0;
            if (gu.UnitType.RecruitmentPool.WillJoingNobleRebels)
                return 0;
            if (gu.UnitType.RecruitmentPool.WillJoingPeasentRebels)
                return gu.NumLiveElements/2;

            return gu.NumLiveElements;
        }

        /// <summary>
        /// Unit-type version of the same rules using NumElements, so 7 elements from a peasant pool
        /// give 3.
        /// </summary>
        public static int GetNobleSuppressionValue( UnitType ut)
        {
            if (ut.Has(CapabilityType.FoundSettlement))
                return 0;
            if (ut.RecruitmentPool.WillJoingNobleRebels)
                return 0;
            if (ut.RecruitmentPool.WillJoingPeasentRebels)
                return ut.NumElements/2;
            return ut.NumElements;
        }

        /// <summary>
        /// Uses NobleUnrestLeaderFactor, which starts equal to the peasant factor, so both leader
        /// values match unless one of the factors is changed.
        /// </summary>
        public static int GetNobleSuppressionValue( Leader ldr)
        {
            return (int) (ldr.Virtue*NobleUnrestLeaderFactor);
        }
    }
}
