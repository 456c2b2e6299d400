using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    /// <summary>
    /// One faction in play, human or AI: its treasury and finance summaries, messages, capital and
    /// the per-player parts (relations, knowledge, edicts, technology, stats, AI). Index is the
    /// position in Players, which other classes store instead of the reference.
    /// </summary>
    public class Player
    {
        public static List<Player> Players = new List<Player>();

        public readonly int Index;
        /// <summary>
        /// Set by the game setup for the player at this machine; every other player is AI.
        /// </summary>
        public bool IsHuman;
        /// <summary>
        /// False while the player holds no settlement and no stack (rebel and bandit players wait
        /// like this until they are used) and once eliminated.
        /// </summary>
        public bool Active { get; private set; }
        public bool Eliminated { get; private set; }
        public int Money { get; private set; }
        /// <summary>
        /// 0, 1 or 2 (see Era); it only rises, through edicts.
        /// </summary>
        public int CurrentEra;
        /// <summary>
        /// Zero, or the negative authority penalty after a succession, which eases back toward zero
        /// each turn while there is a faction leader.
        /// </summary>
        public int SuccessionCrisis;
        public System.Random PlayerRandom;

        public PlayerRelations Relations;
        public PlayerKnowledge Knowledge;
        public VPCounter VPCounter;
        public PlayerEdictSet Edicts;
        public TechManager TechManager;
        public StatsRecorder Stats;
        public AutomationSettings Automation;
        public CapabilityList Capabilities;
        /// <summary>
        /// Every player has one: it plays AI players and automates the human's settlements.
        /// </summary>
        public AIPlayer AIPlayer;
        /// <summary>
        /// Not saved; LoadGame makes it again from the faction's colour set and symbol.
        /// </summary>
        [NonSerialized]
        public SymbolSet SymbolSet;

        public IncomeSummary IncomeThisTurn = new IncomeSummary();
        public IncomeSummary IncomeLastTurn = new IncomeSummary();
        public IncomeSummary IncomeInWholeGame = new IncomeSummary();
        public ExpenseSummary ExpensesThisTurn = new ExpenseSummary();
        public ExpenseSummary ExpensesLastTurn = new ExpenseSummary();
        public ExpenseSummary ExpensesInWholeGame = new ExpenseSummary();

        private List<EventMessage> messages = new List<EventMessage>();

        /// <summary>
        /// Not saved; LoadGame finds it again by ID, among the saved custom factions first.
        /// </summary>
        [NonSerialized]
        private Faction _faction;
        private string _factionID;
        /// <summary>
        /// Not saved; OnDeserialized finds it again by the settlement's ID, -1 for none.
        /// </summary>
        [NonSerialized]
        private Settlement _capital;
        private int _capitalID = -1;

        /// <summary>
        /// Adds the player to Players. InitAferAllPlayersCreated must follow once every player of
        /// the game exists. The faction's start money is paid as Starting income.
        /// </summary>
        public Player(Faction faction, int seed)
        {
            Index = Players.Count;
            Players.Add(this);
            Faction = faction;
            PlayerRandom = new System.Random(seed);
            CurrentEra = faction.StartingEra;
            SymbolSet = new SymbolSet(faction.ColorSetIndex, faction.SymbolName);
            Capabilities = new CapabilityList(10);
            Relations = new PlayerRelations(this);
            Knowledge = new PlayerKnowledge(SMap.Current);
            VPCounter = new VPCounter();
            Edicts = new PlayerEdictSet(this);
            TechManager = new TechManager(this);
            // A player made during the game gets blank records for the turns already played, so
            // its records stay indexed by turn.
            Stats = new StatsRecorder(this, GameController.CurrentTurn);
            Automation = new AutomationSettings();
            AddMoney(IncomeSummary.Source.Starting, faction.StartMoney);
        }

        private Player() { }

        public Faction Faction
        {
            get { return _faction; }
            private set
            {
                _faction = value;
                _factionID = value.ID;
            }
        }

        public bool IsAI
        {
            get { return !IsHuman; }
        }

        /// <summary>
        /// There is no networked play in this build, so every player is played on this machine.
        /// </summary>
        public bool IsLocal
        {
            get { return true; }
        }

        public bool IsLocalHuman
        {
            get { return IsHuman && IsLocal; }
        }

        public Settlement Capital
        {
            get { return _capital; }
        }

        /// <summary>
        /// Live list: remove messages only outside a loop over it.
        /// </summary>
        public IEnumerable<EventMessage> Messages
        {
            get { return messages; }
        }

        public bool HasMessages
        {
            get { return messages.Count > 0; }
        }

        public override string ToString()
        {
            return Faction.ShortName;
        }

        #region Setup
        /// <summary>
        /// Sizes the relations to all players and creates the AI, which looks at every player.
        /// </summary>
        public void InitAferAllPlayersCreated()
        {
            Relations.OnPlayerAdded();
            AIPlayer = new AIPlayer(this);
        }

        /// <summary>
        /// Called on every player when a player joins during the game.
        /// </summary>
        public void OnPlayerAdded()
        {
            Relations.OnPlayerAdded();
            AIPlayer.OnPlayerAdded();
        }

        /// <summary>
        /// Creates the player for nobles rebelling against original: a copy of its faction with
        /// its technology, map knowledge and era, sized into every player's relations.
        /// </summary>
        public static Player MakeNobleRebelPlayer(Player original)
        {
            Player p = new Player(Faction.CreateNobleRebelFaction(original.Faction), (int)GameController.GameRandom.Next());
            p.TechManager.CopyTechFrom(original.TechManager);
            p.Knowledge.CopyFrom(original.Knowledge);
            p.CurrentEra = original.CurrentEra;
            p.InitAferAllPlayersCreated();
            GameWorldController.OnNumberOFPlayersChanged();
            return p;
        }

        public static void ClearForNewGame()
        {
            Players.Clear();
            SymbolSet.ClearUsed();
        }
        #endregion

        #region State
        public void SetActive()
        {
            Active = true;
            Eliminated = false;
        }

        public void SetEliminated()
        {
            Active = false;
            Eliminated = true;
        }

        /// <summary>
        /// Makes the player inactive once it holds no settlement and no stack.
        /// </summary>
        public void CheckStillActive()
        {
            if (!Settlement.OfPlayer(this).Any() && !UnitStack.OfPlayer(this).Any())
                Active = false;
        }

        /// <summary>
        /// s may be null. The distance-to-capital unrest of every settlement is worked out again.
        /// </summary>
        public void ChangeCapital(Settlement s)
        {
            _capital = s;
            _capitalID = s == null ? -1 : s.UniqueID;
            UnrestManager.CapitalMoved(this);
        }

        /// <summary>
        /// The most populous settlement left becomes the capital, or none when none is left.
        /// </summary>
        public void FindNewCapital()
        {
            ChangeCapital(Settlement.OfPlayer(this).OrderByDescending(s => s.PopManager.TotalPopulation).FirstOrDefault());
        }

        /// <summary>
        /// The sum of the items the influence screen lists: capabilities (technology, and the
        /// faction's own in scenarios), edicts, the faction leader, a succession crisis, the
        /// penalty for being a vassal or recognising another emperor, and the bonus for recognisers
        /// (or for vassals, when this player is not independent).
        /// </summary>
        public int GetAuthority()
        {
            int authority = Capabilities.Level(CapabilityType.Authority) + Edicts.Authority + SuccessionCrisis;
            Leader leader = Leader.GetFactionLeader(this);
            if (leader != null)
                authority += leader.Authority;

            int numRecognizers = Relations.NumRecognizingUsAsEmperor;
            if (Relations.OverlordIndex != -1)
            {
                authority -= GeneralRules.VassalAuthorityPenalty;
                numRecognizers = Relations.GetNumDirectOrIndirectVassals();
            }
            else if (Relations.RecognizedEmperorIndex != -1)
            {
                authority -= GeneralRules.RecognizeOtherEmperorPenalty;
                numRecognizers = Relations.GetNumDirectOrIndirectVassals();
            }
            if (numRecognizers >= 8) authority += GeneralRules.AuthorityBonus8Recognizers;
            else if (numRecognizers >= 5) authority += GeneralRules.AuthorityBonus5Recognizers;
            else if (numRecognizers >= 3) authority += GeneralRules.AuthorityBonus3Recognizers;
            else if (numRecognizers >= 1) authority += GeneralRules.AuthorityBonus1Recognizer;
            return authority;
        }

        public int GetCulture()
        {
            return Capabilities.Level(CapabilityType.Culture) + Edicts.Culture;
        }
        #endregion

        #region Messages
        public void AddMessage(EventMessage msg)
        {
            messages.Add(msg);
        }

        public void RemoveMessage(EventMessage msg)
        {
            messages.Remove(msg);
        }
        #endregion

        #region Money
        /// <summary>
        /// Counted in this turn's and the whole game's income under source.
        /// </summary>
        public void AddMoney(IncomeSummary.Source source, int amount)
        {
            Money += amount;
            IncomeThisTurn.Add(source, amount);
            IncomeInWholeGame.Add(source, amount);
        }

        /// <summary>
        /// A negative amount is a refund. Money may go below zero; CanAfford is checked first by
        /// the callers that must not overspend.
        /// </summary>
        public void SpendMoney(ExpenseSummary.Category category, int amount)
        {
            Money -= amount;
            ExpensesThisTurn.Add(category, amount);
            ExpensesInWholeGame.Add(category, amount);
        }

        public bool CanAfford(int cost)
        {
            return Money >= cost;
        }

        /// <summary>
        /// What the next collection brings: every settlement's income, and the fixed income of the
        /// leaders and edicts.
        /// </summary>
        public int ExpectedIncome()
        {
            return Faction.LeadersIncome + Edicts.Income + Settlement.OfPlayer(this).Sum(s => s.GetTotalIncome());
        }

        /// <summary>
        /// ExpectedIncome less the upkeep, edict costs and regular payments charged at the end of
        /// the turn.
        /// </summary>
        public int ExpectedProfitPerTurn()
        {
            int army, naval;
            return ExpectedIncome() - GetArmyUpkeep(out army, out naval) - GetBuildingsUpkeep()
                - Edicts.GetCostOfEdicts() - Relations.GetTotalRegularPaymentsWeOwe();
        }

        /// <summary>
        /// Upkeep of all units, garrisons included; returns army plus naval upkeep.
        /// </summary>
        public int GetArmyUpkeep(out int armyUpkeep, out int navalUpkeep)
        {
            armyUpkeep = navalUpkeep = 0;
            foreach (UnitStack st in UnitStack.OfPlayer(this))
            {
                foreach (GameUnit gu in st.Units)
                {
                    if (gu.UnitType.IsNaval)
                        navalUpkeep += gu.UnitType.UpkeepCost;
                    else
                        armyUpkeep += gu.UnitType.UpkeepCost;
                }
            }
            return armyUpkeep + navalUpkeep;
        }

        public int GetBuildingsUpkeep()
        {
            return Settlement.OfPlayer(this).Sum(s => s.GetFacilityUpkeep());
        }
        #endregion

        #region Turns
        /// <summary>
        /// Plays the AI's turn, or for a human player (during the automanage phase) manages the
        /// automated settlements.
        /// </summary>
        public void DoAITurn()
        {
            if (IsAI)
                AIPlayer.DoTurn();
            else
                AIPlayer.DoSettlementAutoManagement();
        }

        /// <summary>
        /// The human has seen this turn's messages, so they are dropped.
        /// </summary>
        public void OnEndTurn()
        {
            messages.Clear();
        }

        /// <summary>
        /// From turn 2 on: this turn's income and expenses become last turn's, research and edicts
        /// move on a turn, and AI players' messages, which no one reads, are dropped.
        /// </summary>
        public static void StartNewTurnForAll()
        {
            foreach (Player p in Players)
            {
                p.IncomeLastTurn = new IncomeSummary(p.IncomeThisTurn);
                p.ExpensesLastTurn = new ExpenseSummary(p.ExpensesThisTurn);
                p.IncomeThisTurn.Clear();
                p.ExpensesThisTurn.Clear();
                if (p.IsAI)
                    p.messages.Clear();
                p.TechManager.Update();
                p.Edicts.UpdateForNewTurn();
            }
        }

        /// <summary>
        /// Every turn, turn 1 included: each settlement's income by source, and the leaders' and
        /// edicts' income as Basic.
        /// </summary>
        public static void CollectIncomeForAll()
        {
            foreach (Player p in Players)
            {
                p.AddMoney(IncomeSummary.Source.Basic, p.Faction.LeadersIncome + p.Edicts.Income);
                foreach (Settlement s in Settlement.OfPlayer(p))
                {
                    int tax = s.GetTaxIncome() + s.GetSpecialTaxes();
                    int farming = s.GetFarmingIncome();
                    int mining = s.GetMineIncome();
                    int resources = s.GetResourceIncome();
                    p.AddMoney(IncomeSummary.Source.Tax, tax);
                    p.AddMoney(IncomeSummary.Source.Agriculture, farming);
                    p.AddMoney(IncomeSummary.Source.Mining, mining);
                    p.AddMoney(IncomeSummary.Source.Resources, resources);
                    // The total adds the trade values to the parts above, or is 0 when unrest stops
                    // the collection.
                    p.AddMoney(IncomeSummary.Source.Trade, s.GetTotalIncome() - tax - farming - mining - resources);
                }
            }
        }

        /// <summary>
        /// At the end of the turn's execution: unit and building upkeep and edict costs are paid,
        /// and the obligations each player owes make their payments and expire.
        /// </summary>
        public static void PayExpensesForAll()
        {
            foreach (Player p in Players)
            {
                int army, naval;
                p.GetArmyUpkeep(out army, out naval);
                p.SpendMoney(ExpenseSummary.Category.ArmyUpkeep, army);
                p.SpendMoney(ExpenseSummary.Category.NavalUpkeep, naval);
                p.SpendMoney(ExpenseSummary.Category.FacilitiesUpkeep, p.GetBuildingsUpkeep());
                p.SpendMoney(ExpenseSummary.Category.Edicts, p.Edicts.GetCostOfEdicts());
                p.Relations.UpdateForTurn();
            }
        }
        #endregion

        #region Save and Load
        public static void SaveGame(SavedGame sg)
        {
            sg.Players = Players;
        }

        /// <summary>
        /// Runs before the settlements are loaded, which need each player's faction and symbols.
        /// </summary>
        public static bool LoadGame(SavedGame sg)
        {
            Players = sg.Players;
            foreach (Player p in Players)
            {
                p._faction = sg.NonStandardFactions.Find(x => x.ID == p._factionID) ?? Faction.GetFromID(p._factionID);
                p.SymbolSet = new SymbolSet(p.Faction.ColorSetIndex, p.Faction.SymbolName);
            }
            return true;
        }

        /// <summary>
        /// Runs once everything is loaded: relinks the capital and lets the parts rebuild what they
        /// do not save.
        /// </summary>
        public static void OnDeserialized()
        {
            foreach (Player p in Players)
            {
                p._capital = Settlement.Settlements.Find(x => x.UniqueID == p._capitalID);
                p.Relations.OnDeserialized();
                p.Edicts.OnDeserialized();
                p.TechManager.OnGameLoaded();
                p.AIPlayer.OnDeserialized();
            }
        }
        #endregion
    }
}
